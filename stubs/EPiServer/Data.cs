// Stand-in for the Episerver CMS host: content types, identity mapping and blob storage, in memory and on disk.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace EPiServer.DataAbstraction
{
    public class ContentType
    {
        public int ID { get; set; }
        public Type ModelType { get; set; }
    }

    public interface IContentTypeRepository
    {
        ContentType Load(Type modelType);
        ContentType Load(int id);
    }

    [ServiceConfiguration(typeof(IContentTypeRepository), Lifecycle = ServiceInstanceScope.Singleton)]
    public class ContentTypeRepository : IContentTypeRepository
    {
        private readonly ConcurrentDictionary<Type, ContentType> _types = new ConcurrentDictionary<Type, ContentType>();

        /// <summary>
        /// Any type gets a content type on first load, numbered by the dictionary's count, whereas
        /// Episerver's repository knows only the types registered at startup and gives null for
        /// others.
        /// </summary>
        public ContentType Load(Type modelType) =>
            _types.GetOrAdd(modelType, t => new ContentType { ID = _types.Count + 1, ModelType = t });

        public ContentType Load(int id) => _types.Values.First(t => t.ID == id);
    }

    public class IdentityMapping
    {
        public ContentReference ContentLink { get; set; }
    }

    /// <summary>Maps external URIs to content, for the life of the process.</summary>
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Singleton)]
    public class IdentityMappingService
    {
        private readonly ConcurrentDictionary<Uri, IdentityMapping> _mappings = new ConcurrentDictionary<Uri, IdentityMapping>();

        public IdentityMapping Get(Uri externalIdentifier) => _mappings.TryGetValue(externalIdentifier, out var mapping) ? mapping : null;

        public IdentityMapping MapContent(Uri externalIdentifier, IContent content) =>
            _mappings[externalIdentifier] = new IdentityMapping { ContentLink = content.ContentLink };
    }
}

namespace EPiServer.Framework.Blobs
{
    /// <summary>A file under the blob folder, named by its ID.</summary>
    public class Blob
    {
        public Blob(Uri id) { ID = id; }
        public Uri ID { get; }

        public void Write(Stream data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ID.LocalPath));
            using (var file = File.Create(ID.LocalPath)) data.CopyTo(file);
        }
    }

    public interface IBlobFactory
    {
        Blob CreateBlob(Uri container, string extension);
    }

    [ServiceConfiguration(typeof(IBlobFactory), Lifecycle = ServiceInstanceScope.Singleton)]
    public class BlobFactory : IBlobFactory
    {
        public static string BlobFolder { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "blobs");

        public Blob CreateBlob(Uri container, string extension) => new Blob(new Uri(container, Guid.NewGuid().ToString("N") + extension));
    }
}

namespace EPiServer.Framework.DataAnnotations
{
    /// <summary>The file extensions a media type takes, comma separated without dots.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MediaDescriptorAttribute : Attribute
    {
        public string ExtensionString { get; set; }
    }
}
