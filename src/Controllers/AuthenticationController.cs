/*
 * Runs the CymeVex OAuth sign-in for editors and serves asset fetches for the editor. Login stores
 * the OAuth "state" value in a cookie and redirects; Callback checks that cookie against the
 * returned state, exchanges the code for tokens, writes the access token to a per-user, per-site
 * cookie through CreateCookies, and saves the refresh token in the user's profile under
 * "CymeVexData". Refresh reads that profile value back, ignores it once it is older than the
 * configured number of days, and repeats the same cookie and profile updates. FetchCF and Fetch
 * check the file extension and the configuration before asking the synchronizer for a content
 * reference.
 */
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using EPiServer;
using EPiServer.Logging;
using EPiServer.Personalization;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.Configuration;
using EPiServer.Web;
using CymeVex.PlugIns.Episerver.Interfaces;
using CymeVex.PlugIns.Episerver.Tinymce;

namespace CymeVex.PlugIns.Episerver.Controllers;

public class AuthenticationController(AuthorizationProvider authenticationProvider, ICymeVexSynchronizer cymevexSynchronizer, ICymeVexTinyMceTemplateResolver cymevexTinyMceTemplateResolver, IFolderResolver folderResolver, ICymeVexSettings cymevexSettings, IContentLoader contentLoader) : Controller
{
    private readonly AuthorizationProvider _authenticationProvider = authenticationProvider;
    private readonly ICymeVexSynchronizer _cymevexSynchronizer = cymevexSynchronizer;
    private readonly ICymeVexTinyMceTemplateResolver _cymevexTinyMceTemplateResolver = cymevexTinyMceTemplateResolver;
    private readonly IFolderResolver _folderResolver = folderResolver;
    /// <summary>
    /// GetCurrentInstance is called once, at construction, and the result is kept for this
    /// controller; AllowedTypes and CheckConfiguration both read it.
    /// </summary>
    private readonly ICymeVexSettings _cymevexSettings = cymevexSettings.GetCurrentInstance();
    private readonly IContentLoader _contentLoader = contentLoader;

    private readonly ILogger _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// The cookie carries the OAuth state value from Login to Callback; it has no Expires value, so
    /// it lasts only for the browser session.
    /// </summary>
    private const string StateCookieName = "cymevex-state";

    [Authorize]
    public ActionResult Login()
    {
        _logger.Information("Login: init");
        var redirectUri = _authenticationProvider.AuthorizeAgainstOauth();
        // The "state" query parameter of the authorize URL is copied into the cookie so that
        // Callback can compare it; new Uri requires redirectUri to be absolute.
        HttpContext.Response.SetCookie(new HttpCookie(StateCookieName, HttpUtility.ParseQueryString(new Uri(redirectUri).Query)["state"]) { HttpOnly = true });
        _logger.Information("Login: redirect to " + redirectUri);
        return Redirect(redirectUri);
    }

    [Authorize]
    public ActionResult Callback(string code, string state)
    {
        _logger.Information("Callback: init");

        // The state must be the one that this browser's Login created.
        if (code == null || string.IsNullOrEmpty(state) || HttpContext.Request.Cookies[StateCookieName]?.Value != state)
        {
            _logger.Information("Callback: wrong parameters");
            return Content("An error occured, wrong parameters were sent. Try closing the browser window and try again.");
        }
        var version = Assembly.Load("CymeVex.PlugIns.Episerver").GetName().Version.ToString(4);

        var redirectUri = Paths.ToResource("CymeVex.PlugIns.Episerver", "") + version + "/ClientResources/plugin/loggedIn.html?" + DateTime.Now.Ticks;
        var response = _authenticationProvider.FetchAccessToken(code);
        // A missing token ends the request with an exception, before any cookie or profile value
        // is written.
        if (response == null || response.AccessToken == null)
        {
            throw new Exception("AccessToken couldnt be requested. Please check RedirectUri, ClientId, ClientSecret value. ");
        }

        CreateCookies(response);

        var token = BuildCymeVexDataString(response.RefreshToken);

        if (!EPiServerProfile.Current.TrySetProfileValue("CymeVexData", token))
        {
            _logger.Log(Level.Error, "Callback: Refresh token could not be set on profile Login");
        }

        _logger.Information("Callback: send to dialog: " + redirectUri);
        return Redirect(redirectUri);
    }

