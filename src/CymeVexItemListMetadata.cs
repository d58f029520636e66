using System.Collections.Generic;
using System.Json;
using System.Linq;
using CymeVex.PlugIns.Episerver.Interfaces;

namespace CymeVex.PlugIns.Episerver;

public class CymeVexItemListMetadata
{
    public JsonObject MetadataAsJson { get; private set; }
    
    /// <summary>
    /// Creates a instance of the class
    /// </summary>
    /// <param name="metadataAsJson"></param>
    /// <returns></returns>
    public static CymeVexItemListMetadata ParseFromJson(JsonObject metadataAsJson)
    {
        return new CymeVexItemListMetadata { MetadataAsJson = metadataAsJson };
    }

    /// <summary>
    /// Convert data from json to a list of CymevexItemMetadata
    /// </summary>
    /// <returns>A list over items that has been synchronized / updated</returns>
    public IEnumerable<CymeVexItemMetadata> GetItems(ICymeVexSettings settings)
    {
        // Each entry of the "data" array becomes one item; a missing "data" key or a non-array
        // value throws rather than returning an empty list. The sequence is lazy, so items are
        // parsed again on every enumeration.
        return (MetadataAsJson["data"] as JsonArray).Select(i => CymeVexItemMetadata.ParseFromJson(i as JsonObject, settings.PreferredDownloadWidth, settings.CymeVexTenantUrl));
    }

    /// <summary>
    /// Gets the internal uri for calling next page of images
    /// </summary>
    /// <returns>Url for next page</returns>
    public string GetNextPageUrl()
    {
        // Returns null when there is no "paging" object or no "next" link, which marks the last
        // page.
        return MetadataAsJson.TryGetValue("paging", out var paging) && paging is JsonObject pagingObject && pagingObject.TryGetValue("next", out var next) ? next : null;
    }
}
