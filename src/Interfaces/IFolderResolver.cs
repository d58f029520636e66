/*
 * Chooses the CMS folder for an asset from its information and item metadata.
 */
namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface IFolderResolver
{
    ContentReference GetAssetFolder(AssetInformation assetInformation, CymeVexItemMetadata dataItem);
}
