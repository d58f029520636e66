/*
 * Remote calls that list items from a paging URL, read one item's metadata, resolve exports and
 * renditions, and open download streams. Optional per-site settings can be passed, and
 * GetDownloadStream takes a numberOfTries argument that defaults to 0.
 */
namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface ICymeVexHttpClient
{
    Task<CymeVexItemListMetadata> GetItems(string archivePagingUrl);
    Task<CymeVexItemMetadata> GetItem(string itemUrl, ContentReference contentLink, ICymeVexSettings siteSpecificCymevexSettings = null);
    CymeVexItemMetadata GetExport(CymeVexItemMetadata metadata);
    Task<string> GetRendition(string renditionserviceurl, string renditionurl);
	Task<Stream> GetDownloadStream(string absoluteUrl, ICymeVexSettings siteSpecificCymevexSettings = null, int numberOfTries = 0);
}
