using System.Net;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Drops the documents past their time, and starts listening for the browser extensions on this machine when
        /// the server is not listening yet, or stopped.
        /// </summary>
        private void Cleanup()
        {
            DocumentCacheById.RemoveExpired();
            DocumentCacheByProcessName.RemoveExpired();

            if (webSocketServer != null && webSocketServer.IsListening)
                return;

            webSocketServer = new WebSocketServer(IPAddress.Loopback, port);
            webSocketServer.AddWebSocketService<DocumentExtension>("/");
            webSocketServer.Start();
        }
    }
}
