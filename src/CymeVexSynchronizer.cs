using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using CymeVex.PlugIns.Episerver.Events;
using CymeVex.PlugIns.Episerver.Interfaces;

namespace CymeVex.PlugIns.Episerver;

[ServiceConfiguration(typeof(ICymeVexSynchronizer))]
public class CymeVexSynchronizer : ICymeVexSynchronizer
{
    internal static readonly string DoNotOpenExportWidgetFileTypes = ".png,.svg,.gif,.pdf";
    private static readonly ILogger Logger = LogManager.GetLogger();
    private readonly IAssetSynchronizer _assetSynchronizer;
    private readonly ICymeVexSettings _cymevexSettings;
    private readonly ICymeVexHttpClient _cymevexHttpClient;
    private readonly IdentityMappingService _identityMappingService;
    private readonly CymeVexEvents _cymeVexEvents;
    private readonly IContentLoader _contentLoader;

    public CymeVexSynchronizer(ICymeVexHttpClient cymevexHttpClient, 
        IAssetSynchronizer assetSynchronizer, 
        ICymeVexSettings cymevexSettings, 
        IdentityMappingService identityMappingService, 
        CymeVexEvents cymeVexEvents,
        IContentLoader contentLoader
        )
    {
        _assetSynchronizer = assetSynchronizer;
        _cymevexSettings = cymevexSettings.GetCurrentInstance();
        _cymevexHttpClient = cymevexHttpClient;
        _identityMappingService = identityMappingService;
        _cymeVexEvents = cymeVexEvents;
        _contentLoader = contentLoader;
    }

    public async Task<SynchronizationBatchReturnValue> SynchronizeItems(string archivePagingUrl, bool saveItems, bool forceUpdate)
    {
        int changedItemCount = 0;
        int failedItemCount = 0;


        CymeVexItemListMetadata itemList;
        try
        {
             itemList = await _cymevexHttpClient.GetItems(archivePagingUrl);
        }
        catch (Exception)
        {
            // A failed page fetch ends the batch with no NextPageUrl, so paging stops at this
            // page.
            return new SynchronizationBatchReturnValue() { FailedCallingCymeVex = true };
        }

        // This is a lazy sequence. items.Count() below enumerates it again and re-parses every
        // entry, but does not synchronize it again.
        var items = itemList.GetItems(_cymevexSettings);
        foreach (var dataItem in items)
        {
            try
            {
                if (await this.SynchronizeItem(dataItem, forceUpdate) != null)
                {
                    ++changedItemCount;
                }
            }
            catch (Exception ex)
            {
                // One failing item is counted and logged, and the rest of the page still runs.
                Logger.Debug("CymeVex job: error when synchronizing asset: ", ex);
                ++failedItemCount;
            }
        }

        return new SynchronizationBatchReturnValue() {NextPageUrl = itemList.GetNextPageUrl(), CheckedItemCount = items.Count(),ChangedItemCount = changedItemCount, FailedItemCount = failedItemCount };
    }

    public async Task<ContentReference> SynchronizeItem(CymeVexItemMetadata dataItem, bool forceUpdate = false)
    {

        // The extension is lower-cased to match the default AllowedTypes list, so "A.JPG" gives
        // ".jpg". It must equal one entry of the list; a file with no extension gives "" and is skipped.
        string extension = new FileInfo(dataItem.Filename).Extension.ToLowerInvariant();
        if (!_cymevexSettings.AllowedTypes.Split(',').Any(type => type.Trim() == extension))
        {
            Logger.Debug($"CymeVex integration: Skipping synchronization of item due to type not being valid image type. Valid types {_cymevexSettings.AllowedTypes}");
            return null;
        }
        
        // An empty PreviewUrl means no rendition was found for the preferred width, so there is
        // nothing to download.
        if (string.IsNullOrEmpty(dataItem.PreviewUrl))
        {
            Logger.Debug($"CymeVex: Could not find a preview with the given size {_cymevexSettings.PreferredDownloadWidth} for item with name: {dataItem.Filename}, previewUrl {dataItem.PreviewUrl}");
            return null;
        }

        var assetInformation = new AssetInformation
        {
            Filename = dataItem.Filename,
            Created = dataItem.Created,
            Modified = dataItem.Modified,
            DownloadUrl = dataItem.PreviewUrl,
            Href = dataItem.Url,
            UseDownloadApi = dataItem.IsDownloadAPI
        };

        // This returns null when nothing changed, and SynchronizeItems counts that as unchanged.
        return await _assetSynchronizer.SynchronizeAsset(assetInformation, dataItem, forceUpdate);
    }

