/*
 * Adds values to the rich-text editor's client settings: a cookie name tied to the signed-in user
 * and an export flag taken from the global settings, which a configuration attribute on the
 * property can override and extend with extra query text.
 */
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using CymeVex.PlugIns.Episerver.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CymeVex.PlugIns.Episerver.Property
{
    /// <summary>
    /// Custom editor descriptor
    /// </summary>
    public class XhtmlStringEditorDescriptor : EditorDescriptor
    {
        /// <summary>
        /// Modify Metadata
        /// </summary>
        public override void ModifyMetadata(ExtendedMetadata metadata,
            IEnumerable<Attribute> attributes)
        {
            // The cast gives null if the entry is missing or is not a Dictionary<string, object>,
            // and then nothing is added.
            var settings = metadata.EditorConfiguration["settings"] as Dictionary<string, object>;
            if (settings != null)
            {
                var configuration = ServiceLocator.Current.GetInstance<ICymeVexSettings>();
                // The encoded identity name, with '=' removed, links the cookie name to the
                // current user.
                settings["cymevexcookiename"] =
                    $"cymevex-{StringExtensions.ToBase64(PrincipalInfo.CurrentPrincipal.Identity.Name).Replace("=", "")}";
                // The global value is written first so that the attribute checks below can replace
                // it.
                settings["cymevexenableexport"] = configuration.ExportWidgetEnableOnAllImages;

                var cymevexConfiguration = attributes.FirstOrDefault(x => x is CymevexConfigurationAttribute) as CymevexConfigurationAttribute;
                if (cymevexConfiguration != null)
                {
                    // The default WidgetStatus means the attribute leaves the global value in
                    // place; any other value except Enabled turns export off.
                    if (cymevexConfiguration.ExportWidgetEnabled != default(WidgetStatus))
                    {
                        settings["cymevexenableexport"] = cymevexConfiguration.ExportWidgetEnabled == WidgetStatus.Enabled;
                    }

                    // A null or empty string leaves the query string key unset.
                    if (!string.IsNullOrEmpty(cymevexConfiguration.QueryParameters))
                    {
                        settings["cymevexextraquerystring"] = cymevexConfiguration.QueryParameters;
                    }
                }
            }
        }
    }
}
