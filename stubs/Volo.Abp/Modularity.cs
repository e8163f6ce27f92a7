// Stand-in for ABP (Volo.Abp.Modularity, not served here): modules, DependsOn and the application start.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Modularity
{
    public abstract class AbpModule
    {
        public virtual void ConfigureServices(ServiceConfigurationContext context)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute : Attribute
    {
        public Type[] DependedTypes { get; }

        public DependsOnAttribute(params Type[] dependedTypes)
        {
            DependedTypes = dependedTypes ?? Type.EmptyTypes;
        }
    }

    public class ServiceConfigurationContext
    {
        public IServiceCollection Services { get; }

        public ServiceConfigurationContext(IServiceCollection services)
        {
            Services = services;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionApplicationExtensions
    {
        /// <summary>
        /// Walks the DependsOn tree of the startup module (dependencies first), registers each module's
        /// assembly by convention, then calls every module's ConfigureServices in that order.
        /// </summary>
        public static IServiceCollection AddApplication<TStartupModule>(this IServiceCollection services)
            where TStartupModule : AbpModule
        {
            var modules = new List<Type>();
            Visit(typeof(TStartupModule), modules);
            services.AddLogging();
            foreach (var assembly in modules.Select(m => m.Assembly).Distinct())
            {
                RegisterByConvention(services, assembly);
            }
            var context = new ServiceConfigurationContext(services);
            // Only ConfigureServices runs here; ABP also calls PreConfigureServices and
            // PostConfigureServices around it, and the initialization hooks later.
            foreach (var module in modules)
            {
                ((AbpModule)Activator.CreateInstance(module)).ConfigureServices(context);
            }
            return services;
        }

        private static void Visit(Type module, List<Type> modules)
        {
            if (modules.Contains(module)) return;
            foreach (var attribute in module.GetCustomAttributes<DependsOnAttribute>())
            {
                foreach (var depended in attribute.DependedTypes) Visit(depended, modules);
            }
            modules.Add(module);
        }

        private static void RegisterByConvention(IServiceCollection services, Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition
                && typeof(ITransientDependency).IsAssignableFrom(t));
            foreach (var type in types)
            {
                services.AddTransient(type);
                // ABP exposes a class as itself and only as the interfaces its class name ends
                // with (IFoo for Foo); this stub registers it under every interface it implements.
                foreach (var serviceType in type.GetInterfaces().Where(i => i != typeof(ITransientDependency)))
                {
                    services.AddTransient(serviceType, type);
                }
            }
        }
    }
}

namespace Volo.Abp.DependencyInjection
{
    /// <summary>A class that implements this, itself or through a base or interface, is registered as transient.</summary>
    public interface ITransientDependency
    {
    }
}
