/*
 * Drives the plug-in's authentication controller over HTTP, against the site at the URL in the
 * Example:SiteUrl app setting. All requests go through one HttpClient that neither follows
 * redirects nor keeps cookies, so tests read the Location and Set-Cookie headers themselves and
 * send cookies explicitly. The user is sent as Basic credentials with the password "any". SignIn
 * chains the login redirect, the authorize redirect and the callback. The tests cover the
 * authorize redirect, a missing-setting error, the callback's token cookie, token refresh, and the
 * Fetch and FetchCF endpoints that import assets.
 */
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using CymeVex.PlugIns.Episerver.Controllers;
using EPiServer;
using EPiServer.Shell.Configuration;
using EPiServer.ServiceLocation;
using Xunit;

namespace CymeVex.PlugIns.Episerver.Tests;

/// <summary>The controller's jobs over HTTP, against the example site that ./test.sh starts.</summary>
public class SiteTests
{
    private static readonly string Site = ConfigurationManager.AppSettings["Example:SiteUrl"];
    private static readonly string Module = Site + "EPiServer/CymeVex.PlugIns.Episerver/Authentication/";
    private const string Archive = "/fotoweb/archives/5000-assets/";
    /// <summary>
    /// Four levels up from the test output folder; the tests touch asset files there and look into
    /// the site's blob folder.
    /// </summary>
    private static readonly string ExampleFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
    /// <summary>
    /// With redirects off, tests can assert the 302 and its Location. With cookies off, only the
    /// Cookie header added by hand is sent, so no session carries over between requests.
    /// </summary>
    private readonly HttpClient _client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

    public SiteTests() => TestSite.Start();

