/*
 * Talks to the tenant's OAuth2 endpoints. AuthorizeAgainstOauth validates the application details
 * and returns the authorize URL that a browser is sent to. The three token methods each post a
 * form to the token endpoint, for the authorization-code, client-credentials and refresh-token
 * grants. Every method rebuilds ApplicationDetails from the settings captured in the constructor
 * and the content loader. The token methods share CreatePostRequest and GetResponse, which turn
 * the JSON reply into a CymeVexResponse, or into null when the request or the parsing throws.
 */
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Configuration;
using CymeVex.PlugIns.Episerver.Interfaces;
using CymeVex.PlugIns.Episerver.Models;
using System;
using System.IO;
using System.Collections.Specialized;
using System.Net;
using System.Json;
using System.Web;

namespace CymeVex.PlugIns.Episerver
{
    /// <summary>
    /// Settings are resolved once through GetCurrentInstance when the provider is built, and every
    /// later call works against that object.
    /// </summary>
    [ServiceConfiguration(typeof(IAuthorizationProvider))]
    public class AuthorizationProvider : IAuthorizationProvider
    {
        private readonly ICymeVexSettings _cymeVexSettings;
        private readonly EPiServer.IContentLoader _loader;
        private static readonly ILogger Logger = LogManager.GetLogger();
        private const string AuthorizationPath = "/fotoweb/oauth2/authorize";
        private const string TokenPath = "/fotoweb/oauth2/token";

        public AuthorizationProvider(ICymeVexSettings cymeVexSettings, EPiServer.IContentLoader loader)
        {
            _cymeVexSettings = cymeVexSettings.GetCurrentInstance();
            _loader = loader;
        }

        /// <summary>
        /// Only this method checks IsValid; the token methods below build their requests even from
        /// incomplete settings.
        /// </summary>
        public string AuthorizeAgainstOauth()
        {
            var applicationDetails = new ApplicationDetails(_cymeVexSettings, _loader);

            if (!applicationDetails.IsValid())
            {
                Logger.Error("Seems like you didn't complete the CymeVex configuration. Missing either ClientId, ClientSecret, RedirectUri, TenantUrl, Presets or all of them. Please check ICymeVexSettings implementation or Web.config Appsettings.");
                throw new MissingConfigurationException("Seems like you didn't complete the CymeVex configuration. Missing either ClientId, ClientSecret, RedirectUri, TenantUrl, Presets or all of them. Please check ICymeVexSettings implementation or Web.config Appsettings.");
            }

            // State.Create receives the application details, and its Id travels as the OAuth state
            // parameter, which the authorization server returns unchanged on the redirect.
            var state = State.Create(applicationDetails);
            // Setting Path replaces any path that TenantUrl carries, so only the scheme, host and
            // port of the tenant URL survive.
            var authorizationUrl = new UriBuilder(applicationDetails.TenantUrl) 
                { 
                    Path = AuthorizationPath 
                };

            //Build request
            var query = HttpUtility.ParseQueryString(string.Empty);
            // ParseQueryString(string.Empty) gives an empty collection whose ToString URL-encodes
            // the values, so the redirect URI and ids need no manual escaping.
            query["response_type"] = "code";
            query["client_id"] = applicationDetails.ClientId;
            query["state"] = state.Id;
            query["redirect_uri"] = applicationDetails.RedirectUri;

            authorizationUrl.Query = query.ToString();

            return authorizationUrl.Uri.ToString();
        }

        /// <summary>
        /// Authorization-code grant that exchanges the code returned on the redirect for user
        /// tokens; under OAuth, redirect_uri must equal the one AuthorizeAgainstOauth sent.
        /// </summary>
        public CymeVexResponse FetchAccessToken(string code)
        {
            var applicationDetails = new ApplicationDetails(_cymeVexSettings, _loader);
            var request = CreatePostRequest(applicationDetails.TenantUrl);

            var query = HttpUtility.ParseQueryString(string.Empty);
            query["grant_type"] = "authorization_code";
            query["code"] = code;
            query["client_id"] = applicationDetails.ClientId;
            query["client_secret"] = applicationDetails.ClientSecret;
            query["redirect_uri"] = applicationDetails.RedirectUri;

            return GetResponse(request, query);
        }

