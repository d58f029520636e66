/*
 * Media that stores its CymeVex source URL and last modified date.
 */
namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface ICymeVexMedia
{
    string CymeVexUrl { get; set; }
    DateTime CymeVexModifiedDate { get; set; }
}