    [Authorize]
    public ActionResult Refresh(string refreshtoken)
    {
        _logger.Information("Refreshing token: init");
        // The profile value is a query-string-formatted string that holds one refresh token per
        // site ID plus a single "time" key.
        if (EPiServer.Personalization.EPiServerProfile.Current.TryGetProfileValue("CymeVexData", out var storedtoken) && !string.IsNullOrEmpty(storedtoken as string))
        {
            var storedRefreshToken = GetTokenFromQuery(storedtoken as string);
            if (!string.IsNullOrEmpty(storedRefreshToken))
            {
                _logger.Information("Refreshing token: found refreshtoken on profile");
                var response = _authenticationProvider.RefreshToken(storedRefreshToken);
                // A null response falls through to the plain-text "login" result below rather than
                // returning a token.
                if (response != null)
                {
                    CreateCookies(response);

                    var token = BuildCymeVexDataString(response.RefreshToken);

                    if (!EPiServerProfile.Current.TrySetProfileValue("CymeVexData", token))
                    {
                        _logger.Log(Level.Error, "Refreshing token: Refresh token could not be set on profile Refresh");
                    }
                    _logger.Information("Refreshing token: success");
                    return Content(response.AccessToken);
                }
            }
        }

        _logger.Information("Refreshing token: not found, redirect to login");
        return Content("login");
    }

    /// <summary>
    /// Returns the current site's refresh token, or null once the stored "time" is at least
    /// validdays old; with the default of 14, a value written 15 days ago gives null. If "time" is
    /// missing or not a number, the age check is skipped and the token is returned. The app setting
    /// replaces the default only when it parses as an integer.
    /// </summary>
    private string GetTokenFromQuery(string q)
    {
        int validdays = 14;
        if (int.TryParse(ConfigurationManager.AppSettings["CymeVex:RefreshToken:ValidDays"], out var configuredDays))
        {
            validdays = configuredDays;
        }

        var siteid = SiteDefinition.Current.Id;

        var keyvalues = HttpUtility.ParseQueryString(q);
        string refreshtoken = keyvalues[siteid.ToString()];
        var timevalue = keyvalues["time"];
        if (long.TryParse(timevalue, out var timestamp) && new DateTime(timestamp) <= DateTime.Now.AddDays(validdays * -1))
        {
            return null;
        }

        return refreshtoken;
    }

