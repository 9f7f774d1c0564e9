/*
 * Registers InventorRetriever as the singleton IDocumentRetreiver in the given service collection.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime;

namespace Plugins.AutoDeskInventor
{
	public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
	{
		#region Public

		public void ConfigureServices(IServiceCollection services)
		{
			// One shared instance means its per-process cache persists between calls.
			services.AddSingleton<IDocumentRetreiver, InventorRetriever>();
		}
		#endregion Public
	}

}
