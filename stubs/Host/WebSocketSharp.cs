// Stand-in for websocket-sharp's server: the package served on NuGet (WebSocketSharp-netstandard) opens each
// connection through Delegate.BeginInvoke, which .NET does not support, so its server never delivers a message
// here. This one answers the WebSocket handshake on a TcpListener and hands the protocol on to
// System.Net.WebSockets; only the members that the plug-ins call are kept.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace WebSocketSharp
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string data) => Data = data;

        public string Data { get; }
    }

    public class CloseEventArgs : EventArgs
    {
        public CloseEventArgs(WebSocketCloseStatus? code, string reason)
        {
            Code = (ushort)(code ?? WebSocketCloseStatus.Empty);
            Reason = reason;
        }

        public ushort Code { get; }
        public string Reason { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception) => Exception = exception;

        public string Message => Exception.Message;
        public Exception Exception { get; }
    }
}

namespace WebSocketSharp.Server
{
    /// <summary>One connection's handler; the server creates one for each connection to its path.</summary>
    public abstract class WebSocketBehavior
    {
        /// <summary>
        /// Nothing here reads this flag and no extensions are ever negotiated, so setting it
        /// changes nothing. In websocket-sharp it makes the server ignore the
        /// Sec-WebSocket-Extensions header of the handshake.
        /// </summary>
        public bool IgnoreExtensions { get; set; }

        protected virtual void OnOpen()
        {
        }

        protected virtual void OnMessage(MessageEventArgs e)
        {
        }

        protected virtual void OnClose(CloseEventArgs e)
        {
        }

        protected virtual void OnError(ErrorEventArgs e)
        {
        }

        internal async Task Run(WebSocket socket)
        {
            OnOpen();
            var buffer = new byte[4096];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        OnClose(new CloseEventArgs(received.CloseStatus, received.CloseStatusDescription));
                        return;
                    }

                    message.Write(buffer, 0, received.Count);
                    if (!received.EndOfMessage)
                        continue;
                    // Binary messages are put together and then dropped here. websocket-sharp also
                    // passes them to OnMessage, marked as binary.
                    if (received.MessageType == WebSocketMessageType.Text)
                        OnMessage(new MessageEventArgs(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)));
                    message.SetLength(0);
                }
            }
            catch (Exception ex)
            {
                OnError(new ErrorEventArgs(ex));
                OnClose(new CloseEventArgs(socket.CloseStatus, ex.Message));
            }
        }
    }

    public class WebSocketServer
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private readonly TcpListener listener;
        private readonly Dictionary<string, Func<WebSocketBehavior>> services = new();

        public WebSocketServer(IPAddress address, int port) => listener = new TcpListener(address, port);

        public bool IsListening { get; private set; }

        public void AddWebSocketService<TBehavior>(string path) where TBehavior : WebSocketBehavior, new() =>
            services[path] = () => new TBehavior();

        public void Start()
        {
            listener.Start();
            IsListening = true;
            _ = Task.Run(Accept);
        }

        private async Task Accept()
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception) when (!listener.Server.IsBound)
            {
                IsListening = false;
            }
        }

        private async Task Serve(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            var request = await ReadHandshake(stream);
            var path = request?[0].Split(' ').ElementAtOrDefault(1);
            var key = request?.Skip(1).Select(h => h.Split(':', 2)).FirstOrDefault(h => h[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
            // Only the path and Sec-WebSocket-Key are checked. websocket-sharp also rejects a
            // request that is not a GET upgrade or whose Sec-WebSocket-Version is not 13. The path
            // here is the raw request target, so one with a query string finds no service, whereas
            // websocket-sharp matches on the URI's path alone.
            if (path == null || key == null || !services.TryGetValue(path, out var createBehavior))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"));
                return;
            }

            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptGuid)));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
            await createBehavior().Run(socket);
        }

        private static async Task<string[]> ReadHandshake(Stream stream)
        {
            var head = new StringBuilder();
            var buffer = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (await stream.ReadAsync(buffer) == 0)
                    return null;
                head.Append((char)buffer[0]);
            }

            return head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