    /// <summary>
    /// Merges into the stored string only when it contains "&amp;", otherwise starts empty. For
    /// example, stored "time=t1&amp;A=tokA" and site B give "time=t2&amp;A=tokA&amp;B=tokB". There
    /// is one shared "time" key, so every write resets the age that GetTokenFromQuery sees for all
    /// sites.
    /// </summary>
    private string BuildCymeVexDataString(string refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken))
        {
            return null;
        }

        var queryString = HttpUtility.ParseQueryString(string.Empty);
        var siteid = SiteDefinition.Current.Id;
        if (EPiServerProfile.Current.TryGetProfileValue("CymeVexData", out var storedtoken) && !String.IsNullOrEmpty(storedtoken as string) && (storedtoken as string).Contains("&"))
        {
            queryString = HttpUtility.ParseQueryString(storedtoken as string);
        }

        queryString["time"] = DateTime.Now.Ticks.ToString();
        queryString[siteid.ToString()] = refreshToken;

        return queryString.ToString();
    }

    /// <summary>
    /// Returns the content ID as plain text. The extension check runs before the try, so a 415
    /// response is not turned into a 500. Errors from the configuration check and the fetch become
    /// a 500 whose body includes the stack trace inside an HTML comment.
    /// </summary>
    [Authorize]
    public ContentResult FetchCF(string image, string hostcontent = null, string exporturl = null, bool downloadOriginal = false)
    {
        _logger.Information("FetchCF: init");

        if (!IsExtensionValid(image, out var returnMessage))
        {
            return returnMessage;
        }

        try
        {
            CheckConfiguration(exporturl);

            // Task.Run moves the async fetch onto the thread pool, so its awaits do not need the
            // request's synchronization context while GetResult blocks the request thread.
            var contentRef = Task.Run(() => _cymevexSynchronizer.FetchItemReference(image, exporturl, downloadOriginal)).GetAwaiter().GetResult();

            if (contentRef == null)
            {
                throw new Exception("Could not fetch content reference, please see logging for further information");
            }

            _logger.Information($"FetchCF: return id: {contentRef.ID}, hostcontent: {hostcontent}");
            return Content(contentRef.ID.ToString());
        }
        catch (Exception ex)
        {
            Response.StatusCode = 500;
            Response.StatusDescription = ex.Message;
            _logger.Error(ex.Message, ex);
            return Content(ex.Message + " <!-- " + ex.StackTrace + " -->");
        }
    }

    [Authorize]
    public ContentResult Fetch(string image, string hostcontent, string exporturl, bool export = false, bool downloadOriginal = false)
    {
        _logger.Information("Fetch: init");

        if (export)
        {
            _logger.Information("Inserting exporturl: " + exporturl);
            var exportHtml = _cymevexTinyMceTemplateResolver.GetHtml(exporturl, hostcontent);

            _logger.Information("Fetch: CymevexTinyMceTemplateResolver return html : " + exportHtml);
            return Content(exportHtml);
        }

        if (!IsExtensionValid(image, out var returnMessage))
        {
            return returnMessage;
        }

        try
        {
            CheckConfiguration(exporturl);

            var contentRef = Task.Run(() => _cymevexSynchronizer.FetchItemReference(image, exporturl, downloadOriginal)).GetAwaiter().GetResult();
            _logger.Information($"FetchCF: return id: {contentRef.ID}, hostcontent: {hostcontent}");

            var html = _cymevexTinyMceTemplateResolver.GetHtml(contentRef, hostcontent);

            _logger.Information("Fetch: CymevexTinyMceTemplateResolver return html : " + html);
            return Content(html);
        }
        catch (Exception ex)
        {
            Response.StatusCode = 500;
            Response.StatusDescription = ex.Message;
            _logger.Warning(ex.Message, ex);
            return Content(ex.Message);
        }
    }

    /// <summary>
    /// Throws MissingConfigurationException, which the callers' catch blocks turn into 500
    /// responses. An empty exporturl also requires the server API settings to be valid.
    /// </summary>
    private void CheckConfiguration(string exporturl)
    {
        var appDetails = new CymeVex.PlugIns.Episerver.Models.ApplicationDetails(_cymevexSettings, _contentLoader);
        if (!appDetails.IsValid())
        {
            throw new MissingConfigurationException("Seems like you didn't complete the CymeVex configuration. Missing either ClientId, ClientSecret, RedirectUri, TenantUrl, Presets or all of them. Please check ICymeVexSettings implementation or Web.config Appsettings.");
        }

        if (string.IsNullOrEmpty(exporturl) && !appDetails.IsValidForServerApi())
        {
            throw new MissingConfigurationException("Seems like you didn't complete the CymeVex configuration. Missing either ServerClientId, ServerClientSecret or both of them. Please check ICymeVexSettings implementation or Web.config Appsettings. Or add Export Widget to property if you dont have license for server apis. ");
        }
    }

    /// <summary>
    /// Removes every ".info" from the name, then takes the lower-case extension with its dot and
    /// compares it, after trimming, with each comma-separated AllowedTypes entry. For example,
    /// "photo.JPG.info" becomes ".jpg", which passes only if an entry is exactly ".jpg".
    /// </summary>
    private bool IsExtensionValid(string image, out ContentResult returnMessage)
    {
        var fileExtension = new FileInfo(image.Replace(".info", "")).Extension.ToLowerInvariant();
        returnMessage = null;
        if (!_cymevexSettings.AllowedTypes.Split(',').Any(type => type.Trim() == fileExtension))
        {
            var message = "File extension not valid '" + fileExtension + "', valid types are " + _cymevexSettings.AllowedTypes;
            _logger.Information(message + " file:" + image);
            Response.StatusCode = 415;
            Response.StatusDescription = message;
            returnMessage = Content(message);
            return false;
        }

        return true;
    }

    private void CreateCookies(CymeVexResponse response)
    {
        // The cookie name depends on both the signed-in user and the current site, so each user
        // gets a separate token cookie per site.
        var cookieName = CreateCookieName(PrincipalInfo.CurrentPrincipal.Identity.Name, SiteDefinition.Current.Id);
        CreateCookie(cookieName, response.AccessToken, response.ExpiresInSec);
    }

    /// <summary>
    /// Public and static, so other code can compute the same cookie name. The name is the ToBase64
    /// form of the user name with "=" removed, followed by the last 8 characters of the
    /// 36-character GUID string; for a GUID ending "-0123456789ab" that suffix is "456789ab".
    /// </summary>
    public static string CreateCookieName(string username, Guid siteId)
    {
        return "cymevex-" + username.ToBase64().Replace("=", "") + "-" + siteId.ToString().Remove(0, 28);
    }

    /// <summary>
    /// Reuses the incoming cookie object when the request has one. ExpiresInSec sets the lifetime,
    /// so 3600 gives one hour from now. With HttpOnly false, client script can read the token, and
    /// Secure follows whether the current request uses HTTPS.
    /// </summary>
    private void CreateCookie(string name, string token, int expiresIn)
    {
        var foundCookie = HttpContext.Request.Cookies[name];
        var cookie = foundCookie ?? new HttpCookie(name);

        cookie.Value = token;
        cookie.Expires = DateTime.Now.AddSeconds(expiresIn);
        cookie.HttpOnly = false;
        cookie.Secure = HttpContext.Request.IsSecureConnection;

        HttpContext.Response.AppendCookie(cookie);
    }
}
