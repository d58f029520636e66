// Stand-in for the Episerver CMS host: content model and one in-memory content repository.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.ServiceLocation;

namespace EPiServer.Core
{
    /// <summary>A content id with an optional work id: "5" or "5_10".</summary>
    public class ContentReference : IEquatable<ContentReference>
    {
        public static readonly ContentReference EmptyReference = new ContentReference(0);

        public ContentReference(int id, int workId = 0) { ID = id; WorkID = workId; }

        public ContentReference(string complexReference)
        {
            var parts = complexReference.Split('_');
            ID = int.Parse(parts[0]);
            WorkID = parts.Length > 1 ? int.Parse(parts[1]) : 0;
        }

        public int ID { get; }
        public int WorkID { get; }

        public static bool IsNullOrEmpty(ContentReference reference) => reference is null || reference.ID == 0;
        public bool Equals(ContentReference other) => other is object && other.ID == ID && other.WorkID == WorkID;
        public override bool Equals(object obj) => Equals(obj as ContentReference);
        public override int GetHashCode() => ID * 397 ^ WorkID;
        public static bool operator ==(ContentReference a, ContentReference b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ContentReference a, ContentReference b) => !(a == b);
        public override string ToString() => WorkID == 0 ? ID.ToString() : ID + "_" + WorkID;
    }

    public interface IContent
    {
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        string Name { get; set; }
        int ContentTypeID { get; set; }
        PropertyDataCollection Property { get; }
    }

    public class PropertyData
    {
        private readonly object _owner;
        private readonly PropertyInfo _property;
        internal PropertyData(object owner, PropertyInfo property) { _owner = owner; _property = property; }
        public string Name => _property.Name;
        public object Value { get => _property.GetValue(_owner); set => _property.SetValue(_owner, value); }
    }

    /// <summary>The content type's own properties by name; null for a name it does not have.</summary>
    public class PropertyDataCollection
    {
        private readonly object _owner;
        internal PropertyDataCollection(object owner) { _owner = owner; }

        public PropertyData this[string name]
        {
            get
            {
                var property = _owner.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                return property == null || property.DeclaringType.Assembly == typeof(IContent).Assembly ? null : new PropertyData(_owner, property);
            }
        }
    }

    public abstract class ContentData : IContent
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; }
        public string Name { get; set; }
        public int ContentTypeID { get; set; }
        public Guid ContentGuid { get; set; } = Guid.NewGuid();
        public PropertyDataCollection Property => new PropertyDataCollection(this);
        public virtual object CreateWritableClone() => MemberwiseClone();
    }

    public class ContentFolder : ContentData { }

    public class MediaData : ContentData
    {
        public string RouteSegment { get; set; }
        public Blob BinaryData { get; set; }
        /// <summary>
        /// The container is a file URI under the local blob folder, whereas Episerver gives a
        /// blob-scheme container URI keyed by the content GUID.
        /// </summary>
        public Uri BinaryDataContainer => new Uri(Path.Combine(BlobFactory.BlobFolder, ContentGuid.ToString("N")) + "/");
    }

    /// <summary>
    /// XhtmlString and Url hold nothing here, unlike Episerver's, which carry markup and a URL
    /// string.
    /// </summary>
    public class XhtmlString { }

    public class Url { }
}

namespace EPiServer
{
    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContent;
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContent;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent;
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
    }

    public interface IContentRepository : IContentLoader
    {
        T GetDefault<T>(ContentReference parentLink) where T : IContent;
        T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContent;
        ContentReference Save(IContent content, SaveAction action = SaveAction.Save, AccessLevel access = AccessLevel.Read);
        ContentReference Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess);
    }

    [ServiceConfiguration(typeof(IContentRepository), Lifecycle = ServiceInstanceScope.Singleton)]
    public class InMemoryContentRepository : IContentRepository
    {
        private readonly ConcurrentDictionary<int, IContent> _contents = new ConcurrentDictionary<int, IContent>();
        private readonly IContentTypeRepository _contentTypes;
        private int _lastId;

        public InMemoryContentRepository(IContentTypeRepository contentTypes) { _contentTypes = contentTypes; }

        /// <summary>
        /// The stored object itself is returned, so edits to it change the repository without Save,
        /// unlike Episerver's read-only instances that need CreateWritableClone first.
        /// </summary>
        public T Get<T>(ContentReference contentLink) where T : IContent =>
            TryGet(contentLink, out T content) ? content : throw new ContentNotFoundException(contentLink);

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContent
        {
            content = default;
            // The lookup uses only the ID, so the reference's WorkID is ignored, whereas Episerver
            // loads that specific version.
            if (contentLink is null || !_contents.TryGetValue(contentLink.ID, out var found) || !(found is T typed)) return false;
            content = typed;
            return true;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent =>
            _contents.Values.Where(c => c.ParentLink == contentLink).OrderBy(c => c.ContentLink.ID).OfType<T>().ToList();

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink) =>
            GetChildren<IContent>(contentLink).SelectMany(c => new[] { c.ContentLink }.Concat(GetDescendents(c.ContentLink))).ToList();

        public T GetDefault<T>(ContentReference parentLink) where T : IContent =>
            GetDefault<T>(parentLink, _contentTypes.Load(typeof(T)).ID);

        public T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContent
        {
            var content = (T)Activator.CreateInstance(_contentTypes.Load(contentTypeID).ModelType);
            content.ParentLink = parentLink;
            content.ContentTypeID = contentTypeID;
            return content;
        }

        /// <summary>
        /// The action and access arguments are ignored: nothing is versioned, published or checked
        /// for access rights, and the object passed in is the one stored.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action = SaveAction.Save, AccessLevel access = AccessLevel.Read)
        {
            if (ContentReference.IsNullOrEmpty(content.ContentLink))
            {
                content.ContentLink = new ContentReference(System.Threading.Interlocked.Increment(ref _lastId));
            }
            _contents[content.ContentLink.ID] = content;
            return content.ContentLink;
        }

        /// <summary>
        /// Both access levels are ignored here, whereas Episerver checks them.
        /// </summary>
        public ContentReference Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess)
        {
            Get<IContent>(contentLink).ParentLink = destination;
            return contentLink;
        }
    }

    public class ContentNotFoundException : Exception
    {
        public ContentNotFoundException(ContentReference contentLink) : base("Content not found: " + contentLink) { }
    }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction { Save, Publish }
}
