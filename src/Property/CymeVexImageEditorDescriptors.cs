/*
 * Supplies the CMS edit UI with CymeVex editor settings for image reference, image URL and
 * rich-text properties. A property attribute lets each property override the export widget, the
 * extra query string and the media selector defaults. EditorDescriptorHelper merges those
 * overrides with the site's settings and AppSettings into the editor configuration used by the two
 * image descriptors. The XHTML descriptor writes similar values into the TinyMCE settings
 * dictionary that its base descriptor builds. Each descriptor also passes on a cookie name built
 * from the current user's name and site id, and logs the result at Information level.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors;
using EPiServer.Shell;
using EPiServer.ServiceLocation;
using EPiServer.Core;
using EPiServer.Cms.TinyMce.Core;
using CymeVex.PlugIns.Episerver.Controllers;
using CymeVex.PlugIns.Episerver.Interfaces;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using CymeVex.PlugIns.Episerver.Property;
using EPiServer.Logging;

namespace CymeVex.PlugIns.Episerver.Property
{
    /// <summary>
    /// Declare what Url attribute is available for use
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class CymevexConfigurationAttribute : Attribute
    {
        /// <summary>
        /// Should the export widget automatically be run after image has been selected?
        /// </summary>
        [System.ComponentModel.Description("If the export widget should be run after selection. Default is set to true if not appsettings ExportWidgetEnableOnAllImages set to otherwise")]
        public WidgetStatus ExportWidgetEnabled { get; set; }

        /// <summary>
        /// If you want an image rendered without any tags around it - ex <img src=x /> or <a href=x>text</a>
        /// </summary>
        [System.ComponentModel.Description("If the export widget is enabled and you want to insert the export url without downloading the asset localy. Default is set to false. Can only be used with XhtmlString.")]
        public bool UseExportUrlOnly { get; set; }

        /// <summary>
        /// Additional query string parameters to be sent to the export widget:
        /// eg. crop=false&enhance=false&caption=false&action=false&behaviour=false&publication=false
        /// </summary>
        [System.ComponentModel.Description("Additional querystring parameters to be sent to export widget, eg crop=false&enhance=false&caption=false&action=false&behaviour=false&publication=false")]
        public string QueryParameters { get; set; }

        /// <summary>
        /// Disable the default Episerver media selector for article associated media.
        /// Media link will only be available in rich text editor insert link dialog.
        /// </summary>
        public bool DisableDefaultEpiserverMedia { get; set; }
    }

    /// <summary>
    /// Reads the current principal and site on every call, so the values it writes can differ by
    /// user and by site.
    /// </summary>
    public static class EditorDescriptorHelper
    {
        /// <summary>
        /// Sets the client configuration, CymeVex configuration and CymevexConfigurationAttribute to the metadata
        /// </summary>
        public static void ModifyMetadata(ICymeVexSettings settings, ExtendedMetadata metadata,
            IEnumerable<Attribute> attributes)
        {
            // Swaps in the current site's configuration when the settings manager has one;
            // otherwise the injected settings are used as they are.
            settings = settings.GetCurrentInstance();

            var version = Assembly.GetAssembly(typeof(CymeVexSettings)).GetName().Version.ToString(4);
            var modulePath = Paths.ToResource("CymeVex.PlugIns.Episerver", String.Empty);
            // Holds the enum name from the attribute, or "Default" when the property has no
            // CymevexConfigurationAttribute.
            var widgetConfiguration = GetConfiguration(attributes, p => p.ExportWidgetEnabled.ToString(), WidgetStatus.Default.ToString());
            // The cookie name depends on both the user name and the site id, so the same user gets
            // a different name on each site.
            var cookieName = AuthenticationController.CreateCookieName(PrincipalInfo.CurrentPrincipal.Identity.Name, EPiServer.Web.SiteDefinition.Current.Id);

            metadata.EditorConfiguration["cymevexpath"] = modulePath + version + "/";
            metadata.EditorConfiguration["cymevexversion"] = version;
            metadata.EditorConfiguration["cymevexmodulepath"] = modulePath;
            metadata.EditorConfiguration["cymevexcookiename"] = cookieName;
            metadata.EditorConfiguration["cymevexiconpath"] = metadata.EditorConfiguration["cymevexpath"] + "ClientResources/plugin/favicon.ico";
            metadata.EditorConfiguration["cymevextenanturl"] = settings.CymeVexTenantUrl;
            metadata.EditorConfiguration["cymevexallowedfiletypes"] = settings.AllowedTypes;
            // The AppSettings entry wins when it is present; otherwise the synchronizer's built-in
            // file-type list is used.
            metadata.EditorConfiguration["filesNotOpenInExportApi"] = ConfigurationManager.AppSettings["CymeVex:FilesNotOpenInExportApi"] ?? CymeVexSynchronizer.DoNotOpenExportWidgetFileTypes;

            // Unlike the indexer assignments above, Add throws if the key already exists, so these
            // keys must not be present when this method runs.
            metadata.EditorConfiguration.Add("cymevexextraquerystring", GetConfiguration(attributes, p => p.QueryParameters, string.Empty));
            // Default defers to the site's ExportWidgetEnableOnAllImages, Enabled gives true and
            // any other status gives false, even when the site enables the widget everywhere.
            bool enableWidget = widgetConfiguration == WidgetStatus.Default.ToString() ? settings.ExportWidgetEnableOnAllImages : widgetConfiguration == WidgetStatus.Enabled.ToString() ? true : false;
            metadata.EditorConfiguration.Add("cymevexenableexport", enableWidget);
            // Stored as the text "True" or "False". A property that has the attribute but never
            // sets DisableDefaultEpiserverMedia yields "False" even when the site disables the
            // selector, because an unset bool is false.
            metadata.EditorConfiguration.Add("disableMediaSelector", GetConfiguration(attributes, p => p.DisableDefaultEpiserverMedia.ToString(), settings.DisableEpiserverDefaultMediaSelector.ToString()));
            // A missing or unparsable AppSettings value gives false.
            metadata.EditorConfiguration["importOriginalSelection"] = bool.TryParse(ConfigurationManager.AppSettings["CymeVex:ImportOriginalSelection"], out var b) ? b : false;

            // The attribute values are logged only when the property carries the attribute;
            // otherwise the log shows "no attribute used".
            LogManager.GetLogger().Information(
                $"EditorConfiguration for '{metadata.DisplayName}' - CymevexConfigurationAttribute set: '{GetConfiguration(attributes, p => $"{p.DisableDefaultEpiserverMedia} - {p.ExportWidgetEnabled} - {p.QueryParameters}", "no attribute used")}' - cymevexcookiename set to {cookieName}");
        }

        /// <summary>
        /// Falls back to defaultValue when there is no attribute, and also when the selector
        /// returns null, for example when QueryParameters is left unset.
        /// </summary>
        private static string GetConfiguration(IEnumerable<Attribute> att, Func<CymevexConfigurationAttribute, string> selector, string defaultValue)
        {
            return ConfigurationRetrieve(att, selector) ?? defaultValue;
        }

        public static string ConfigurationRetrieve(IEnumerable<Attribute> att, Func<CymevexConfigurationAttribute, string> selector)
        {
            // Only the first CymevexConfigurationAttribute counts; with none, this returns null.
            return att.OfType<CymevexConfigurationAttribute>().Select(selector).FirstOrDefault();
        }
    }

    /// <summary>
    /// Registered twice: once for properties with the cymevexxhtmlstring hint and once for every
    /// XhtmlString. PlaceLast orders it after other descriptors for the type.
    /// </summary>
    [EditorDescriptorRegistration(TargetType = typeof(XhtmlString), UIHint = "cymevexxhtmlstring", EditorDescriptorBehavior = EditorDescriptorBehavior.PlaceLast)]
    [EditorDescriptorRegistration(TargetType = typeof(XhtmlString), EditorDescriptorBehavior = EditorDescriptorBehavior.PlaceLast)]
    public class CymevexXhtmlStringEditorDescriptor : EPiServer.Cms.TinyMce.Core.XhtmlStringEditorDescriptor
    {
        private readonly ServiceAccessor<TinyMceConfiguration> _config;

        public CymevexXhtmlStringEditorDescriptor(ServiceAccessor<TinyMceConfiguration> config) : base(config)
        {
            this._config = config;
        }

        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            // Base metadata is built only when no earlier pass has filled the settings key, so
            // existing TinyMCE settings are extended rather than rebuilt.
            if (!metadata.EditorConfiguration.ContainsKey("settings"))
            {
                base.ModifyMetadata(metadata, attributes);
            }

            // If the base pass still produced no settings, there is nothing to extend.
            if (!metadata.EditorConfiguration.ContainsKey("settings"))
            {
                return;
            }

            // The cast gives null when settings is some other dictionary type, which leads to the
            // log-only branch below.
            var editorSettings = metadata.EditorConfiguration["settings"] as Dictionary<string, object>;
            if (editorSettings != null)
            {
                // Resolves the current site's settings, so the values written below match the site
                // being edited.
                var settings = ServiceLocator.Current.GetInstance<ICymeVexSettings>().GetCurrentInstance();
                var cookieName = AuthenticationController.CreateCookieName(PrincipalInfo.CurrentPrincipal.Identity.Name, SiteDefinition.Current.Id);
                editorSettings["cymevexcookiename"] = cookieName;
                editorSettings["cymevexenableexport"] = settings.ExportWidgetEnableOnAllImages;
                // A tenant URL T gives T/fotoweb/widgets/selection here and
                // T/fotoweb/widgets/publish on the next line.
                editorSettings["cymevexBaseUrl"] = settings.CymeVexTenantUrl + @"/fotoweb/widgets/selection";
                editorSettings["cymevexPublishUrl"] = settings.CymeVexTenantUrl + @"/fotoweb/widgets/publish";
                editorSettings["cymevextenanturl"] = settings.CymeVexTenantUrl;
                editorSettings["filesNotOpenInExportApi"] = ConfigurationManager.AppSettings["CymeVex:FilesNotOpenInExportApi"] ?? CymeVexSynchronizer.DoNotOpenExportWidgetFileTypes;

                var logLine = "";
                // Only the first CymevexConfigurationAttribute is applied, as in
                // ConfigurationRetrieve.
                var att = attributes.FirstOrDefault(x => x is CymevexConfigurationAttribute) as CymevexConfigurationAttribute;

                if (att != null)
                {
                    // Default keeps the site-wide export flag set above and writes no
                    // cymevexuseexporturl.
                    if (att.ExportWidgetEnabled != WidgetStatus.Default)
                    {
                        editorSettings["cymevexenableexport"] = att.ExportWidgetEnabled == WidgetStatus.Enabled;
                        if (att.ExportWidgetEnabled == WidgetStatus.Enabled)
                        {
                            // Stored as lowercase text, "true" or "false"; the other branch stores
                            // a bool value.
                            editorSettings["cymevexuseexporturl"] = att.UseExportUrlOnly.ToString().ToLower();
                        }
                        else
                        {
                            editorSettings["cymevexuseexporturl"] = false;
                        }                        
                    }
                    // Null or empty query parameters leave any existing cymevexextraquerystring in
                    // place.
                    if (!string.IsNullOrEmpty(att.QueryParameters))
                    {
                        editorSettings["cymevexextraquerystring"] = att.QueryParameters;
                    }
                    // DisableDefaultEpiserverMedia appears only in this log line; this descriptor
                    // does not write it to the settings.
                    logLine = $"{att.DisableDefaultEpiserverMedia} - {att.ExportWidgetEnabled} - {att.QueryParameters}";
                }

                LogManager.GetLogger().Information($"CymevexXhtmlStringEditorDescriptor for '{metadata.DisplayName}' - CymevexConfigurationAttribute set: '{logLine}' - cymevexcookiename set to {editorSettings["cymevexcookiename"]}");

            }
            else
            {
                LogManager.GetLogger().Information($"CymevexXhtmlStringEditorDescriptor for '{metadata.DisplayName}' - EditorConfiguration settings for editor not found");
            }
        }
    }

    /// <summary>
    /// Used when selecting image urls
    /// </summary>
    [EditorDescriptorRegistration(TargetType = typeof(Url), UIHint = "cymeveximageurl")]
    public class CymeVexImageUrlEditorDescriptor : ImageUrlEditorDescriptor
    {
        public CymeVexImageUrlEditorDescriptor()
        {
        }

        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            // Set before base.ModifyMetadata runs, so the base pass picks up this client widget.
            // The helper call comes first.
            base.ClientEditingClass = "cymevexintegration/editors/CymeVexUrlThumbnailSelector";

            EditorDescriptorHelper.ModifyMetadata(ServiceLocator.Current.GetInstance<ICymeVexSettings>(), metadata, attributes);
            base.ModifyMetadata(metadata, attributes);
        }
    }

    /// <summary>
    /// Used when selecting image references
    /// </summary>
    [EditorDescriptorRegistration(TargetType = typeof(ContentReference), UIHint = "cymeveximage")]
    public class CymeVexImageContentReferenceEditorDescriptor : ImageReferenceEditorDescriptor
    {
        public CymeVexImageContentReferenceEditorDescriptor()
        {
        }

        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            // Same order as the URL descriptor: client class first, then the shared CymeVex keys,
            // then the base image-reference metadata.
            base.ClientEditingClass = "cymevexintegration/editors/CymeVexThumbnailSelector";

            EditorDescriptorHelper.ModifyMetadata(ServiceLocator.Current.GetInstance<ICymeVexSettings>(), metadata, attributes);
            base.ModifyMetadata(metadata, attributes);
        }
    }

    /// <summary>
    /// String constants for the UIHint attribute on content properties. They match the hints in the
    /// descriptor registrations above.
    /// </summary>
    public class CymeVexUiHint
    {
        /// <summary>
        /// UIHint for cymeveximage editor
        /// </summary>
        public const string CymeVexImage = "cymeveximage";

        /// <summary>
        /// UIHint for cymeveximageurl editor
        /// </summary>
        public const string CymeVexImageUrl = "cymeveximageurl";

        public const string CymeVexXhtmlString = "cymevexxhtmlstring";
    }
}
