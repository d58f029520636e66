// Stand-in for the Episerver CMS host: sites, URLs, media types, security, profiles and logging.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.DataAnnotations;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.Web.Routing;

namespace EPiServer.Web
{
    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new SiteDefinition();
        public Guid Id { get; set; }
        public Uri SiteUrl { get; set; }
    }

    public interface IUrlSegmentCreator
    {
        string Create(IContent content);
    }

    [ServiceConfiguration(typeof(IUrlSegmentCreator))]
    public class UrlSegmentCreator : IUrlSegmentCreator
    {
        public string Create(IContent content) => Regex.Replace(content.Name.ToLowerInvariant(), "[^a-z0-9._-]+", "-");
    }

    public interface ISiteConfigurationRepository
    {
        bool GetAutoPublishMediaOnUpload();
    }

    [ServiceConfiguration(typeof(ISiteConfigurationRepository))]
    public class SiteConfigurationRepository : ISiteConfigurationRepository
    {
        public bool GetAutoPublishMediaOnUpload() => true;
    }

    /// <summary>Picks the media type whose MediaDescriptor lists the extension.</summary>
    public class ContentMediaResolver
    {
        private readonly InitializationEngine _engine;
        public ContentMediaResolver(InitializationEngine engine) { _engine = engine; }

        public Type GetFirstMatching(string extension) => _engine.Types
            .Where(t => typeof(MediaData).IsAssignableFrom(t) && !t.IsAbstract)
            .FirstOrDefault(t => t.GetCustomAttributes(typeof(MediaDescriptorAttribute), false).Cast<MediaDescriptorAttribute>()
                .Any(d => d.ExtensionString.Split(',').Any(e => string.Equals("." + e.Trim(), extension, StringComparison.OrdinalIgnoreCase))));
    }

    public class TemplateResolver { }

    /// <summary>The CMS web module: registers the attribute-declared editor descriptors.</summary>
    [InitializableModule]
    public class InitializationModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            var registry = ServiceLocator.Current.GetInstance<MetadataHandlerRegistry>();
            foreach (var type in context.Types)
            {
                foreach (EditorDescriptorRegistrationAttribute registration in type.GetCustomAttributes(typeof(EditorDescriptorRegistrationAttribute), false))
                {
                    registry.RegisterMetadataHandler(registration.TargetType, () => (EditorDescriptor)ServiceLocator.Current.GetInstance(type),
                        registration.UIHint, registration.EditorDescriptorBehavior);
                }
            }
        }

        public void Uninitialize(InitializationEngine context) { }
    }
}

namespace EPiServer.Web.Routing
{
    /// <summary>Builds a content's URL from the segments of its ancestors.</summary>
    public class UrlResolver
    {
        private readonly IContentLoader _loader;
        public UrlResolver(IContentLoader loader) { _loader = loader; }

        public string GetUrl(ContentReference contentLink)
        {
            var segments = new List<string>();
            for (var link = contentLink; _loader.TryGet(link, out IContent content); link = content.ParentLink)
            {
                segments.Insert(0, (content as MediaData)?.RouteSegment ?? new UrlSegmentCreator().Create(content));
            }
            return "/" + string.Join("/", segments);
        }
    }
}

namespace EPiServer.Cms.Shell
{
    public static class IContentExtensions
    {
        public static string PreviewUrl(this IContent content, UrlResolver urlResolver, EPiServer.Web.TemplateResolver templateResolver) =>
            urlResolver.GetUrl(content.ContentLink);
    }
}

namespace EPiServer.Security
{
    public enum AccessLevel { NoAccess = 0, Read = 1 }

    public static class PrincipalInfo
    {
        /// <summary>The request's user, or the thread's outside a request.</summary>
        public static IPrincipal CurrentPrincipal => System.Web.HttpContext.Current?.User ?? System.Threading.Thread.CurrentPrincipal;
    }
}

namespace EPiServer.Personalization
{
    /// <summary>Per-user values for the life of the process.</summary>
    public class EPiServerProfile
    {
        private static readonly ConcurrentDictionary<string, EPiServerProfile> Profiles = new ConcurrentDictionary<string, EPiServerProfile>();
        private readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Values live only in this process's memory here, keyed by user name, whereas Episerver's
        /// profile is backed by the ASP.NET profile provider.
        /// </summary>
        public static EPiServerProfile Current => Profiles.GetOrAdd(Security.PrincipalInfo.CurrentPrincipal?.Identity?.Name ?? "", _ => new EPiServerProfile());

        public bool TryGetProfileValue(string name, out object value) => _values.TryGetValue(name, out value);

        public bool TrySetProfileValue(string name, object value)
        {
            _values[name] = value;
            return true;
        }
    }
}

namespace EPiServer.Logging
{
    public enum Level { Trace, Debug, Information, Warning, Error, Critical }

    public interface ILogger
    {
        void Log(Level level, string message, Exception exception = null);
    }

    public static class LoggerExtensions
    {
        public static void Debug(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Debug, message, exception);
        public static void Information(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Information, message, exception);
        public static void Warning(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Warning, message, exception);
        public static void Error(this ILogger logger, string message, Exception exception = null) => logger.Log(Level.Error, message, exception);
    }

    /// <summary>Appends every log line to one file.</summary>
    public static class LogManager
    {
        private static readonly object Lock = new object();
        public static string LogFile { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "episerver.log");

        public static ILogger GetLogger() => new FileLogger("");
        public static ILogger GetLogger(Type type) => new FileLogger(type.FullName);

        private class FileLogger : ILogger
        {
            private readonly string _name;
            public FileLogger(string name) { _name = name; }

            public void Log(Level level, string message, Exception exception = null)
            {
                lock (Lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    // Writes directly to App_Data/episerver.log in this stub, whereas Episerver's
                    // LogManager passes messages to the configured logging framework.
                    File.AppendAllText(LogFile, $"{DateTime.Now:O} {level} {_name} {message} {exception}{Environment.NewLine}");
                }
            }
        }
    }
}
