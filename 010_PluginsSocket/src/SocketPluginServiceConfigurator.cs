/*
 * Registers the plugin's services. It builds the document retriever, and with it the socket
 * server, at registration time and adds it as a singleton. SocketStatusProvider is registered as a
 * singleton that the container creates.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Plugins.Socket;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    public class SocketPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            var documentRetreiver = new SocketDocumentRetreiver();

            services.AddSingleton<IDocumentRetreiver>(documentRetreiver);
            services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
        }
    }
}