    public async Task<SynchronizationBatchReturnValue> SynchronizeItem(MediaData file, bool forceUpdate = false)
    {

        SynchronizationBatchReturnValue returnValue = new SynchronizationBatchReturnValue()
        {
            CheckedItemCount = 0,
            ChangedItemCount = 0,
            FailedItemCount = 0
        };


        // Only media that carries a CymeVex URL is checked. Everything else returns all-zero
        // counts.
        if (!(file is ICymeVexMedia cymevexData))
        {
            return returnValue;
        }

        var cymevexUrl = cymevexData.CymeVexUrl;
        if (string.IsNullOrWhiteSpace(cymevexUrl))
        {
            return returnValue;
        }
        ++returnValue.CheckedItemCount;

        try
        {
            if (await _assetSynchronizer.SynchronizeFile(file, cymevexUrl, forceUpdate))
            {
                ++returnValue.ChangedItemCount;
            }
        }
        catch (FileNotFoundException notFoundException)
        {
            Logger.Debug( "CymeVex job: File has been removed from CymeVex: ", notFoundException);
            returnValue.Message += "<br/>File has been removed from CymeVex: " + notFoundException.Message + " episerver-content:"+file.ContentLink.ID;
            returnValue.FailedItemCount += 1;
        }
        catch (Exception ex)
        {
            Logger.Debug("CymeVex job: error when synchronizing asset: "+file.ContentLink.ID, ex);
            returnValue.FailedItemCount += 1;
        }

        return returnValue;
    }

    /// <summary>
    /// Checks if file should be downloaded instead of opened in the export widget. The file types are read from config, each followed by .info.
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="downloadOriginal">If downloadOriginal is checked value includes filetype</param>
    /// <returns>True if downloadOriginal is set or the file extension is found in .config</returns>
    public bool CheckFileExtension(string fileName, bool downloadOriginal) {

            if (downloadOriginal)
            {
                return true;
            }
            string filestring = ConfigurationManager.AppSettings["CymeVex:FilesNotOpenInExportApi"] ?? DoNotOpenExportWidgetFileTypes;

            // Each configured extension gets ".info" appended and is compared to the end of the
            // name. ".png" becomes ".png.info", so "a/b.png.info" matches.
            string[] fileTypes = filestring.ToLower().Split(',').Select(ext => ext.Trim() + ".info").ToArray();
            foreach (string filetype in fileTypes) {
                if (fileName.ToLower().EndsWith(filetype ?? ""))
                {
                    return true;
                }
            }
            return false;


    }

