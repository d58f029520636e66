using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Principal;
using CymeVex.PlugIns.Episerver;
using CymeVex.PlugIns.Episerver.Interfaces;
using CymeVex.PlugIns.Episerver.Property;
using EPiServer;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using CymeVexServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CymeVex.PlugIns.Episerver.Tests;

/// <summary>The site's part: media type, page type, a per-site config and the host's start.</summary>
[MediaDescriptor(ExtensionString = "jpg,jpeg,png,gif")]
public class TestImage : MediaData, ICymeVexMedia
{
    public string CymeVexUrl { get; set; }
    public DateTime CymeVexModifiedDate { get; set; }
    public string Description { get; set; }
    public string Copyright { get; set; }
    public IList<string> Keywords { get; set; }
}

public class TestPage
{
    [UIHint("image")] public Url ImageUrl { get; set; }
    [UIHint("image")] public ContentReference Image { get; set; }
    [CymevexConfiguration(ExportWidgetEnabled = WidgetStatus.Disabled, QueryParameters = "crop=false")]
    public XhtmlString MainBody { get; set; }
}

public class OtherSiteSettings : CymeVexSettings
{
    public override string CymeVexTenantUrl => "http://127.0.0.1:8092";
    public override int PreferredDownloadWidth => 400;
}

[ServiceConfiguration(typeof(ICymeVexConfig))]
public class OtherSiteConfig : ICymeVexConfig
{
    public static readonly Guid OtherSiteId = new Guid("00000000-0000-0000-0000-0000000000b2");
    public ICymeVexSettings Settings { get; } = new OtherSiteSettings();
    public Guid SiteId => OtherSiteId;
}

public static class TestSite
{
    public static readonly SiteDefinition MainSite = new() { Id = new Guid("00000000-0000-0000-0000-0000000000a1"), SiteUrl = new Uri("http://127.0.0.1:8080/") };

    static TestSite()
    {
        // Outside a web host, Mono's System.Web swaps the process's configuration for an empty web
        // one when its default encoder is first looked up; setting the encoder keeps App.config.
        System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
        new InitializationEngine(typeof(CymeVexSettings).Assembly, typeof(TestSite).Assembly).Initialize();
        Repository.Save(new ContentFolder { Name = "CymeVex", ParentLink = ContentReference.EmptyReference });
        Directory.CreateDirectory(AssetFolder);
        var settings = new CymeVexSettings();
        new AssetServer(settings.CymeVexTenantUrl + "/", AssetFolder, new Dictionary<string, string>
        {
            [settings.ClientId] = settings.ClientSecret, [settings.ServerClientId] = settings.ServerClientSecret
        }).Start();
    }

    /// <summary>The folder that the asset server stand-in serves.</summary>
    public static readonly string AssetFolder = Path.Combine(Path.GetTempPath(), "cymevex-test-assets-" + Guid.NewGuid().ToString("N"));

    /// <summary>Puts an image of the given width in the served folder and gives its asset href.</summary>
    public static string AddAsset(string name, int width)
    {
        using (var image = new Bitmap(width, width / 2))
        {
            image.Save(Path.Combine(AssetFolder, name), name.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
        }
        return AssetServer.ArchivePath + name + ".info";
    }

    public static T Get<T>(ContentReference link) where T : IContent => Repository.Get<T>(link);

    public static IContentRepository Repository => ServiceLocator.Current.GetInstance<IContentRepository>();

    /// <summary>Starts the host once, and puts each test on the main site as the signed-in editor.</summary>
    public static void Start()
    {
        SiteDefinition.Current = MainSite;
        Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("editor"), new string[0]);
    }
}
