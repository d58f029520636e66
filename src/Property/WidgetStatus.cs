/*
 * Widget state where Default is the zero value, so an unset field reads as Default.
 */
namespace CymeVex.PlugIns.Episerver.Property;

public enum WidgetStatus
{
    Default = 0,

    Enabled = 1,

    Disabled = 2
}