        /// <summary>
        /// Client-credentials grant for server-side calls. It uses the separate ServerClientId and
        /// ServerClientSecret and sends no code or redirect URI. CymeVexHttpClient obtains its
        /// bearer tokens through this method.
        /// </summary>
        public CymeVexResponse FetchAccessToken()
        {
            var applicationDetails = new ApplicationDetails(_cymeVexSettings, _loader);
            var request = CreatePostRequest(applicationDetails.TenantUrl);

            var query = HttpUtility.ParseQueryString(string.Empty);
            query["grant_type"] = "client_credentials";
            query["client_id"] = applicationDetails.ServerClientId;
            query["client_secret"] = applicationDetails.ServerClientSecret;

            return GetResponse(request, query);
        }

        /// <summary>
        /// Refresh-token grant that uses the interactive client's credentials to get a new access
        /// token from an earlier refresh token.
        /// </summary>
        public CymeVexResponse RefreshToken(string token)
        {
            var applicationDetails = new ApplicationDetails(_cymeVexSettings, _loader);
            var request = CreatePostRequest(applicationDetails.TenantUrl);

            var query = HttpUtility.ParseQueryString(string.Empty);
            query["grant_type"] = "refresh_token";
            query["refresh_token"] = token;
            query["client_id"] = applicationDetails.ClientId;
            query["client_secret"] = applicationDetails.ClientSecret;

            return GetResponse(request, query);
        }

        /// <summary>
        /// Builds a form-encoded POST to TokenPath on the tenant host. The body is written later by
        /// GetResponse, so each request must go through GetResponse before it is sent.
        /// </summary>
        private HttpWebRequest CreatePostRequest(string url)
        {
            var builder = new UriBuilder(url) { Path = TokenPath };
            var request = (HttpWebRequest)WebRequest.Create(builder.Uri.ToString());
            request.AllowAutoRedirect = true;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Accept = "application/json";

            return request;
        }

        /// <summary>
        /// Writes the form body, sends the request and maps the JSON reply.
        /// HttpWebRequest.GetResponse throws on error status codes, so a rejected grant reaches the
        /// catch and yields null, just like a network failure.
        /// </summary>
        private CymeVexResponse GetResponse(HttpWebRequest request, NameValueCollection query)
        {
            CymeVexResponse cymeVexResponse = null;
            try
            {
                // Disposing the writer closes the request stream, so the whole body is written
                // before GetResponse sends it.
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(query.ToString());
                }
                Logger.Information($"Fetching Accesstoken - grant_type: {query["grant_type"]}, url: {request.RequestUri.AbsoluteUri}");
                var response = (HttpWebResponse)request.GetResponse();
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // A JSON body that is not an object leaves cymeVexResponse null, which then
                    // reaches the TokenType log line below.
                    var result = JsonValue.Parse(reader.ReadToEnd()) as JsonObject;
                    if (result != null)
                    {
                        // access_token, expires_in and token_type are read without key checks, so
                        // a reply missing any of them throws KeyNotFoundException and the catch
                        // returns null. expires_in converts to an int, for example 3600 for a
                        // one-hour token.
                        cymeVexResponse = new CymeVexResponse
                        {
                            AccessToken = result["access_token"],
                            // The client-credentials grant gives no refresh token.
                            RefreshToken = result.ContainsKey("refresh_token") ? (string)result["refresh_token"] : null,
                            ExpiresInSec = result["expires_in"],
                            TokenType = result["token_type"]
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Fetching Accesstoken Failed", ex);
                return null;
            }

            Logger.Information("Response Accesstoken - TokenType: " + cymeVexResponse.TokenType);
            return cymeVexResponse;
        }
    }
    /// <summary>
    /// Token reply held as plain fields; ExpiresInSec is a relative number of seconds, not an
    /// absolute time.
    /// </summary>
    public class CymeVexResponse
    {
        public string AccessToken;
        public string RefreshToken;
        public int ExpiresInSec;
        public string TokenType;
    }
}
