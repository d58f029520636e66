/*
 * Picks the media folder for an imported asset by the current local date: a year folder under
 * RootFolderId and a month folder inside it, each created on first use. The asset arguments do not
 * affect the result, so every asset imported in the same month lands in the same folder.
 */
using System;
using System.Linq;
using CymeVex.PlugIns.Episerver.Interfaces;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace CymeVex.PlugIns.Episerver
{
    [ServiceConfiguration(ServiceType = typeof(IFolderResolver))]
    public class DateTimeFolderResolver : IFolderResolver
    {
        private readonly ICymeVexSettings _cymevexSettings;
        private readonly IContentRepository _contentRepository;

        public DateTimeFolderResolver(ICymeVexSettings cymevexSettings, IContentRepository contentRepository)
        {
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
            _contentRepository = contentRepository;
        }

        public ContentReference GetAssetFolder(AssetInformation assetInformation, CymeVexItemMetadata dataItem)
        {
            var folders = _contentRepository.GetChildren<ContentFolder>(_cymevexSettings.RootFolderId);

            var now = DateTime.Now;
            var year = now.Year.ToString();
            // The month is not zero-padded, so March gives the name 3; names match existing
            // folders case-insensitively.
            var month = now.Month.ToString();

            var yearFolder = folders.FirstOrDefault(f => string.Equals(f.Name, year, StringComparison.OrdinalIgnoreCase))
                             ?? CreateFolder(year, _cymevexSettings.RootFolderId);

            var monthFolder = _contentRepository.GetChildren<ContentFolder>(yearFolder.ContentLink)
                                  .FirstOrDefault(f => string.Equals(f.Name, month, StringComparison.OrdinalIgnoreCase))
                              ?? CreateFolder(month, yearFolder.ContentLink);

            return monthFolder.ContentLink;
        }

        /// <summary>
        /// Saves a new folder under parentFolder and reloads it, so the caller gets the stored
        /// instance with its ContentLink.
        /// </summary>
        private ContentFolder CreateFolder(string folderName, ContentReference parentFolder)
        {
            var contentFolder = _contentRepository.GetDefault<ContentFolder>(parentFolder);
            contentFolder.Name = folderName;
            var reference = _contentRepository.Save(contentFolder);
            return _contentRepository.Get<ContentFolder>(reference);
        }
    }
}
