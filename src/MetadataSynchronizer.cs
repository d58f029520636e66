/*
 * Copies asset metadata from the item's JSON onto properties of a media item. The settings'
 * MetadataConfiguration maps each source field key to a property name. For each key, the field's
 * "value" is read from the "metadata" section: scalar values are written as strings and arrays as
 * lists of strings. Missing fields, missing properties and other JSON kinds are skipped, with a
 * warning for missing sections and properties.
 */
using System;
using System.Collections.Specialized;
using System.Json;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using CymeVex.PlugIns.Episerver.Interfaces;

namespace CymeVex.PlugIns.Episerver
{
    [ServiceConfiguration(typeof(IMetadataSynchronizer))]
    public class MetadataSynchronizer : IMetadataSynchronizer
    {
        private readonly ICymeVexSettings _cymevexSettings;
        private static readonly ILogger Logger = LogManager.GetLogger();

        public MetadataSynchronizer(ICymeVexSettings cymevexSettings)
        {
            _cymevexSettings = cymevexSettings.GetCurrentInstance();
        }

        public void SynchronizeMetadata(MediaData image, CymeVexItemMetadata dataItem)
        {
            // An empty JSON object means there is nothing to copy, and the method returns before
            // the "metadata" lookup.
            if (!dataItem.MetadataAsJson.Any())
            {
                return;
            }

            var jsonValue = dataItem.MetadataAsJson["metadata"];
            if (jsonValue == null)
            {
                return;
            }

            var metadataConfig = _cymevexSettings.MetadataConfiguration;

            // Enumerating the NameValueCollection yields its keys (source field names). The
            // indexer then returns the target property name for each.
            foreach (string key in metadataConfig)
            {
                if (!jsonValue.ContainsKey(key))
                {
                    Logger.Warning($"CymeVex integration: Cannot find metadata section for item data with name {metadataConfig[key]}");
                    continue;
                }

                var fieldValue = jsonValue[key]?["value"];
                if (fieldValue == null)
                {
                    continue;
                }

                // Only primitives and arrays are handled. A JSON object value matches neither case
                // and is left alone, and both continue and break move on to the next key.
                switch (fieldValue)
                {
                    case JsonPrimitive _:
                        SyncPrimitiveValue(image, jsonValue, key, metadataConfig);
                        continue;
                    case JsonArray jsonArray:
                        SyncArrayValue(image, jsonArray, key, metadataConfig);
                        break;
                }
            }
        }

        private static void SyncArrayValue(MediaData image, JsonArray jsonArray, string key,
            NameValueCollection metadataConfig)
        {
            // ToString on a JSON string element yields its quoted JSON text, so the quotes are
            // trimmed. For example, ["red","blue"] becomes a list holding red and blue.
            var dataElements = jsonArray.Select(x => x.ToString().Trim('"')).ToList();
            var property = image.Property[metadataConfig[key]];
            if (property == null)
            {
                Logger.Warning($"Fotweb integration: Cannot find metadata list property with name {metadataConfig[key]}");
                return;
            }

            property.Value = dataElements;
        }

        private static void SyncPrimitiveValue(MediaData image, JsonValue metadata, string key,
            NameValueCollection metadataConfig)
        {
            // The field is looked up again and cast to string, so numbers and booleans are also
            // written as string values.
            var value = (string)metadata[key]?["value"];
            var propertyName = metadataConfig[key];

            var property = image.Property[metadataConfig[key]];
            if (property == null)
            {
                if (string.Equals("Name", propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    // Just skip the Name element. It is already the name of the imported asset.
                    return;
                }
                Logger.Warning($"CymeVex integration: Cannot find metadata property with name {propertyName}");
                return;
            }
            property.Value = value;
        }
    }
}
