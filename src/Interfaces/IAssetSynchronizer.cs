/*
 * Contract for syncing a CymeVex asset to a content reference, or refreshing an existing media
 * file from a URL.
 */
namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface IAssetSynchronizer
{
    Task<ContentReference> SynchronizeAsset(AssetInformation assetInformation, CymeVexItemMetadata dataItem, bool forceUpdate);
    Task<bool> SynchronizeFile(MediaData file, string itemUrl, bool forceUpdate);
}
