// Stand-in for the Episerver CMS host: service location and initialization over a StructureMap container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using StructureMap;
using StructureMap.Pipeline;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope { Transient, Singleton }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute() { }
        public ServiceConfigurationAttribute(Type serviceType) { ServiceType = serviceType; }
        public Type ServiceType { get; set; }
        public ServiceInstanceScope Lifecycle { get; set; }
    }

    public delegate T ServiceAccessor<out T>();

    public class ServiceLocator
    {
        private readonly IContainer _container;
        public ServiceLocator(IContainer container) { _container = container; }
        public static ServiceLocator Current { get; set; }
        public T GetInstance<T>() => _container.GetInstance<T>();
        public object GetInstance(Type type) => _container.GetInstance(type);
        public IEnumerable<T> GetAllInstances<T>() => _container.GetAllInstances<T>();
        public bool TryGetExistingInstance<T>(out T instance)
        {
            instance = _container.TryGetInstance<T>();
            return instance != null;
        }
    }

    public class ServiceConfigurationContext
    {
        internal ServiceConfigurationContext(Registry registry) { Services = new Services(registry); }
        public Services Services { get; }
    }

    public class Services
    {
        private readonly Registry _registry;
        private readonly Dictionary<Type, List<Delegate>> _configure = new Dictionary<Type, List<Delegate>>();
        internal Services(Registry registry) { _registry = registry; }

        /// <summary>Runs the action on the single T when it is first built.</summary>
        public Services Configure<T>(Action<T> action) where T : class, new()
        {
            if (!_configure.TryGetValue(typeof(T), out var actions))
            {
                _configure[typeof(T)] = actions = new List<Delegate>();
                _registry.For<T>().Singleton().Use("configured " + typeof(T).Name, () => Build<T>(actions));
            }
            actions.Add(action);
            return this;
        }

        private static T Build<T>(List<Delegate> actions) where T : class, new()
        {
            var service = new T();
            foreach (Action<T> action in actions) action(service);
            return service;
        }
    }
}

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : InitializableModuleAttribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies) { Dependencies = dependencies; }
        public Type[] Dependencies { get; }
    }
}

namespace EPiServer.Framework.Initialization
{
    using EPiServer.ServiceLocation;

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    public interface IConfigurableModule : IInitializableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }

    /// <summary>
    /// Starts the host: registers the services of the given assemblies (and this one), applies the
    /// configurable modules, sets ServiceLocator.Current and runs the modules in dependency order.
    /// </summary>
    public class InitializationEngine
    {
        public InitializationEngine(params Assembly[] assemblies)
        {
            // Only the given assemblies and this one are scanned, whereas Episerver scans the
            // application's assemblies.
            Types = assemblies.Concat(new[] { typeof(InitializationEngine).Assembly }).Distinct().SelectMany(a => a.GetTypes()).ToList();
        }

        public IReadOnlyList<Type> Types { get; }

        public IContainer Initialize()
        {
            var registry = new Registry();
            foreach (var type in Types.Where(t => t.IsClass && !t.IsAbstract))
            {
                foreach (var configuration in type.GetCustomAttributes<ServiceConfigurationAttribute>(false))
                {
                    var instance = registry.For(configuration.ServiceType ?? type).Add(type);
                    if (configuration.Lifecycle == ServiceInstanceScope.Singleton) instance.SetLifecycleTo(Lifecycles.Singleton);
                }
            }
            registry.For<InitializationEngine>().Use(this);
            registry.For<Web.SiteDefinition>().Use("current site", () => Web.SiteDefinition.Current);
            registry.For<IContentLoader>().Use(c => c.GetInstance<IContentRepository>());
            var accessorTypes = Types.SelectMany(t => t.GetConstructors()).SelectMany(c => c.GetParameters())
                .Select(p => p.ParameterType)
                .Where(p => p.IsGenericType && p.GetGenericTypeDefinition() == typeof(ServiceAccessor<>)).Distinct();
            foreach (var accessorType in accessorTypes)
            {
                var accessor = typeof(InitializationEngine).GetMethod(nameof(Accessor), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(accessorType.GetGenericArguments()).Invoke(null, null);
                registry.For(accessorType).Use(new ObjectInstance(accessor));
            }

            var modules = OrderByDependency(Types.Where(t => typeof(IInitializableModule).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttributes<InitializableModuleAttribute>().Any()))
                .Select(t => (IInitializableModule)Activator.CreateInstance(t)).ToList();
            var context = new ServiceConfigurationContext(registry);
            foreach (var module in modules.OfType<IConfigurableModule>()) module.ConfigureContainer(context);

            var container = new Container(registry);
            ServiceLocator.Current = new ServiceLocator(container);
            // Modules are only initialized; nothing here ever calls Uninitialize, which Episerver
            // runs at shutdown.
            foreach (var module in modules) module.Initialize(this);
            return container;
        }

        private static ServiceAccessor<T> Accessor<T>() => () => ServiceLocator.Current.GetInstance<T>();

        private static IEnumerable<Type> OrderByDependency(IEnumerable<Type> modules)
        {
            var ordered = new List<Type>();
            void Visit(Type module)
            {
                if (ordered.Contains(module)) return;
                foreach (var dependency in module.GetCustomAttributes<ModuleDependencyAttribute>().SelectMany(d => d.Dependencies)) Visit(dependency);
                ordered.Add(module);
            }
            foreach (var module in modules) Visit(module);
            return ordered;
        }
    }
}
