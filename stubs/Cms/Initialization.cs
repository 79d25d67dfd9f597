/*
 * Stand-in for the CMS host's initialization engine (not served here): it runs every
 * [InitializableModule] class of the loaded assemblies that use this library, each after the
 * modules it names in [ModuleDependency], and locates services through the host's provider.
 */
using System.Reflection;
using EPiServer.Framework.Initialization;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute(Type dependency) : Attribute
    {
        public Type Dependency { get; } = dependency;
    }

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }
}

namespace EPiServer.Framework.Initialization
{
    public class InitializationEngine(IServiceProvider services)
    {
        public ServiceLocatorHelper Locate { get; } = new(services);

        /// <summary>
        /// Runs each module's Initialize once and never calls Uninitialize, unlike the CMS engine,
        /// which uninitializes modules at shutdown.
        /// </summary>
        public void Initialize()
        {
            var stub = typeof(InitializationEngine).Assembly;
            var modules = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == stub || a.GetReferencedAssemblies().Any(n => n.Name == stub.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsDefined(typeof(InitializableModuleAttribute)) && typeof(IInitializableModule).IsAssignableFrom(t));
            var started = new HashSet<Type>();
            foreach (var module in modules)
            {
                Start(module, started);
            }
        }

        private void Start(Type module, HashSet<Type> started)
        {
            if (!started.Add(module))
            {
                return;
            }
            foreach (var dependency in module.GetCustomAttributes<ModuleDependencyAttribute>())
            {
                Start(dependency.Dependency, started);
            }
            ((IInitializableModule)Activator.CreateInstance(module)!).Initialize(this);
        }
    }

    public class ServiceLocatorHelper(IServiceProvider advanced)
    {
        public IServiceProvider Advanced { get; } = advanced;
    }
}
