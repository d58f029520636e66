// Stand-in for the Episerver CMS host: the edit UI's module paths, editor metadata, TinyMCE settings and scheduled jobs.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>The public path of a module's resource.</summary>
        public static string ToResource(string moduleName, string moduleRelativeResourcePath) => "/EPiServer/" + moduleName + "/" + moduleRelativeResourcePath;
    }
}

namespace EPiServer.Shell.Configuration
{
    public class MissingConfigurationException : Exception
    {
        public MissingConfigurationException(string message) : base(message) { }
    }
}

namespace EPiServer.Shell.ObjectEditing
{
    public class ExtendedMetadata
    {
        public string DisplayName { get; set; }
        public string ClientEditingClass { get; set; }
        public IDictionary<string, object> EditorConfiguration { get; } = new Dictionary<string, object>();
    }

    /// <summary>Editor descriptors by property type and UI hint.</summary>
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Singleton)]
    public class MetadataHandlerRegistry
    {
        private readonly List<(Type Type, string UIHint, EditorDescriptorBehavior Behavior, Func<EditorDescriptor> Handler)> _handlers =
            new List<(Type, string, EditorDescriptorBehavior, Func<EditorDescriptor>)>();

        public void RegisterMetadataHandler(Type type, EditorDescriptor handler, string uiHint, EditorDescriptorBehavior behavior) =>
            RegisterMetadataHandler(type, () => handler, uiHint, behavior);

        public void RegisterMetadataHandler(Type type, Func<EditorDescriptor> handler, string uiHint, EditorDescriptorBehavior behavior) =>
            _handlers.Add((type, uiHint, behavior, handler));

        /// <summary>
        /// Runs the descriptors registered for the property's type, those without a UI hint and those
        /// for its UIHint, PlaceLast ones last.
        /// </summary>
        public ExtendedMetadata CreateMetadata(PropertyInfo property)
        {
            var attributes = property.GetCustomAttributes().ToList();
            var uiHint = attributes.OfType<UIHintAttribute>().FirstOrDefault()?.UIHint;
            var metadata = new ExtendedMetadata { DisplayName = property.Name };
            foreach (var handler in _handlers
                .Where(h => h.Type == property.PropertyType && (h.UIHint == null || string.Equals(h.UIHint, uiHint, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(h => h.Behavior == EditorDescriptorBehavior.PlaceLast))
            {
                handler.Handler().ModifyMetadata(metadata, attributes);
            }
            return metadata;
        }
    }
}

namespace EPiServer.Shell.ObjectEditing.EditorDescriptors
{
    public enum EditorDescriptorBehavior { Default, PlaceLast }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EditorDescriptorRegistrationAttribute : Attribute
    {
        public Type TargetType { get; set; }
        public string UIHint { get; set; }
        public EditorDescriptorBehavior EditorDescriptorBehavior { get; set; }
    }

    public class EditorDescriptor
    {
        public string ClientEditingClass { get; set; }

        public virtual void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            if (ClientEditingClass != null) metadata.ClientEditingClass = ClientEditingClass;
        }
    }
}

namespace EPiServer.Cms.Shell.UI.ObjectEditing.EditorDescriptors
{
    public class ImageUrlEditorDescriptor : EditorDescriptor
    {
        public ImageUrlEditorDescriptor() { ClientEditingClass = "epi-cms/widget/UrlSelector"; }
    }

    public class ImageReferenceEditorDescriptor : EditorDescriptor
    {
        public ImageReferenceEditorDescriptor() { ClientEditingClass = "epi-cms/widget/ContentSelector"; }
    }
}

namespace EPiServer.Cms.TinyMce.Core
{
    public class TinyMceSettings
    {
        public Dictionary<string, object> Settings { get; } = new Dictionary<string, object>();

        public TinyMceSettings AddSetting(string key, object value)
        {
            Settings[key] = value;
            return this;
        }

        public TinyMceSettings AddExternalPlugin(string name, string url)
        {
            if (!(Settings.TryGetValue("external_plugins", out var plugins) && plugins is Dictionary<string, string> external))
            {
                Settings["external_plugins"] = external = new Dictionary<string, string>();
            }
            external[name] = url;
            return this;
        }

        public TinyMceSettings Width(int width) => AddSetting("width", width);

        public TinyMceSettings Toolbar(params string[] toolbars) => AddSetting("toolbar", toolbars);
    }

    public class TinyMceConfiguration
    {
        private readonly TinyMceSettings _default = new TinyMceSettings();
        public TinyMceSettings Default() => _default;
    }

    [InitializableModule]
    public class TinyMceInitialization : IInitializableModule
    {
        public void Initialize(InitializationEngine context) { }
        public void Uninitialize(InitializationEngine context) { }
    }

    /// <summary>Gives each XhtmlString editor a copy of the default TinyMCE settings.</summary>
    public class XhtmlStringEditorDescriptor : EditorDescriptor
    {
        private readonly ServiceAccessor<TinyMceConfiguration> _configuration;

        public XhtmlStringEditorDescriptor(ServiceAccessor<TinyMceConfiguration> configuration)
        {
            _configuration = configuration;
            ClientEditingClass = "epi-cms/contentediting/editors/TinyMCEEditor";
        }

        public override void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
            base.ModifyMetadata(metadata, attributes);
            metadata.EditorConfiguration["settings"] = new Dictionary<string, object>(_configuration().Default().Settings);
        }
    }
}

namespace EPiServer.PlugIn
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}

namespace EPiServer.Scheduler
{
    public abstract class ScheduledJobBase
    {
        public bool IsStoppable { get; set; }
        public abstract string Execute();
        public virtual void Stop() { }
        /// <summary>
        /// Discards the message in this stub, whereas Episerver reports it as the running job's
        /// status.
        /// </summary>
        protected void OnStatusChanged(string statusMessage) { }
    }
}
