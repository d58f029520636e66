/*
 * Imports remote assets as CMS media items and refreshes them later. SynchronizeAsset looks up an
 * existing item through an identity mapping keyed by the asset URL, or creates one of the media
 * type matched to the file extension. It then downloads the binary, copies metadata, records the
 * source modified date and a pipe-separated source record, saves, and maps new items.
 * SynchronizeFile reads that source record back from an existing item to fetch and save it again.
 * Both skip items whose stored date is not older than the source date unless forced, and both blob
 * helpers return true on failure.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using CymeVex.PlugIns.Episerver.Interfaces;

namespace CymeVex.PlugIns.Episerver
{
    [ServiceConfiguration(typeof(IAssetSynchronizer))]
    public class AssetSynchronizer : IAssetSynchronizer
    {
        private readonly IContentRepository _contentRepository;
        private readonly IBlobFactory _blobFactory;
        private readonly IdentityMappingService _identityMappingService;
        private readonly ICymeVexSettingsManager _cymevexSettingsManager;
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly IMetadataSynchronizer _metadataSynchronizer;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IFolderResolver _folderResolver;
        private readonly IUrlSegmentCreator _urlSegmentCreator;
        private readonly ICymeVexHttpClient _cymevexHttpClient;
        private readonly ContentMediaResolver _contentMediaResolver;
        private readonly ISiteConfigurationRepository _siteConfigurationRepository;
        private static readonly ILogger Logger = LogManager.GetLogger();

        public AssetSynchronizer(
            IContentRepository contentRepository,
            IBlobFactory blobFactory,
            IdentityMappingService identityMappingService,
            ICymeVexSettings cymevexSettings,
            ICymeVexSettingsManager cymevexSettingsManager,
            IMetadataSynchronizer metadataSynchronizer,
            IContentTypeRepository contentTypeRepository,
            IFolderResolver folderResolver,
            IUrlSegmentCreator urlSegmentCreator,
            ICymeVexHttpClient cymevexHttpClient, ContentMediaResolver contentMediaResolver,
            ISiteConfigurationRepository siteConfigurationRepository)
        {
            _contentRepository = contentRepository;
            _blobFactory = blobFactory;
            _identityMappingService = identityMappingService;
            _cymevexSettingsManager = cymevexSettingsManager;
            // The settings instance returned here at construction is the one every later method
            // reads, including GetSiteId and the tenant URL used for relative download links.
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
            _metadataSynchronizer = metadataSynchronizer;
            _contentTypeRepository = contentTypeRepository;
            _folderResolver = folderResolver;
            _urlSegmentCreator = urlSegmentCreator;
            _cymevexHttpClient = cymevexHttpClient;
            _contentMediaResolver = contentMediaResolver;
            _siteConfigurationRepository = siteConfigurationRepository;
        }

        /// <summary>
        /// Custom exports are keyed by PreviewUrl and all others by Url. The key must be an
        /// absolute URI, because SynchronizeAsset passes it straight to new Uri, which throws on a
        /// relative or null string.
        /// </summary>
        private string GetIdentityKey(CymeVexItemMetadata dataItem)
        {
            if (dataItem.IsCustomExport)
            {
                return dataItem.PreviewUrl;
            }
            return dataItem.Url;
        }

        /// <summary>
        /// Returns null when the asset is unchanged and not forced, or when the download fails;
        /// otherwise it returns the reference from Save. In either null case nothing is saved and
        /// no mapping is created.
        /// </summary>
        public async Task<ContentReference> SynchronizeAsset(AssetInformation assetInformation, CymeVexItemMetadata dataItem, bool forceUpdate)
        {
            var identityKey = GetIdentityKey(dataItem);
            var customIdentity = new Uri(identityKey);
            var existingMapping = _identityMappingService.Get(customIdentity);

            // The folder is resolved before the branch because both paths need it: existing items
            // are moved into it, and new items are created under it.
            ContentReference folderContentReference = null;
            try
            {
                 folderContentReference = _folderResolver.GetAssetFolder(assetInformation, dataItem);
            }
            catch(Exception ex)
            {
                // The original exception is kept as the inner exception, so its stack trace
                // survives the rewrap.
                throw new Exception("Something when wrong in IFolderResolver.GetAssetFolder, check inner exception: " + ex.Message, ex);
            }
            
            MediaData imageContent;
            if (existingMapping != null)
            {
                imageContent = _contentRepository.Get<MediaData>(existingMapping.ContentLink);
                
                // The date check uses the stored CymeVexModifiedDate; see ModifiedSinceLastImport
                // for how equal dates are treated.
                if (!forceUpdate && !ModifiedSinceLastImport(assetInformation.Filename, assetInformation.Modified, imageContent))
                {
                    Logger.Debug($"CymeVex integration: Skipped synchronizing asset that has not been changed in CymeVex with filename: {assetInformation.Filename}");
                    return null;
                }

                // Move item if it has been moved in CymeVex.
                if (folderContentReference != imageContent.ParentLink)
                {
                    // NoAccess is passed as the required access level, so the move is not blocked
                    // by the current user's rights.
                    _contentRepository.Move(imageContent.ContentLink, folderContentReference, EPiServer.Security.AccessLevel.NoAccess, EPiServer.Security.AccessLevel.NoAccess);
                }

                // Content loaded from the repository is read-only, so a writable clone is needed
                // before Name, RouteSegment and the binary are set below.
                imageContent = imageContent.CreateWritableClone() as MediaData;
            }
            else
            {
                // The extension comes from the last path segment of DownloadUrl. For example,
                // ".../photo.png" gives ".png", which selects the media model type and the content
                // type.
                var fileInfo = new FileInfo(Path.GetFileName(assetInformation.DownloadUrl));
                var modelType = _contentMediaResolver.GetFirstMatching(fileInfo.Extension);
                var contentType = _contentTypeRepository.Load(modelType);
                // The display name is given the downloaded file's extension. For example, "Logo"
                // with ".png" becomes "Logo.png", so it agrees with the blob extension taken from
                // Name later.
                assetInformation.Filename = ChangeExtension(assetInformation.Filename, fileInfo.Extension);
                // GetDefault builds a new, unsaved instance of the resolved content type under the
                // target folder.
                imageContent = _contentRepository.GetDefault<MediaData>(folderContentReference, contentType.ID);

                // Without ICymeVexMedia, the modified date and source URL below could not be
                // stored, so later change detection would fail. A misconfigured mapping is
                // therefore a hard error.
                if (!(imageContent is ICymeVexMedia))
                {
                    var message =
                    $"CymeVex configuration error: Asset of file type '{fileInfo.Extension}' is mapped to {contentType.ModelType.FullName} which do not implement interface {typeof(ICymeVexMedia).FullName}";
                    Logger.Error(message);
                    throw new EPiServer.Shell.Configuration.MissingConfigurationException(message);
                }
      
            }

            imageContent.Name = assetInformation.Filename;
            // The route segment is rebuilt from the new name for both new and existing items, so
            // it has to follow the Name assignment.
            imageContent.RouteSegment = _urlSegmentCreator.Create(imageContent);
                       
            // The download-API path streams through the CymeVex HTTP client. The other path
            // fetches with a plain HttpClient and may re-encode the image. Both return true on
            // failure.
            if (assetInformation.UseDownloadApi)
            {
                Logger.Information("UseDownloadApi " + assetInformation.DownloadUrl);
                if (await SynchronizeBlobDownloadAPI(assetInformation.DownloadUrl, imageContent))
                {
                    Logger.Debug($"CymeVex integration: Failed to synchronize assets stream with Download API for filename: {assetInformation.Filename}");
                    return null;
                }
            }
            else
            {
                if (await SynchronizeBlob(assetInformation.DownloadUrl, imageContent))
                {
                    Logger.Debug($"CymeVex integration: Failed to synchronize assets blob for filename: {assetInformation.Filename}");
                    return null;
                }
            }

            

            // Metadata is copied onto the writable clone before the save, so it is persisted in
            // the same save.
            _metadataSynchronizer.SynchronizeMetadata(imageContent, dataItem);

            var customImageContent = imageContent as ICymeVexMedia;
            if (customImageContent != null)
            {
                customImageContent.CymeVexModifiedDate = assetInformation.Modified; 
                // The record has the form Href|DownloadUrl|mode|siteId, and DownloadAPI takes
                // precedence over ExportWidget when both flags are set. SynchronizeFile splits
                // this string on '|' and reads the parts back by position, so the order must not
                // change.
                customImageContent.CymeVexUrl = assetInformation.Href + "|" + assetInformation.DownloadUrl + "|" + (dataItem.IsDownloadAPI ? "DownloadAPI" : dataItem.IsCustomExport ? "ExportWidget" : "ExportApi") + "|" + _cymevexSettings.GetSiteId();
            }

            // GetSaveAction decides whether this save also publishes the item.
            var contentSavedResult = _contentRepository.Save(imageContent, GetSaveAction(), EPiServer.Security.AccessLevel.NoAccess);
            if (existingMapping == null)
            {
                // Only newly created items are mapped, and only after a successful save. Existing
                // items already have their mapping from an earlier import.
                _identityMappingService.MapContent(customIdentity, imageContent);
            }
            return contentSavedResult;
        }

        /// <summary>
        /// Function ChangeExtension
        /// Changes the extension of the filename
        /// </summary>
        /// <param name="filename">the filename</param>
        /// <param name="extension">the new extension</param>
        /// <returns>the filename with new extension</returns>
        private string ChangeExtension(string filename, string extension)
        {
            // The match is case-sensitive. For example, "a.JPG" with ".jpg" becomes "a.jpg". Only
            // the trailing extension is swapped, and a name without one gets it added.
            if (filename.EndsWith(extension))
            {
                return filename;
            }

            return Path.ChangeExtension(filename, extension);
        }

        /// <summary>
        /// Returns true on failure (no stream) and false on success. The blob extension is taken
        /// from imageContent.Name, so Name must be set before this is called, as both callers do.
        /// </summary>
        private async Task<bool> SynchronizeBlobDownloadAPI(string url, MediaData imageContent)
        {
            var absoluteUrl = GetAbsoluteUrl(url);
            Logger.Information("Downloading " + url);

            using (var stream = await _cymevexHttpClient.GetDownloadStream(absoluteUrl))
            {
                if (stream == null)
                {
                    return true;
                }

                var blob = _blobFactory.CreateBlob(imageContent.BinaryDataContainer, Path.GetExtension(imageContent.Name));
                blob.Write(stream);
                imageContent.BinaryData = blob;
            }

            return false;
        }

        /// <summary>
        /// Same contract as SynchronizeBlobDownloadAPI, but the bytes come from
        /// GetImageStreamAsync. That method has already swallowed any download or decode error into
        /// a null stream.
        /// </summary>
        private async Task<bool> SynchronizeBlob(string url, MediaData imageContent)
        {
            var absoluteUrl = GetAbsoluteUrl(url);

            using (var stream = await GetImageStreamAsync(absoluteUrl))
            {
                if (stream == null)
                {
                    return true;
                }

                var blob = _blobFactory.CreateBlob(imageContent.BinaryDataContainer, Path.GetExtension(imageContent.Name));
                blob.Write(stream);
                imageContent.BinaryData = blob;
            }

            return false;
        }

        /// <summary>
        /// Returns an in-memory copy rewound to position 0, or null when the request or the status
        /// check fails. A non-success HTTP status throws at EnsureSuccessStatusCode and is caught
        /// by the outer catch.
        /// </summary>
        private async Task<Stream> GetImageStreamAsync(string url)
        {
            var stream = new MemoryStream();
            try
            {
                using var httpClient = new HttpClient();

                using var response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                var image = await response.Content.ReadAsStreamAsync();


                // The check is on the lowercased URL text. For example, ".../anim.GIF" matches and
                // is copied byte for byte without decoding.
                if (url.ToLower().EndsWith("gif"))
                {
                    image.CopyTo(stream);
                }
                else
                {
                    try
                    {
                        using Image imageFromStream = Image.FromStream(image);
                        // The image is re-saved with the codec whose format ID matches the decoded
                        // image's raw format, using the quality parameter from
                        // GetEncoderParameters.
                        var imageCodecInfo = GetEncoder(imageFromStream.RawFormat);
                        using var parameters = GetEncoderParameters();
                        imageFromStream.Save(stream, imageCodecInfo, parameters);
                    }
                    catch
                    {
                        // Both streams start over, so no partial output or partly read input is kept.
                        stream.SetLength(0);
                        image.Seek(0, SeekOrigin.Begin);
                        image.CopyTo(stream);
                    }
                }
                                
                // The stream is rewound so that blob.Write reads from the beginning rather than
                // from the end of what was just written.
                stream.Seek(0, SeekOrigin.Begin);
            }
            catch
            {
                stream = null;
            }
            return stream;
        }

        private static EncoderParameters GetEncoderParameters()
        {
            // A single parameter sets Encoder.Quality to 100, the top of its 0 to 100 range.
            var encoderParameters = new EncoderParameters(1);
            encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 100L);
            return encoderParameters;
        }

        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Returns null when no codec's FormatID equals the format's Guid.
            return ImageCodecInfo.GetImageDecoders().FirstOrDefault(codec => codec.FormatID == format.Guid);
        }

        /// <summary>
        /// Synchronizes an existing media file from the URL stored on it.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="itemUrl"></param>
        /// <param name="forceUpdate"> Synchronize even if the item has not been modified</param>
        /// <returns></returns>
        public async Task<bool> SynchronizeFile(MediaData file, string itemUrl, bool forceUpdate)
        {
            // The expected input is the record written by SynchronizeAsset: index 0 is Href, index
            // 1 the download URL, index 2 the mode, and index 3 the site Guid.
            var splitUrl = itemUrl.Split('|');
            var cymeVexConfig = _cymevexSettings;

            if (splitUrl.Length < 2)
            {
                Logger.Debug($"CymeVex integration: CymeVex Url was not in correct format : {file.Name}");
                return false;
            }

            // When the fourth part parses as a Guid and a configuration exists for that site, that
            // site's settings are used for the item lookup; otherwise the default settings are
            // used.
            if (splitUrl.Length > 3 && !string.IsNullOrEmpty(splitUrl[3]) && Guid.TryParse(splitUrl[3], out var id))
            {
                var config = _cymevexSettingsManager.GetConfigBySite(id);
                if (config?.Settings != null)
                {
                    cymeVexConfig = config?.Settings;
                }
            }

            var itemMetadata = await _cymevexHttpClient.GetItem(splitUrl[0], file.ContentLink, cymeVexConfig);


            // The stored download URL replaces PreviewUrl, and it is the URL both download paths
            // below use. With only two parts, the mode flags stay as GetItem returned them.
            itemMetadata.PreviewUrl = splitUrl[1];
            if (splitUrl.Length > 2)
            {
                itemMetadata.IsCustomExport = splitUrl[2] == "ExportWidget";
                itemMetadata.IsDownloadAPI = splitUrl[2] == "DownloadAPI";
            }

            // The comparison uses the freshly fetched Modified date against the date stored on the
            // existing file.
            if (!forceUpdate && !ModifiedSinceLastImport(itemMetadata.Filename, itemMetadata.Modified, file))
            {
                Logger.Debug($"CymeVex integration: Skipped synchronizing asset that has not been changed in CymeVex with filename: {file.Name}");
                return false;
            }

            var imageContent = file.CreateWritableClone() as MediaData;


            imageContent.Name = itemMetadata.Filename;


            if (itemMetadata.IsDownloadAPI)
            {
                if (await SynchronizeBlobDownloadAPI(itemMetadata.PreviewUrl, imageContent))
                {
                    Logger.Debug($"CymeVex integration: Failed to synchronize assets thru downloadAPI blob for filename: {file.Name}");
                    return false;
                }
            }
            else
            {
                if (await SynchronizeBlob(itemMetadata.PreviewUrl, imageContent))
                {
                    Logger.Debug($"CymeVex integration: Failed to synchronize assets blob for filename: {file.Name}");
                    return false;
                }
            }

            _metadataSynchronizer.SynchronizeMetadata(imageContent, itemMetadata);
            var customImageContent = imageContent as ICymeVexMedia;

            // Unlike SynchronizeAsset, this path assumes the clone implements ICymeVexMedia and
            // does not refresh CymeVexUrl.
            customImageContent.CymeVexModifiedDate = itemMetadata.Modified;

            
            _contentRepository.Save(customImageContent as MediaData, GetSaveAction(), EPiServer.Security.AccessLevel.NoAccess);
            // Returns true only after a save; every skip or failure above returns false without
            // saving.
            return true;
        }

        private EPiServer.DataAccess.SaveAction GetSaveAction()
        {
            // Saves are published directly only when the site configuration auto-publishes
            // uploaded media.
            if(_siteConfigurationRepository.GetAutoPublishMediaOnUpload())
            {
                return EPiServer.DataAccess.SaveAction.Publish;
            }

            return EPiServer.DataAccess.SaveAction.Save;
        }

        /// <summary>
        /// An item is unchanged when its stored date is greater than or equal to the source date.
        /// Types without ICymeVexMedia always count as modified.
        /// </summary>
        private bool ModifiedSinceLastImport(string imageName, DateTime modifiedDate, MediaData imageContent)
        {
            if (imageContent is ICymeVexMedia customContent)
            {
                // For example, with a stored value of 10:00 and a source value of 10:00, the item
                // counts as unchanged. A source value of 10:01 counts as modified.
                if (customContent.CymeVexModifiedDate >= modifiedDate)
                {
                    Logger.Debug($"CymeVex integration: Skipped synchronizing asset with name: {imageName} since it has not been modified.");
                    return false;
                }
            }
            else
            {
                Logger.Warning("CymeVex integration: Could not find CymeVexModifiedDate on image content type. Will always sync items regardless of if they are modified or not.");
            }

            return true;
        }

        private string GetAbsoluteUrl(string relativeUrl)
        {
            // The check is case-sensitive and also accepts "https". Any other value has the tenant
            // URL prepended with no separator added, so the stored relative path must supply its
            // own leading slash.
            if (!relativeUrl.StartsWith("http"))
            {
                return _cymevexSettings.CymeVexTenantUrl + relativeUrl;
            }
            return relativeUrl;
        }
    }
}
