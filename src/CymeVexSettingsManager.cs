using System.Linq;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using CymeVex.PlugIns.Episerver.Interfaces;

namespace CymeVex.PlugIns.Episerver
{
    /// <summary>
    /// Singleton, so the config lookup is built once from all registered ICymeVexConfig instances;
    /// configs added later are not seen.
    /// </summary>
    [ServiceConfiguration(typeof(ICymeVexSettingsManager), Lifecycle = ServiceInstanceScope.Singleton)]
    public class CymeVexSettingsManager : ICymeVexSettingsManager
    {
        public ILookup<System.Guid, ICymeVexConfig> CymeVexConfigs { get; set; }
        
        public CymeVexSettingsManager()
        {
            var allInstances = ServiceLocator.Current.GetAllInstances<ICymeVexConfig>();

            if (allInstances.Any())
            {
                // With no configs CymeVexConfigs stays null, which GetConfigBySite treats as "no
                // config".
                CymeVexConfigs = allInstances.ToLookup(x => x.SiteId);
            }
        }
        
        public ICymeVexConfig GetConfigBySite(System.Guid siteGuid)
        {
            if (CymeVexConfigs == null)
            {
                return null;
            }

            var configBySite = CymeVexConfigs[siteGuid];

            // An ILookup returns an empty sequence for an unknown key, so this yields null; with
            // several configs per site the first wins.
            return configBySite != null ? configBySite.FirstOrDefault() : null;
        }
        
        public ICymeVexSettings GetConfigBySite()
        {
            // Uses the site of the current request; null when that site has no config.
            return GetConfigBySite(SiteDefinition.Current.Id)?.Settings;
        }
    }
}
