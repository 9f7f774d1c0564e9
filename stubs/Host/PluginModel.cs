// Stand-in for the host's plug-in model: how a plug-in adds services and is created.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Adds a plug-in's services to the host's service collection.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class that the host creates once all services are configured.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where a plug-in was loaded from and where it keeps its files.</summary>
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }
}
