/*
 * Checks the editor metadata that the registered descriptors give TestPage properties. Each test
 * starts the test site, then asks the MetadataHandlerRegistry from the service locator to build
 * ExtendedMetadata for one property, as the edit UI would. The first test covers the image URL and
 * image reference editors and the values handed to the reference editor. The second reads the
 * TinyMCE settings dictionary placed in the XhtmlString editor's configuration and checks the
 * external plug-in path, a toolbar button and the values for that property.
 */
using CymeVex.PlugIns.Episerver.Controllers;
using EPiServer.Shell.ObjectEditing;
using EPiServer.ServiceLocation;
using Xunit;

namespace CymeVex.PlugIns.Episerver.Tests;

public class EditorTests
{
    public EditorTests() => TestSite.Start();

    private static ExtendedMetadata MetadataOf(string property) =>
        ServiceLocator.Current.GetInstance<MetadataHandlerRegistry>().CreateMetadata(typeof(TestPage).GetProperty(property));

    [Fact]
    public void ImagePropertiesGetTheCymeVexEditors()
    {
        var url = MetadataOf(nameof(TestPage.ImageUrl));
        var reference = MetadataOf(nameof(TestPage.Image));

        Assert.Equal("cymevexintegration/editors/CymeVexUrlThumbnailSelector", url.ClientEditingClass);
        Assert.Equal("cymevexintegration/editors/CymeVexThumbnailSelector", reference.ClientEditingClass);
        Assert.Equal("http://127.0.0.1:8091", reference.EditorConfiguration["cymevextenanturl"]);
        // The expected value comes from AuthenticationController.CreateCookieName for the user
        // "editor" and the main site's id, so the test does not fix the name format itself.
        Assert.Equal(AuthenticationController.CreateCookieName("editor", TestSite.MainSite.Id), reference.EditorConfiguration["cymevexcookiename"]);
        Assert.Equal(true, reference.EditorConfiguration["cymevexenableexport"]);
    }

    [Fact]
    public void RichTextEditorGetsThePlugInAndThePropertysConfiguration()
    {
        // XhtmlStringEditorDescriptor stores a copy of the default TinyMCE settings under
        // "settings", so the cymevex keys checked below must be in that copied dictionary; the
        // cast throws if the value has another type.
        var settings = (Dictionary<string, object>)MetadataOf(nameof(TestPage.MainBody)).EditorConfiguration["settings"];

        var plugins = (Dictionary<string, string>)settings["external_plugins"];
        // The stub's Paths.ToResource only prefixes "/EPiServer/" and the module name, so the
        // version and ClientResources part of this path come from the relative path handed to it.
        Assert.Equal("/EPiServer/CymeVex.PlugIns.Episerver/1.0.0.0/ClientResources/plugin/cymevex-tinymce.js", plugins["cymevex"]);
        // Only the first toolbar row is searched for the insert-media button.
        Assert.Contains("cymevex-insert-media", ((string[])settings["toolbar"])[0]);
        Assert.Equal(AuthenticationController.CreateCookieName("editor", TestSite.MainSite.Id), settings["cymevexcookiename"]);
        Assert.Equal("http://127.0.0.1:8091/fotoweb/widgets/selection", settings["cymevexBaseUrl"]);
        // Export is off here but on for the image reference editor above, so the two editors get
        // their export flag separately.
        Assert.Equal(false, settings["cymevexenableexport"]);
        Assert.Equal("crop=false", settings["cymevexextraquerystring"]);
    }
}
