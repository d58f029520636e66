/*
 * Holds configs grouped by site GUID and returns one for a given site, or a settings instance when
 * no GUID is passed.
 */
namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface ICymeVexSettingsManager
{
    ILookup<Guid, ICymeVexConfig> CymeVexConfigs { get; set; }

    ICymeVexConfig GetConfigBySite(Guid guid);
    ICymeVexSettings GetConfigBySite();
}
