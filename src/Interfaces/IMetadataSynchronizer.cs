/*
 * Copies a CymeVex item's metadata onto a media item in the CMS.
 */
namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface IMetadataSynchronizer
{
    void SynchronizeMetadata(MediaData image, CymeVexItemMetadata dataItem);
}