    public async Task<ContentReference> FetchItemReference(string relativeUrl, string exportUrl, bool downloadOriginal)
    {
        bool useExportLink = !string.IsNullOrEmpty(exportUrl);

        //check that the website popup url includes baseurl.
        if(useExportLink)
        {
            // Relative export URLs are prefixed with the tenant URL, so the identity and download
            // use an absolute address.
            exportUrl = exportUrl.StartsWith(_cymevexSettings.CymeVexTenantUrl) ? exportUrl : _cymevexSettings.CymeVexTenantUrl + exportUrl;
        }

        Logger.Information("FetchItemReference: " + relativeUrl + " | exporturl: " + exportUrl);

        // The identity mapping key is the export URL when one is given, and otherwise the tenant
        // URL plus the relative URL. The same asset reached both ways therefore maps to two
        // identities.
        var customIdentity = new Uri(_cymevexSettings.CymeVexTenantUrl + relativeUrl);
        if (useExportLink) customIdentity = new Uri(exportUrl);

        // No mapping means the asset has never been imported, so it is fetched and created.
        // Otherwise the existing content is resynced.
        var mapping = _identityMappingService.Get(customIdentity);
        if (mapping == null)
        {
            CymeVexItemMetadata itemMetadata;
            if (_cymevexSettings.UseOauth)
            {
                //current flow with api server and export widget
                itemMetadata = await _cymevexHttpClient.GetItem(relativeUrl, null);
            }
            else
            {
                //fallback if no apicredentials exists in webconfig, no export api data available
                itemMetadata = new CymeVexItemMetadata
                {
                    Created = DateTime.Now,
                    Modified = DateTime.Now,
                    IsCustomExport = true,
                    Filename = new FileInfo(relativeUrl.Replace(".info","")).Name,
                    MetadataAsJson = new System.Json.JsonObject(),
                    Url = _cymevexSettings.CymeVexTenantUrl + relativeUrl
                };
            }

            CymeVexImageEventArgs eventArgs = new CymeVexImageEventArgs
            {
                ImageUrl = relativeUrl,
                ItemMetadata = itemMetadata
            };
            // The event handler can cancel the import. The cancel reason is passed on in the
            // OperationCanceledException.
            if (!_cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDownloadingEvent, this, eventArgs))
            {
                Logger.Warning("FetchItemReference: OperationCanceled by ImageDownloadingEvent " + eventArgs.CancelReason);
                throw new OperationCanceledException(eventArgs.CancelReason);
            }

            ContentReference item;
            //If value is not false, is open with download api and custom export and before so we can load the info file from fotoweb.
            if (CheckFileExtension(relativeUrl, downloadOriginal) && !useExportLink)
            {
                // If there is no "renditions" key, this is null, and the ORIGINAL path below is used.
                var renditions = itemMetadata.MetadataAsJson.ContainsKey("renditions") ? itemMetadata.MetadataAsJson["renditions"] as IEnumerable<System.Json.JsonValue> : null;
                // The ORIGINAL rendition path is the fallback when no rendition is named "Original
                // File".
                var previewUrl = relativeUrl + "/__renditions/ORIGINAL";
                // Find the rendition where "display_name" is equal to "Original File"
                var jsonObject = renditions == null ? null : FindJsonObject(renditions);

                // if result exist set previewurl to href
                if (jsonObject != null)
                {
                    previewUrl = jsonObject?["href"];
                }


                itemMetadata.PreviewUrl = await _cymevexHttpClient.GetRendition(ConfigurationManager.AppSettings["CymeVex:RenditionsUrl"] ?? "/fotoweb/services/renditions", previewUrl);
                itemMetadata.IsDownloadAPI = true;
            }
            else if(useExportLink)
            {
                //export link widget as download.
                //sets this when using export url, so synchronizeitem will behave diffrently
                itemMetadata.IsCustomExport = true;
                itemMetadata.PreviewUrl = exportUrl;
            }
            else
            {
                //PreviewUrl is export url.
                itemMetadata = _cymevexHttpClient.GetExport(itemMetadata);
            }
            // This returns null if the type is not allowed or there is no preview URL. The
            // downloaded event is still raised, with a null ContentLink.
            item = await this.SynchronizeItem(itemMetadata);
            



            Logger.Information($"Downloaded: '{item?.ID}'");

            // The downloaded event carries the identity path, not the relative URL the caller
            // passed in.
            eventArgs = new CymeVexImageEventArgs
            {
                ContentLink = item,
                ImageUrl = customIdentity.PathAndQuery
            };
            _cymeVexEvents.RaiseCymeVexEvent(CymeVexEvents.ImageDownloadedEvent, this, eventArgs);


            return item;
        }
        //automatic resync
        try
        {
            if (_cymevexSettings.UseOauth)
            {
                if (_contentLoader.TryGet<MediaData>(mapping.ContentLink, out var localAsset))
                {

                    // Failures of the resync are caught below, so the existing link is still returned.
                    var result = await this.SynchronizeItem(localAsset);
                    if (!string.IsNullOrEmpty(result.Message))
                    {
                        Logger.Warning("FetchItemReference: " + result.Message);
                    }
                }
            }        
        }
        catch (Exception e)
        {
            Logger.Error($"FetchItemReference: Error syncing asset {mapping.ContentLink}", e);
        }
        return mapping.ContentLink;
    }
    /// <summary>
    /// Find jsonvalue where keypairvalue display_name in jsonarray is equal to Original file
    /// </summary>
    /// <param name="jsonArray">Renditions collection</param>
    /// <returns>jsonValue if found</returns>
    public System.Json.JsonValue FindJsonObject(IEnumerable<System.Json.JsonValue> jsonArray) 
    {
        // Each rendition is re-serialized and parsed with System.Text.Json only to read
        // "display_name". The comparison is exact and case-sensitive, and the first match wins.
        return jsonArray.FirstOrDefault(jsonValue =>
        {
            using var doc = System.Text.Json.JsonDocument.Parse(jsonValue.ToString());
            return doc.RootElement.TryGetProperty("display_name", out var property) &&
                   property.GetString() == "Original File";
        });
    }
}
