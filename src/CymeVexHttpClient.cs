/*
 * Sends authenticated requests to the CymeVex tenant for asset lists, single-asset metadata,
 * renditions, exports and file downloads. All requests go through the one HttpClient created in
 * the constructor. GetItems, GetRendition and GetItem turn relative URLs into absolute ones using
 * the tenant URL. When OAuth is on, a bearer token from GetServerAccessToken is added; it is
 * cached on the settings object until it expires. Each call sets a vendor Accept type, checks the
 * status, and passes the body to a parser or reads one field from it. A 404 from an item or
 * download raises ImageDeletedEvent before the exception is thrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Json;
using System.IO;
using System.Text;
using System.Threading;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using CymeVex.PlugIns.Episerver.Interfaces;
using CymeVex.PlugIns.Episerver.Events;
using EPiServer.Core;

namespace CymeVex.PlugIns.Episerver
{
    /// <summary>
    /// Disposing this client also disposes the HttpClient it holds, after which further calls
    /// cannot be sent.
    /// </summary>
    [ServiceConfiguration(typeof(ICymeVexHttpClient))]
    public class CymeVexHttpClient : ICymeVexHttpClient, IDisposable
    {
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly CymeVexEvents _cymeVexEvents;
        private readonly SiteDefinition _siteDefinition;
        private readonly IAuthorizationProvider _authorizationProvider;
        private readonly HttpClient _httpClient; // to be re-used per httpclient documentation
        private static readonly ILogger Logger = LogManager.GetLogger();
        /// <summary>
        /// Vendor media types: the list, single and export types go in Accept, while the two
        /// rendition types form the request and response pair used by GetRendition.
        /// </summary>
        private const string ListResponseType = "application/vnd.cymevex.assetlist+json";
        private const string SingleResponseType = "application/vnd.cymevex.asset+json";
        private const string ExportResponseType = "application/vnd.cymevex.export-data+json";
        private const string RenditionAccept = "application/vnd.cymevex.rendition-response+json";
        private const string RenditionContentType = "application/vnd.cymevex.rendition-request+json";

        public CymeVexHttpClient(ICymeVexSettings cymevexSettings, CymeVexEvents cymeVexEvents, SiteDefinition siteDefinition, IAuthorizationProvider authorizationProvider)
        {
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
            _cymeVexEvents = cymeVexEvents;
            _siteDefinition = siteDefinition;
            _authorizationProvider = authorizationProvider;
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Fetches one page of an asset list. archivePagingUrl may be relative to the tenant or
        /// absolute, and any non-success status is logged and thrown as a plain Exception.
        /// </summary>
        public async System.Threading.Tasks.Task<CymeVexItemListMetadata> GetItems(string archivePagingUrl)
        {
            var requestUri = GetAbsoluteUrl(archivePagingUrl);
            var request = new HttpRequestMessage { RequestUri = new Uri(requestUri) };

            if (_cymevexSettings.UseOauth)
            {
                // Building this header can trigger a blocking token fetch when the cached token is
                // missing or expired.
                request.Headers.Add(
                    "Authorization", 
                    "Bearer " + GetServerAccessToken()
                );
            }

            request.Headers.Add("Accept", ListResponseType);

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var e = String.Format("CymeVex Integration: Failed calling CymeVex {0}. Status code is: {1}",
                    requestUri, response.StatusCode);

                Logger.Error(e);
                throw new Exception(e);
            }

            // The body is cast to JsonObject, so a body that is not a JSON object reaches the
            // parser as null.
            return CymeVexItemListMetadata.ParseFromJson(JsonValue.Parse(await response.Content.ReadAsStringAsync()) as JsonObject);
        }

        /// <summary>
        /// POSTs a small JSON body that names renditionurl to the rendition service, and returns
        /// the href of the rendition given in the reply.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetRendition(string renditionserviceurl, string renditionurl)
        {
            var requestUri = GetAbsoluteUrl(renditionserviceurl);
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri(requestUri),
                Method = HttpMethod.Post
            };

            if (_cymevexSettings.UseOauth)
            {
                request.Headers.Add(
                    "Authorization", 
                    "Bearer " + GetServerAccessToken()
                );
            }

            request.Headers.Add("Accept", RenditionAccept);
            
            var content = "{ \"href\": \"" + renditionurl + "\"}";
            request.Content = new StringContent(content, Encoding.UTF8, RenditionContentType);
            

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var e = String.Format("CymeVex Integration: Failed calling CymeVex Rendition {0}. Status code is: {1}",
                    requestUri, response.StatusCode);

                Logger.Error(e);
                throw new Exception(e);
            }
            
            var result = JsonValue.Parse(await response.Content.ReadAsStringAsync()) as JsonObject;

            // href is read directly with the indexer, so a reply without it throws instead of
            // returning null.
            return result["href"];
        }

        /// <summary>
        /// Loads one asset's metadata. siteSpecificCymevexSettings lets a caller pick the OAuth
        /// switch, the preview width and the tenant prefix for another site; when it is null, the
        /// constructor's settings apply.
        /// </summary>
        public async System.Threading.Tasks.Task<CymeVexItemMetadata> GetItem(string itemUrl, ContentReference contentLink, ICymeVexSettings siteSpecificCymevexSettings = null)
        {
            if (siteSpecificCymevexSettings == null)
            {
                siteSpecificCymevexSettings = _cymevexSettings;
            }
            var requestUri = GetAbsoluteUrl(itemUrl);
            var request = new HttpRequestMessage {RequestUri = new Uri(requestUri)};

            // Only the OAuth switch comes from the site-specific settings; the token itself is
            // always fetched and cached through the constructor's settings.
            if (siteSpecificCymevexSettings.UseOauth)
            {
                request.Headers.Add(
                    "Authorization", 
                    "Bearer " + GetServerAccessToken()
                );
            }

            request.Headers.Add("Accept", SingleResponseType);
           
            var response = await _httpClient.SendAsync(request);
            // A missing asset is reported twice: through ImageDeletedEvent with its content link,
            // and then as a FileNotFoundException to the caller.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                var args = new CymeVexImageEventArgs()
                {
                    ImageUrl = itemUrl,
                    ContentLink = contentLink
                };
                _cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDeletedEvent, this, args);
                throw new FileNotFoundException("File not found " + itemUrl);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(requestUri + " is Unauthorized, check configuration ServerClientID and ServerClientSercret");
            }

            if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                throw new Exception(requestUri + " throwed InternalServerError, check configuration");
            }
            
            // Other non-success codes than 404, 401 and 500 throw here instead of reaching the JSON
            // parser.
            response.EnsureSuccessStatusCode();
            // The tenant URL becomes the prefix of the item's relative href, and
            // PreferredDownloadWidth chooses which preview is kept.
            return CymeVexItemMetadata.ParseFromJson(
                JsonValue.Parse(await response.Content.ReadAsStringAsync()) as JsonObject,siteSpecificCymevexSettings.PreferredDownloadWidth, siteSpecificCymevexSettings.CymeVexTenantUrl);
        }

        /// <summary>
        /// Blocking export call that sends a custom EXPORT verb to the asset's own Url. It asks for
        /// an image no wider than the asset or the preferred width, writes the exported
        /// normal-image href into PreviewUrl of the same metadata object, and returns that object.
        /// </summary>
        public CymeVexItemMetadata GetExport(CymeVexItemMetadata metadata)
        {
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri(metadata.Url),
                Method = new HttpMethod("EXPORT")
            };

            if (_cymevexSettings.UseOauth)
            {
                request.Headers.Add(
                    "Authorization",
                    "Bearer " + GetServerAccessToken()
                );
            }

            request.Headers.Add("Accept", ExportResponseType);

            // Width arrives from ParseFromJson as text and must hold an integer here. Example: an
            // asset 800 wide with preferred 1200 gives 800; an asset 3000 wide with preferred 1200
            // gives 1200.
            var width = int.Parse(metadata.Width);
            var preferredDownloadWidth = width < _cymevexSettings.PreferredDownloadWidth
                ? width
                : _cymevexSettings.PreferredDownloadWidth;
            // The request sends height 0 with the chosen width, and adds the site URL as
            // publication and the configured preset.
            var content = "{ \"width\": " + preferredDownloadWidth + ", \"height\": 0, \"publication\": \"" + _siteDefinition.SiteUrl +"\", \"preset\": \"" + _cymevexSettings.PresetUrl + "\"}";
            request.Content = new System.Net.Http.StringContent(content,Encoding.UTF8, "application/vnd.cymevex.export-request+json");

            // .Result blocks the calling thread until the whole round trip is done.
            var response = _httpClient.SendAsync(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                // The tenant's error body goes into the exception text, next to the hint about
                // presets and width.
                var resultFromFw = response.Content.ReadAsStringAsync().Result;

                var e = "CymeVex Integration: Failed calling Export API on " + metadata.Url + " - Status code is: " +
                    response.StatusCode + ". " + resultFromFw + ", check export presets, Appsettings PreferredDownloadWidth needs to be less or equal the presets width.";

                throw new Exception(e);
            }

            var result =  JsonValue.Parse(response.Content.ReadAsStringAsync().Result) as JsonObject;
            metadata.PreviewUrl = result?["export"]?["image"]?["normal"];
            return metadata;
        }

        /// <summary>
        /// Downloads an asset file, polling while the tenant prepares it. Only 200 returns a
        /// stream. 404, 401 and 500 throw specific exceptions, 201 and 202 trigger a retry, and any
        /// other status throws a generic exception.
        /// </summary>
        public async System.Threading.Tasks.Task<Stream> GetDownloadStream(string absoluteUrl, ICymeVexSettings siteSpecificCymevexSettings = null, int numberOfTries = 0)
        {
            // Debug problem where file is not found for no obvious reason, will try upto 30 times.
            numberOfTries++;
            // The count starts at 1 on the first call, so calls 1 to 30 send requests and call 31
            // throws before sending. A file stuck at 202 therefore costs 30 requests and 30 waits
            // of 200 ms, about 6 seconds.
            if (numberOfTries > 30)
            {
                throw new Exception(string.Format("Cymevex download aborted: over {0} tries to {1}", numberOfTries, absoluteUrl));
            }

            if (siteSpecificCymevexSettings == null)
            {
                siteSpecificCymevexSettings = _cymevexSettings;
            }
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri(absoluteUrl),
                Method = HttpMethod.Get
            };

            if (siteSpecificCymevexSettings.UseOauth)
            {
                request.Headers.Add(
                    "Authorization",
                    "Bearer " + GetServerAccessToken()
                );
            }
            
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // ContentLink is null because a download only knows the URL.
                var args = new CymeVexImageEventArgs()
                {
                    ImageUrl = absoluteUrl,
                    ContentLink = null
                };
                _cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDeletedEvent, this, args);
                throw new FileNotFoundException("File not found " + absoluteUrl);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(absoluteUrl + " is Unauthorized, check configuration ServerClientID and ServerClientSercret");
            }

            if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                throw new Exception(absoluteUrl + " throwed InternalServerError, check configuration");
            }

            // 201 and 202 both mean the file is not ready yet; the method waits 200 ms and
            // recurses with the updated count.
            if (response.StatusCode == HttpStatusCode.Created)
            {
                Thread.Sleep(200);
                return await GetDownloadStream(absoluteUrl, siteSpecificCymevexSettings, numberOfTries);
            }
            if (response.StatusCode == HttpStatusCode.Accepted)
            {
                Thread.Sleep(200);
                return await GetDownloadStream(absoluteUrl, siteSpecificCymevexSettings, numberOfTries);
            }

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The caller receives the content stream and must read and dispose it.
                return await response.Content.ReadAsStreamAsync();
            }

            throw new Exception(
                string.Format("The Download API could not download the asset, we tryed {0} times.",
                    numberOfTries));
        }

        /// <summary>
        /// Returns the cached server token while its expiry lies in the future; otherwise it
        /// fetches a client-credentials token and stores the token and its expiry on the settings
        /// object for later calls. Example: expires_in 3600 fetched at 10:00 keeps the token until
        /// 11:00 local time.
        /// </summary>
        private string GetServerAccessToken()
        {
            if (_cymevexSettings.ServerAccessToken != null && _cymevexSettings.ServerAccessTokenExpireTime > DateTime.Now)
            {
                return _cymevexSettings.ServerAccessToken;
            }

            CymeVexResponse response = _authorizationProvider.FetchAccessToken();

            _cymevexSettings.ServerAccessToken = response.AccessToken;
            _cymevexSettings.ServerAccessTokenExpireTime = DateTime.Now.AddSeconds(response.ExpiresInSec);

            return _cymevexSettings.ServerAccessToken;
        }
        
        /// <summary>
        /// The prefix check on http also matches https, so both absolute forms pass through
        /// unchanged. Anything else, such as a path starting with /, is appended to
        /// CymeVexTenantUrl with no separator added.
        /// </summary>
        private string GetAbsoluteUrl(string relativeUrl)
        {
            if (!relativeUrl.StartsWith("http"))
            {
                return _cymevexSettings.CymeVexTenantUrl + relativeUrl;
            }

            return relativeUrl;
        }
        
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
