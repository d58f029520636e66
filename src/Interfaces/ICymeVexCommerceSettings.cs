/*
 * Settings that add a flag to turn off the commerce editor integration.
 */
namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface ICymeVexCommerceSettings : ICymeVexSettings
{
    bool PreventCommerceEditorIntegration { get; }
}
