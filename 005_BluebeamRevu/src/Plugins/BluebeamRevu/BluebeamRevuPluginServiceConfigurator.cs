/*
 * Registers the retriever as a singleton implementation of the document retriever interface, so
 * one instance, and its header caches, serves every lookup.
 */
using Microsoft.Extensions.DependencyInjection;

using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.BluebeamRevu;

public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
	}
}
