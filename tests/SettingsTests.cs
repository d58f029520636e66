/*
 * Checks how the settings for the current site are picked, and the base64 string helpers. The
 * first test reads settings for the main site, then points SiteDefinition.Current at another
 * site's id and expects that site's tenant URL and site id, and the same settings object from
 * GetCurrentConfig.
 */
using CymeVex.PlugIns.Episerver.Interfaces;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Xunit;

namespace CymeVex.PlugIns.Episerver.Tests;

public class SettingsTests
{
    public SettingsTests() => TestSite.Start();

    [Fact]
    public void SiteConfigsPickTheSettingsOfTheCurrentSite()
    {
        var settings = ServiceLocator.Current.GetInstance<ICymeVexSettings>();
        Assert.Equal("http://127.0.0.1:8091", settings.GetCurrentInstance().CymeVexTenantUrl);
        Assert.Equal(TestSite.MainSite.Id, settings.GetSiteId());

        SiteDefinition.Current = new SiteDefinition { Id = OtherSiteConfig.OtherSiteId };
        var siteSettings = settings.GetCurrentInstance();
        Assert.Equal("http://127.0.0.1:8092", siteSettings.CymeVexTenantUrl);
        Assert.Equal(OtherSiteConfig.OtherSiteId, siteSettings.GetSiteId());
        Assert.Same(siteSettings, settings.GetCurrentConfig().Settings);
    }

    [Fact]
    public void Base64RoundTripsAndRejectsInvalidText()
    {
        Assert.Equal("ZWRpdG9yw6U=", "editorå".ToBase64());
        Assert.True("ZWRpdG9yw6U=".TryParseBase64(out var decoded));
        Assert.Equal("editorå", decoded);
        Assert.False("not base64!".TryParseBase64(out decoded));
        Assert.Null(decoded);
        // Empty text fails to parse even though encoding "" gives "", so the helpers do not
        // round-trip the empty string.
        Assert.False("".TryParseBase64(out decoded));
        Assert.Equal("", "".ToBase64());
    }
}
