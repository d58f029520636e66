/*
 * Extension methods that work out which per-site CymeVex configuration applies, through a settings
 * manager that is fetched once from the service locator into a static field. GetCurrentInstance
 * prefers the manager's configuration for the current site and falls back to the settings it was
 * called on. GetCurrentConfig asks the manager for the current site's entry by id. GetSiteId maps
 * a settings object back to the key of the first configuration whose settings match it field by
 * field.
 */
using System;
using System.Linq;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace CymeVex.PlugIns.Episerver.Interfaces
{
    public static class ICymeVexSettingsExtension
    {
        /// <summary>
        /// Resolved once, when the class is initialized, so the service locator must be ready
        /// before any method here is first called.
        /// </summary>
        public static ICymeVexSettingsManager settingsManager = ServiceLocator.Current.GetInstance<ICymeVexSettingsManager>();

        public static ICymeVexSettings GetCurrentInstance (this ICymeVexSettings cymeVexSettings)
        {            
            var currentSettings = settingsManager.GetConfigBySite();
            // A null result means there are no site-specific settings, so the caller's own
            // instance is returned unchanged.
            if (currentSettings != null)
            {
                return currentSettings;
            }
                        
            return cymeVexSettings;
        }

        public static ICymeVexConfig GetCurrentConfig(this ICymeVexSettings cymeVexSettings)
        {
            return settingsManager.GetConfigBySite(SiteDefinition.Current.Id);
        }

        public static Guid GetSiteId(this ICymeVexSettings cymeVexSettings)
        {
            if (settingsManager.CymeVexConfigs != null && settingsManager.CymeVexConfigs.Any())
            {
                foreach (var cymeVexConfig in settingsManager.CymeVexConfigs)
                {
                    // Only the first entry of each configuration is compared, and entries that are
                    // empty or have no settings are skipped.
                    var settings = cymeVexConfig.FirstOrDefault()?.Settings;

                    if (settings != null && settings.ServerClientId == cymeVexSettings.ServerClientId && settings.ServerClientSecret == cymeVexSettings.ServerClientSecret && 
                        settings.ClientId == cymeVexSettings.ClientId && settings.ClientSecret == cymeVexSettings.ClientSecret && 
                        settings.RootFolderId == cymeVexSettings.RootFolderId && settings.RedirectUri == cymeVexSettings.RedirectUri &&
                        settings.PreferredDownloadWidth == cymeVexSettings.PreferredDownloadWidth && 
                        settings.EnableOnAllImages == cymeVexSettings.EnableOnAllImages &&
                        settings.ExportWidgetEnableOnAllImages == cymeVexSettings.ExportWidgetEnableOnAllImages && 
                        settings.DisableEpiserverDefaultMediaSelector == cymeVexSettings.DisableEpiserverDefaultMediaSelector)
                    {
                        return cymeVexConfig.Key;
                    }
                }
            }

            // When no configuration matches on every compared field, the current site's id is used
            // instead.
            return SiteDefinition.Current.Id;
        }
    }
}
