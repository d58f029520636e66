/*
 * Exposes the plug-in's configuration as a singleton service: almost every property reads its
 * "CymeVex:" app setting anew on each access, so config changes show up without caching, and
 * missing or unparseable values fall back to a default. MetadataConfiguration and the server token
 * fields are the exceptions; they hold stored values, and because of the singleton lifecycle
 * everything that resolves ICymeVexSettings shares them. Properties are virtual so a subclass can
 * override single settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using CymeVex.PlugIns.Episerver.Interfaces;

namespace CymeVex.PlugIns.Episerver;

/// <summary>
/// This class holds all settings that can be configured in web.config
/// </summary>
[ServiceConfiguration(typeof(ICymeVexSettings), Lifecycle = ServiceInstanceScope.Singleton)]
public class CymeVexSettings : ICymeVexSettings
{
    public CymeVexSettings()
    {
        // The default mapping from numeric keys to field names is built once here, and callers can
        // replace it through the setter.
        MetadataConfiguration = new NameValueCollection()
        {
            { "5", "Name" },
            { "25", "Keywords" },
            { "80", "Photographers" },
            { "116", "Copyright" },
            { "120", "Description" }
        };
    }

    /// <summary>
    /// This is a plain comma-separated string, and callers match an extension against its entries.
    /// Order and spacing do not matter.
    /// </summary>
    public virtual string AllowedTypes => ConfigurationManager.AppSettings["CymeVex:AllowedTypes"] ?? ".jpg,.jpeg,.jpe,.gif,.bmp,.png";

    public virtual string ClientId => ConfigurationManager.AppSettings["CymeVex:ClientId"];

    public virtual string ClientSecret => ConfigurationManager.AppSettings["CymeVex:ClientSecret"];

    public virtual string ServerClientId => ConfigurationManager.AppSettings["CymeVex:ServerApi:ClientId"];

    public virtual string ServerClientSecret => ConfigurationManager.AppSettings["CymeVex:ServerApi:ClientSecret"];

    /// <summary>
    /// Not read from config: whatever a caller stores here, and in the expiry time below, stays
    /// until it is overwritten.
    /// </summary>
    public string ServerAccessToken { get; set; }

    public DateTime ServerAccessTokenExpireTime { get; set; }

    public virtual string CymeVexTenantUrl => ConfigurationManager.AppSettings["CymeVex:TenantUrl"];

    public virtual IEnumerable<string> ArchiveUrlsToSynchronize
    {
        get
        {
            string pagingUrlsCsv= ConfigurationManager.AppSettings["CymeVex:ArchiveUrlsToSynchronize"];
            if (!string.IsNullOrWhiteSpace(pagingUrlsCsv))
            {
                // Entries are not trimmed, and empty ones are kept, so "a, b," yields "a", " b"
                // and "".
                return pagingUrlsCsv.Split(',');
            }
            else
            {
                return Enumerable.Empty<string>();
            }
       }
    }

    public virtual NameValueCollection MetadataConfiguration { get; set; }

    public virtual int PreferredDownloadWidth
    {
        get
        {
            // A missing or non-numeric value gives 0.
            if (!int.TryParse(ConfigurationManager.AppSettings["CymeVex:PreferredDownloadWidth"], out int intSetting))
            {
                intSetting = 0;
            }

            return intSetting;
        }
    }

    public virtual string PresetUrl => ConfigurationManager.AppSettings["CymeVex:PresetUrl"];

    public virtual string RedirectUri => ConfigurationManager.AppSettings["CymeVex:RedirectUri"];

    /// <summary>
    /// Only null is checked, so a key set to an empty string still counts as configured; both keys
    /// are needed.
    /// </summary>
    public virtual bool UseOauth => this.ServerClientId != null && this.ServerClientSecret != null;

    public virtual ContentReference RootFolderId
    {
        get
        {
            // The parse only validates; the reference is built from the raw string read again
            // below. For example, "12" passes, while "abc" or a missing key throws.
            if (!int.TryParse(ConfigurationManager.AppSettings["CymeVex:RootFolderId"], out _))
            {
                throw new Exception("CymeVex configuration not complete, CymeVex:RootFolderId in appsettings web.config not set to a valid folder id");
            }
            return new ContentReference(ConfigurationManager.AppSettings["CymeVex:RootFolderId"]);
        }
    }

    public virtual bool DisableEpiserverDefaultMediaSelector
    {
        get
        {
            // Parsing is case-insensitive ("True" works), and anything else, including a missing
            // key, gives false.
            if (!bool.TryParse(ConfigurationManager.AppSettings["CymeVex:DisableEpiserverDefaultMediaSelector"], out var disableMediaSelector))
            {
                disableMediaSelector = false;
            }
            return disableMediaSelector;
        }
    }

    public virtual bool EnableOnAllImages
    {
        get
        {
            // Unlike the selector switch above, this one and the export widget switch below
            // default to true when missing or invalid.
            if (!bool.TryParse(ConfigurationManager.AppSettings["CymeVex:EnableOnAllImages"], out var onAllImages))
            {
                onAllImages = true;
            }
            return onAllImages;
        }
    }

    public virtual bool ExportWidgetEnableOnAllImages
    {
        get
        {
            if (!bool.TryParse(ConfigurationManager.AppSettings["CymeVex:ExportWidgetEnableOnAllImages"], out var exportwidgetenableonallimages))
            {
                exportwidgetenableonallimages = true;
            }

            return exportwidgetenableonallimages;
        }
    }
}
