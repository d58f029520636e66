/*
 * Resolves a content reference from a relative URL or export URL, and synchronizes archive pages,
 * single metadata items or existing media files, with forceUpdate passed through.
 */
namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface ICymeVexSynchronizer
{
    Task<ContentReference> FetchItemReference(string relativeUrl, string exportUrl, bool downloadOriginal);
    Task<SynchronizationBatchReturnValue> SynchronizeItems(string archivePagingUrl, bool saveItems, bool forceUpdate);
    Task<ContentReference> SynchronizeItem(CymeVexItemMetadata dataItem, bool forceUpdate);
    Task<SynchronizationBatchReturnValue> SynchronizeItem(MediaData file, bool forceUpdate);
}