    private async Task<HttpResponseMessage> Get(string url, string user = "editor", string cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // A null user sends no Authorization header; this is used for the authorize step and for
        // the unauthenticated check.
        if (user != null) request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":any")));
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        return await _client.SendAsync(request);
    }

    private async Task<string> Text(string url, string user = "editor") => await (await Get(url, user)).Content.ReadAsStringAsync();

    /// <summary>Login, the asset server's authorize step and the callback, as a browser follows them.</summary>
    private async Task<HttpResponseMessage> SignIn(string user)
    {
        var login = await Get(Module + "Login", user);
        // The authorize step is requested without credentials, and its Location is the site's
        // callback URL.
        var callback = (await Get(login.Headers.Location.ToString(), null)).Headers.Location;
        // Each Set-Cookie value is cut at its first ';' to drop the attributes, and the results
        // are joined into one Cookie header; "a=1; path=/" and "b=2; HttpOnly" become "a=1; b=2".
        return await Get(callback.ToString(), user, string.Join("; ", login.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0])));
    }

    [Fact]
    public async Task LoginRedirectsToTheAuthorizeUrlOfTheAssetServer()
    {
        var response = await Get(Module + "Login");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var query = System.Web.HttpUtility.ParseQueryString(response.Headers.Location.Query);
        Assert.Equal("/fotoweb/oauth2/authorize", response.Headers.Location.AbsolutePath);
        Assert.Equal(("code", "example-editors"), (query["response_type"], query["client_id"]));
        // The expected redirect URI uses a lower-case module path, unlike the Module URL the
        // request was sent to.
        Assert.Equal(Site + "episerver/cymevex.plugins.episerver/authentication/callback", query["redirect_uri"]);
        Assert.NotEmpty(query["state"]);
        // The same request without credentials must give 401 instead of a redirect.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get(Module + "Login", null)).StatusCode);
    }

    [Fact]
    public void LoginWithIncompleteSettingsGivesTheConfigurationError()
    {
        // The settings' ClientId is null, so AuthorizeAgainstOauth must throw
        // MissingConfigurationException rather than build a redirect.
        var provider = new AuthorizationProvider(new IncompleteSettings(), ServiceLocator.Current.GetInstance<IContentLoader>());

        Assert.Throws<MissingConfigurationException>(() => provider.AuthorizeAgainstOauth());
    }

    private class IncompleteSettings : CymeVexSettings
    {
        public override string ClientId => null;
    }

    [Fact]
    public async Task CallbackSetsTheTokenCookieAndSendsTheEditorToLoggedIn()
    {
        var response = await SignIn("callback-editor");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var cookieName = AuthenticationController.CreateCookieName("callback-editor", new Guid("6c2f3b1e-0d3a-4f55-9a51-7e4a0c2d9b10"));
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith(cookieName + "="));
        // The Location is resolved against the site URL, so a relative redirect also works.
        var page = await Get(new Uri(new Uri(Site), response.Headers.Location).ToString(), "callback-editor");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("signed in", await page.Content.ReadAsStringAsync());
        // A callback without parameters gives the error text.
        Assert.StartsWith("An error occured, wrong parameters", await Text(Module + "Callback"));
        var otherLogin = (await Get(Module + "Login", "other-editor")).Headers.Location;
        var otherCallback = (await Get(otherLogin.ToString(), null)).Headers.Location;
        // A callback obtained for "other-editor" but sent as "callback-editor" is rejected with
        // the same error, so a callback only works for the user who started the login.
        Assert.StartsWith("An error occured, wrong parameters", await Text(otherCallback.ToString(), "callback-editor"));
    }

    [Fact]
    public async Task RefreshGivesANewTokenOnlyAfterSignIn()
    {
        // Before sign-in Refresh answers "login". After sign-in, each call must return a different
        // token of 32 lower-case hex digits.
        Assert.Equal("login", await Text(Module + "Refresh", "refresh-editor"));
        await SignIn("refresh-editor");

        var first = await Text(Module + "Refresh", "refresh-editor");
        var second = await Text(Module + "Refresh", "refresh-editor");

        Assert.Matches("^[0-9a-f]{32}$", first);
        Assert.Matches("^[0-9a-f]{32}$", second);
        Assert.NotEqual(first, second);
    }

    [Fact]
    public async Task FetchImportsTheAssetAndReturnsItsImage()
    {
        var blobs = Path.Combine(ExampleFolder, "App_Data", "blobs");
        // Records the JPEG blobs that exist now; the write time of harbour.jpg is then reset, so
        // the fetch has to store a new blob, which the last assertion checks.
        var before = Directory.Exists(blobs) ? Directory.GetFiles(blobs, "*.jpg", SearchOption.AllDirectories) : new string[0];
        File.SetLastWriteTimeUtc(Path.Combine(ExampleFolder, "assets", "harbour.jpg"), DateTime.UtcNow);

        var jpg = await Text(Module + "Fetch?image=" + Archive + "harbour.jpg.info&hostcontent=5");
        var png = await Text(Module + "Fetch?image=" + Archive + "logo.png.info&hostcontent=5");
        var export = await Text(Module + "Fetch?export=true&exporturl=" + Uri.EscapeDataString("/fotoweb/cache/200/harbour.jpg") + "&hostcontent=5");
        var text = await Get(Module + "Fetch?image=" + Archive + "notes.txt.info&hostcontent=5");

        // Imported images are served under /cymevex-assets/ with a year and month path, and the
        // alt text comes from the asset's metadata; the PNG's alt is empty.
        Assert.Matches("^<img src='/cymevex-assets/\\d{4}/\\d+/harbour.jpg' class='cymevex-img' alt='The harbour at dawn'/>$", jpg);
        Assert.Matches("^<img src='/cymevex-assets/\\d{4}/\\d+/logo.png' class='cymevex-img' alt=''/>$", png);
        // An export request returns the export URL itself in the tag instead of a /cymevex-assets/
        // path.
        Assert.Equal("<img src='/fotoweb/cache/200/harbour.jpg' class='cymevex-img' alt=''/>", export);
        // A text asset is refused with 415 Unsupported Media Type.
        Assert.Equal((HttpStatusCode)415, text.StatusCode);
        Assert.NotEmpty(Directory.GetFiles(blobs, "*.jpg", SearchOption.AllDirectories).Except(before));
    }

    [Fact]
    public async Task FetchCFReturnsTheContentIdOrTheErrorWith500()
    {
        var id = await Text(Module + "FetchCF?image=" + Archive + "logo.png.info");
        var gone = await Get(Module + "FetchCF?image=" + Archive + "gone.png.info");

        Assert.Matches("^[0-9]+$", id);
        // A missing asset gives 500, with a body that starts with the "File not found" error for
        // its info URL.
        Assert.Equal(HttpStatusCode.InternalServerError, gone.StatusCode);
        Assert.StartsWith("File not found " + Archive + "gone.png.info", await gone.Content.ReadAsStringAsync());
    }
}
