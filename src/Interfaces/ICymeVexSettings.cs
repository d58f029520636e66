/*
 * Configuration for the plug-in: root folder, comma-separated allowed extensions (matched against
 * lower-case values with a leading dot), OAuth and server API credentials, tenant and preset URLs,
 * metadata mapping, and editor switches. ServerAccessToken and its expiry time are the only
 * settable members.
 */
using System.Collections.Specialized;

namespace CymeVex.PlugIns.Episerver.Interfaces;

public interface ICymeVexSettings
{
    ContentReference RootFolderId { get; }
    string AllowedTypes { get; }
    IEnumerable<string> ArchiveUrlsToSynchronize { get; }
    string ClientId { get; }
    string ClientSecret { get; }
    string ServerClientId { get; }
    string ServerClientSecret { get; }
    string ServerAccessToken { get; set; }
    DateTime ServerAccessTokenExpireTime { get; set; }
    bool UseOauth { get; }
    string CymeVexTenantUrl { get; }
    NameValueCollection MetadataConfiguration { get; }
    int PreferredDownloadWidth { get; }
    string PresetUrl { get; }
    string RedirectUri { get; }
    bool DisableEpiserverDefaultMediaSelector { get; }
    bool EnableOnAllImages { get; }
    bool ExportWidgetEnableOnAllImages { get; }
}
