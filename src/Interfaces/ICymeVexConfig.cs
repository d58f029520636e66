/*
 * Pairs a CymeVex settings instance with the site GUID it belongs to.
 */
namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface ICymeVexConfig
{
    ICymeVexSettings Settings { get; }
    Guid SiteId { get; }
}
