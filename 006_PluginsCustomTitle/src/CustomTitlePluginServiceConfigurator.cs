/*
 * Registers the plugin's services for dependency injection. It builds the jump-list retriever and
 * the title retriever by hand so that every consumer shares the same instances.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;


namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator {

    private readonly PluginContext pluginContext;


    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext) {
        this.pluginContext = pluginContext;
    }


    public void ConfigureServices(IServiceCollection services) {
        // This one instance is both handed to the title retriever and registered, so the plugin's
        // SetIsEnabled calls reach the retriever the title retriever uses.
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();

        var retriever = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);

        // The same object is registered under IDocumentRetreiver and its concrete type, so both
        // resolve to one instance.
        services.AddSingleton<IDocumentRetreiver>(retriever);

        services.AddSingleton<JumpListRecentFileRetriever>(jumpListRecentFileRetriever);

        services.AddSingleton<CustomTitleRetreiver>(retriever);
    }



}
