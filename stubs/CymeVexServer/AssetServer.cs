// Small working replacement of the CymeVex asset server: serves the image files of one folder as one
// archive, with a plain stand-in of its OAuth sign-in (no login page: authorize hands out a code at once).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Json;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace CymeVexServer
{
    public class AssetServer
    {
        public const string ArchivePath = "/fotoweb/archives/5000-assets/";
        private const string CachePath = "/fotoweb/cache/";
        private const string DownloadPath = "/fotoweb/download/";
        private const int PageSize = 2;
        private static readonly int[] PreviewSizes = { 100, 200, 400, 800, 1600 };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly Dictionary<string, string> _clients;
        private readonly ConcurrentDictionary<string, string> _codes = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> _refreshTokens = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, DateTime> _accessTokens = new ConcurrentDictionary<string, DateTime>();
        private readonly ConcurrentDictionary<string, int> _downloads = new ConcurrentDictionary<string, int>();

        /// <param name="clients">client id to secret: the sign-in client and the server API client</param>
        public AssetServer(string prefix, string folder, Dictionary<string, string> clients)
        {
            _folder = folder;
            _clients = clients;
            _listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public void Stop() => _listener.Close();

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = _listener.EndGetContext(result); }
            catch (Exception) { return; }
            _listener.BeginGetContext(OnRequest, null);
            try
            {
                Handle(context.Request, context.Response);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                Write(context.Response, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
            }
            context.Response.Close();
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            if (path == "/fotoweb/oauth2/authorize")
            {
                Authorize(request.QueryString, response);
            }
            else if (path == "/fotoweb/oauth2/token")
            {
                Token(HttpUtility.ParseQueryString(body), response);
            }
            else if (path.StartsWith(CachePath))
            {
                // /fotoweb/cache/{width}/{file}: previews and exports, without a token
                var parts = path.Substring(CachePath.Length).Split('/');
                var file = FilePath(parts[1]);
                if (file == null || !int.TryParse(parts[0], out var width)) response.StatusCode = 404;
                else Write(response, "image/" + Path.GetExtension(file).TrimStart('.'), Scaled(file, width));
            }
            else if (!Authorized(request))
            {
                response.StatusCode = 401;
            }
            else if (path == ArchivePath)
            {
                Json(response, List(request, int.TryParse(request.QueryString["p"], out var page) ? page : 0));
            }
            else if (path.StartsWith(ArchivePath) && path.EndsWith(".info"))
            {
                var file = FilePath(path.Substring(ArchivePath.Length, path.Length - ArchivePath.Length - ".info".Length));
                if (file == null) response.StatusCode = 404;
                else if (request.HttpMethod == "EXPORT") Json(response, Export(request, file, JsonValue.Parse(body)["width"]));
                else Json(response, Asset(request, file));
            }
            else if (path == "/fotoweb/services/renditions" && request.HttpMethod == "POST")
            {
                // {"href": ".../{file}.info/__renditions/..."} gives a download URL ending in the file's name
                string rendition = JsonValue.Parse(body)["href"];
                var name = Path.GetFileName(rendition.Substring(0, rendition.IndexOf(".info/__renditions/", StringComparison.Ordinal)));
                if (FilePath(name) == null) response.StatusCode = 404;
                else Json(response, new JsonObject { ["href"] = Base(request) + DownloadPath + NewId() + "/" + name });
            }
            else if (path.StartsWith(DownloadPath))
            {
                // The first request of a download only starts it (202); later ones get the file.
                var parts = path.Substring(DownloadPath.Length).Split('/');
                var file = FilePath(parts[1]);
                if (file == null) response.StatusCode = 404;
                else if (_downloads.AddOrUpdate(parts[0], 1, (_, count) => count + 1) == 1) response.StatusCode = 202;
                else Write(response, "application/octet-stream", File.ReadAllBytes(file));
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private void Authorize(System.Collections.Specialized.NameValueCollection query, HttpListenerResponse response)
        {
            // Any bad request gets a bare 400 here, whereas OAuth 2.0 sends errors such as an
            // unsupported response type back to the redirect URI as an error parameter.
            if (query["response_type"] != "code" || !_clients.ContainsKey(query["client_id"] ?? "") || string.IsNullOrEmpty(query["redirect_uri"]))
            {
                response.StatusCode = 400;
                return;
            }
            var code = NewId();
            _codes[code] = query["client_id"] + " " + query["redirect_uri"];
            var separator = query["redirect_uri"].Contains("?") ? "&" : "?";
            response.Redirect(query["redirect_uri"] + separator + "code=" + code + "&state=" + HttpUtility.UrlEncode(query["state"]));
            response.StatusCode = 302;
        }

        private void Token(System.Collections.Specialized.NameValueCollection form, HttpListenerResponse response)
        {
            var client = form["client_id"] ?? "";
            // Client credentials are read only from the form body, whereas OAuth 2.0 servers also
            // take them from an HTTP Basic header.
            var granted = _clients.TryGetValue(client, out var secret) && secret == form["client_secret"] && (form["grant_type"] switch
            {
                "authorization_code" => _codes.TryRemove(form["code"] ?? "", out var issued) && issued == client + " " + form["redirect_uri"],
                "refresh_token" => _refreshTokens.TryRemove(form["refresh_token"] ?? "", out var owner) && owner == client,
                "client_credentials" => true,
                _ => false
            });
            // Every refusal gives 400 with invalid_grant, whereas OAuth 2.0 answers a bad client
            // with invalid_client and an unknown grant type with unsupported_grant_type.
            if (!granted)
            {
                response.StatusCode = 400;
                Json(response, new JsonObject { ["error"] = "invalid_grant" });
                return;
            }
            var accessToken = NewId();
            _accessTokens[accessToken] = DateTime.UtcNow.AddHours(1);
            var token = new JsonObject { ["access_token"] = accessToken, ["expires_in"] = 3600, ["token_type"] = "bearer" };
            // The client-credentials grant hands out no refresh token.
            if (form["grant_type"] != "client_credentials")
            {
                var refreshToken = NewId();
                _refreshTokens[refreshToken] = client;
                token["refresh_token"] = refreshToken;
            }
            Json(response, token);
        }

        private bool Authorized(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ") && _accessTokens.TryGetValue(header.Substring(7), out var expires) && expires > DateTime.UtcNow;
        }

        private JsonObject List(HttpListenerRequest request, int page)
        {
            var files = Directory.GetFiles(_folder).Where(f => Path.GetExtension(f) != ".json").OrderBy(f => f, StringComparer.Ordinal).ToList();
            var data = new JsonArray(files.Skip(page * PageSize).Take(PageSize).Select(f => (JsonValue)Asset(request, f)));
            // The last page's paging object has no next link.
            var paging = new JsonObject();
            if ((page + 1) * PageSize < files.Count) paging["next"] = ArchivePath + "?p=" + (page + 1);
            return new JsonObject { ["data"] = data, ["paging"] = paging };
        }

        private JsonObject Asset(HttpListenerRequest request, string file)
        {
            var name = Path.GetFileName(file);
            var href = ArchivePath + name + ".info";
            var metadata = new JsonObject();
            if (File.Exists(file + ".json"))
            {
                foreach (var field in (JsonObject)JsonValue.Parse(File.ReadAllText(file + ".json")))
                {
                    metadata[field.Key] = new JsonObject { ["value"] = field.Value };
                }
            }
            var asset = new JsonObject
            {
                ["filename"] = name,
                ["created"] = File.GetCreationTimeUtc(file).ToString("o"),
                ["modified"] = File.GetLastWriteTimeUtc(file).ToString("o"),
                ["href"] = href,
                ["previews"] = new JsonArray(PreviewSizes.Select(size =>
                    (JsonValue)new JsonObject { ["size"] = size, ["href"] = Base(request) + CachePath + size + "/" + name })),
                ["metadata"] = metadata,
                ["renditions"] = new JsonArray(new JsonObject { ["display_name"] = "Original File", ["href"] = href + "/__renditions/ORIGINAL" })
            };
            if (IsImage(file))
            {
                using (var image = Image.FromFile(file))
                {
                    asset["attributes"] = new JsonObject { ["imageattributes"] = new JsonObject { ["pixelwidth"] = image.Width } };
                }
            }
            return asset;
        }

        private JsonObject Export(HttpListenerRequest request, string file, int width) => new JsonObject
        {
            ["export"] = new JsonObject { ["image"] = new JsonObject { ["normal"] = Base(request) + CachePath + width + "/" + Path.GetFileName(file) } }
        };

        /// <summary>The image at the width asked, in its own format; other files as they are.</summary>
        private static byte[] Scaled(string file, int width)
        {
            if (!IsImage(file)) return File.ReadAllBytes(file);
            using (var image = Image.FromFile(file))
            using (var scaled = new Bitmap(image, width, Math.Max(1, image.Height * width / image.Width)))
            using (var output = new MemoryStream())
            {
                scaled.Save(output, image.RawFormat);
                return output.ToArray();
            }
        }

        private static bool IsImage(string file) =>
            new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp" }.Contains(Path.GetExtension(file).ToLowerInvariant());

        private string FilePath(string name)
        {
            var file = Path.Combine(_folder, Path.GetFileName(HttpUtility.UrlDecode(name)));
            return File.Exists(file) ? file : null;
        }

        private static string Base(HttpListenerRequest request) => request.Url.GetLeftPart(UriPartial.Authority);

        private static string NewId() => Guid.NewGuid().ToString("N");

        private static void Json(HttpListenerResponse response, JsonValue json) =>
            Write(response, "application/json", Encoding.UTF8.GetBytes(json.ToString()));

        private static void Write(HttpListenerResponse response, string contentType, byte[] body)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
