/*
 * Registers the CymeVex TinyMCE plugin and its default settings for the CMS rich-text editor,
 * after the TinyMCE initialization it depends on. Initialize works out the versioned plugin path.
 * ConfigureContainer registers a configuration callback that uses that path. The callback adds the
 * external plugin script, widget URLs from the CymeVex:TenantUrl AppSetting, a fixed toolbar with
 * the CymeVex buttons and a 630-pixel width to the default editor settings.
 */
using System;
using EPiServer.Cms.Shell.UI;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using System.Reflection;
using EPiServer.Shell;
using System.Configuration;


namespace CymeVex.PlugIns.Episerver.Tinymce
{
    [ModuleDependency(typeof(TinyMceInitialization))]
    public class TinyMceModule : IConfigurableModule, IInitializableModule
    {
        /// <summary>
        /// These three fields stay null until Initialize assigns them.
        /// </summary>
        private string _cymevexTinyMcePluginPath;
        private string _cymevexTinyMcePluginFilePath;
        private string _version;

        /// <summary>
        /// One toolbar row. The cymevex-insert-media and cymevex-insert-original entries are not
        /// standard TinyMCE buttons; the other entries are.
        /// </summary>
        private readonly string[] _tinyToolbar = new[]
        {
            "formatselect | bold italic | epi-link image epi-image-editor epi-personalized-content | cymevex-insert-media cymevex-insert-original | bullist numlist indent outdent | searchreplace fullscreen | html help"
        };

        public void Initialize(InitializationEngine context)
        {
            this._version = Assembly.Load("CymeVex.PlugIns.Episerver").GetName().Version.ToString(4);
            this._cymevexTinyMcePluginPath = Paths.ToResource("CymeVex.PlugIns.Episerver", "") + this._version + "/ClientResources/plugin/";
            this._cymevexTinyMcePluginFilePath = this._cymevexTinyMcePluginPath + "cymevex-tinymce.js";
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            // If the CymeVex:TenantUrl AppSetting is missing, null plus text yields relative
            // widget URLs such as /fotoweb/widgets/selection, and cymevextenanturl is null.
            context.Services.Configure<TinyMceConfiguration>(config =>
            {
                // The lambda reads the plugin path and version when it runs, not when it is
                // registered. These are global defaults from AppSettings.
                // CymevexXhtmlStringEditorDescriptor overwrites the tenant URLs, export flag and
                // the "notset" cookie name with per-site values for each editor.
                config.Default().AddExternalPlugin("cymevex", _cymevexTinyMcePluginFilePath).AddSetting("cymevexBaseUrl", ConfigurationManager.AppSettings["CymeVex:TenantUrl"] + @"/fotoweb/widgets/selection").AddSetting("cymevexPublishUrl", ConfigurationManager.AppSettings["CymeVex:TenantUrl"] + @"/fotoweb/widgets/publish").AddSetting("version", _version).AddSetting("useIframeProxy", true).AddSetting("cymevexextraquerystring", "").AddSetting("cymevexenableexport", true).AddSetting("debugLog", false).AddSetting("cymevexcookiename", "notset").AddSetting("cymevextenanturl", ConfigurationManager.AppSettings["CymeVex:TenantUrl"]).AddSetting("cymevexmodulepage", Paths.ToResource("CymeVex.PlugIns.Episerver", "")).Width(630).Toolbar(_tinyToolbar);
            });
        }
    }
}
