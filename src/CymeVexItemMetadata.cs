/*
 * Turns the tenant's JSON for one asset into the fields the plug-in uses: file name, dates,
 * absolute URL, a preview URL chosen by width, and the pixel width. The first pass assumes every
 * key is present. When a key is missing, it logs the JSON and retries with defaults for the absent
 * keys, rethrowing only if that also fails. Both passes share GetPreviewUrl, and
 * CymeVexHttpClient.GetExport may later replace PreviewUrl.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Json;
using EPiServer.Logging;

namespace CymeVex.PlugIns.Episerver
{
    public class CymeVexItemMetadata
    {
        /// <summary>
        /// Keeps the whole parsed object, not just the mapped fields.
        /// </summary>
        public JsonObject MetadataAsJson { get; set; }

        public string Filename { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }
        
        public string Url { get; set; }
        
        public string PreviewUrl { get; set;  }

        /// <summary>
        /// Pixel width kept as text. GetExport parses it with int.Parse, and the fallback pass
        /// fills it with PreferredDownloadWidth when the attributes are missing.
        /// </summary>
        public string Width { get; set; }
        
        /// <summary>
        /// ParseFromJson never sets IsCustomExport or IsDownloadAPI, so both stay false unless a
        /// caller sets them.
        /// </summary>
        public bool IsCustomExport{ get; set; }
        
        public bool IsDownloadAPI{ get; set; }

        /// <summary>
        /// cymevexdomain is prepended to the relative href to form Url. Only KeyNotFoundException
        /// gets the fallback pass; a malformed date throws FormatException straight to the caller.
        /// </summary>
        public static CymeVexItemMetadata ParseFromJson(JsonObject metadataAsJson, int PreferredDownloadWidth, string cymevexdomain)
        {
            try
            {
                return new CymeVexItemMetadata
                {
                    MetadataAsJson = metadataAsJson,
                    Filename = metadataAsJson["filename"],
                    Created = DateTime.Parse(metadataAsJson["created"]),
                    Modified = DateTime.Parse(metadataAsJson["modified"]),
                    Url = cymevexdomain + (string)metadataAsJson["href"],
                    PreviewUrl = GetPreviewUrl(metadataAsJson, PreferredDownloadWidth),
                    Width = metadataAsJson["attributes"]["imageattributes"]["pixelwidth"].ToString()
                };
            }
            catch (KeyNotFoundException ex)
            {
                var log = LogManager.GetLogger();
                log.Log(Level.Critical, "CymeVex - JSon missing keys ? - "+metadataAsJson.ToString(), ex);

                try
                {
                    // Missing filename or href become descriptive placeholder text, and missing
                    // dates become the current local time. Example: JSON with href but no created
                    // key yields Created set to now and a normal Url.
                    var result = new CymeVexItemMetadata
                    {
                        MetadataAsJson = metadataAsJson,
                        Filename = metadataAsJson.ContainsKey("filename") ? ((string)metadataAsJson["filename"] ?? "") : "Filename missing in Cymevex export",
                        Created = metadataAsJson.ContainsKey("created") ? DateTime.Parse(metadataAsJson["created"]) : DateTime.Now,
                        Modified = metadataAsJson.ContainsKey("modified") ? DateTime.Parse(metadataAsJson["modified"]) : DateTime.Now,
                        Url = metadataAsJson.ContainsKey("href") ? cymevexdomain + (string)metadataAsJson["href"] : "Url missing in Cymevex export",
                        PreviewUrl =  GetPreviewUrl(metadataAsJson, PreferredDownloadWidth)
                    };

                    // Walks attributes, imageattributes and pixelwidth one level at a time. At the
                    // first missing level it falls back to the preferred width as text, so 1200
                    // becomes "1200".
                    if (metadataAsJson.ContainsKey("attributes"))
                    {
                        if (metadataAsJson["attributes"].ContainsKey("imageattributes"))
                        {
                            if (metadataAsJson["attributes"]["imageattributes"].ContainsKey("pixelwidth"))
                            {
                                result.Width = metadataAsJson["attributes"]["imageattributes"]["pixelwidth"].ToString();
                            }
                            else
                            {
                                log.Log(Level.Error, "CymeVex - attributes/imageattributes/pixelwidth key");
                                result.Width = PreferredDownloadWidth.ToString() ?? "";
                            }
                        }
                        else
                        {
                            log.Log(Level.Error, "CymeVex - attributes/imageattributes key ");
                            result.Width = PreferredDownloadWidth.ToString() ?? "";
                        }

                    }
                    else
                    {
                        log.Log(Level.Error, "CymeVex - attributes key missing");
                        result.Width = PreferredDownloadWidth.ToString() ?? "";
                    }
                    return result;
                }
                catch (KeyNotFoundException inner)
                {
                    log.Log(Level.Critical, "CymeVex - tried without - attributes/imageattributes/pixelwidth, still error: ", inner);
                }
                // A bare throw here rethrows the first KeyNotFoundException, not the inner one,
                // after both have been logged.
                throw;
            }
        }

        /// <summary>
        /// Picks a preview by size, in array order: the first entry equal to
        /// PreferredDownloadWidth, otherwise the first entry larger than it. Example: preferred
        /// 1200 with sizes 200, 800, 1600 and 2400 picks the 1600 entry; with no size at or above
        /// 1200 the result is null.
        /// </summary>
        private static string GetPreviewUrl(JsonObject metadataAsJson, int PreferredDownloadWidth)
        {
            var  previews = metadataAsJson.ContainsKey("previews") ? metadataAsJson["previews"] as JsonArray : null;
            if (previews == null)
            {
                LogManager.GetLogger().Log(Level.Critical, "Cymevex: previews are missing in json");
                // The message itself is returned in place of a URL, so a missing previews array
                // shows up as this text in PreviewUrl.
                return "Cymevex: previews are missing in json";
            }

            var item = previews?.FirstOrDefault(i => (int)i["size"] == PreferredDownloadWidth) ?? 
                       previews?.FirstOrDefault(i => (int)i["size"] > PreferredDownloadWidth);

            return item?["href"];
        }
    }
}
