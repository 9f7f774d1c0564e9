/*
 * Receives JSON text on each WebSocket connection and stores the parsed message in the shared
 * static caches of DocumentSocketServer. It keys the message by process id when one is present,
 * otherwise by the lowercased process name. Open, close and error events do nothing.
 */
using Newtonsoft.Json;
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            IgnoreExtensions = true;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var jsonMessage = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            // A later message for the same key overwrites the earlier one, so each process keeps
            // only its most recent state.
            if (jsonMessage.ProcessId == null)
                DocumentSocketServer.DocumentCacheByProcessName[jsonMessage.ProcessName.ToLower()] = jsonMessage;
            else
                DocumentSocketServer.DocumentCacheById[jsonMessage.ProcessId.Value] = jsonMessage;
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {
        }
    }
}
