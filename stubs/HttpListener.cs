// Sustituto de System.Net.HttpListener para WebSocketServer fuera de Windows: el HttpListener de Mono
// nunca acepta un WebSocket (IsWebSocketRequest siempre es false y AcceptWebSocketAsync lanza
// NotImplementedException). Está en el namespace plcdemo para tomar su lugar solo en
// plcdemo/WebSocketServer.cs, sobre un TcpListener, con lo que StartServer llama. El WebSocket
// (RFC 6455, lado servidor) lo da el paquete NuGet System.Net.WebSockets.WebSocketProtocol.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace plcdemo
{
    public class HttpListener
    {
        public List<string> Prefixes { get; } = new List<string>();
        private TcpListener tcpListener;

        public void Start()
        {
            var uri = new Uri(Prefixes[0]);
            // Only the first prefix is listened on, and its host must be a literal IP address:
            // IPAddress.Parse throws on a name such as localhost, which System.Net.HttpListener
            // accepts.
            tcpListener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
            tcpListener.Start();
        }

        public async Task<Context> GetContextAsync()
        {
            while (true)
            {
                var cliente = await tcpListener.AcceptTcpClientAsync();
                var stream = cliente.GetStream();

                // Leer la petición HTTP hasta la línea vacía, byte a byte para no tocar los marcos WebSocket que siguen
                var cabecera = new StringBuilder();
                var byteLeido = new byte[1];
                try
                {
                    while (!cabecera.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(byteLeido, 0, 1) == 1)
                    {
                        cabecera.Append((char)byteLeido[0]);
                    }
                }
                catch (IOException)
                {
                    // Como HttpListener: una conexión cortada antes de terminar su petición no llega a GetContextAsync
                    cliente.Close();
                    continue;
                }
                var lineas = cabecera.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var partes = lineas.Length > 0 ? lineas[0].Split(' ') : new string[0];
                var headers = new NameValueCollection();
                foreach (var l in lineas.Skip(1).Where(l => l.Contains(':')))
                {
                    headers[l.Substring(0, l.IndexOf(':')).Trim()] = l.Substring(l.IndexOf(':') + 1).Trim();
                }

                var context = new Context(cliente, headers) { Request = { Url = new Uri(new Uri(Prefixes[0]), partes.Length > 1 ? partes[1] : "/") } };

                // Como HttpListener: solo llegan las peticiones de un prefijo registrado; el resto recibe 404
                if (Prefixes.Any(p => context.Request.Url.AbsolutePath.StartsWith(new Uri(p).AbsolutePath)))
                {
                    return context;
                }
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public class Context
        {
            private readonly TcpClient cliente;
            public Request Request { get; } = new Request();
            public Response Response { get; }
            public WebSocket WebSocket { get; private set; }

            internal Context(TcpClient cliente, NameValueCollection headers)
            {
                this.cliente = cliente;
                Response = new Response(cliente);
                Request.Headers = headers;
                Request.IsWebSocketRequest = string.Equals(headers["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase);
            }

            public async Task<Context> AcceptWebSocketAsync(string subProtocol)
            {
                // Como HttpListener, un saludo sin clave falla aquí y no en IsWebSocketRequest
                if (string.IsNullOrEmpty(Request.Headers["Sec-WebSocket-Key"]))
                {
                    throw new WebSocketException("Falta la cabecera Sec-WebSocket-Key");
                }

                // Respuesta al saludo de RFC 6455: SHA-1 de la clave más el GUID fijo, en base64
                string clave = Request.Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
                string aceptar;
                using (var sha1 = SHA1.Create())
                {
                    aceptar = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(clave)));
                }
                string respuesta = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                   $"Sec-WebSocket-Accept: {aceptar}\r\n" +
                                   (subProtocol != null ? $"Sec-WebSocket-Protocol: {subProtocol}\r\n" : "") + "\r\n";
                var stream = cliente.GetStream();
                var bytes = Encoding.ASCII.GetBytes(respuesta);
                await stream.WriteAsync(bytes, 0, bytes.Length);

                WebSocket = WebSocketProtocol.CreateFromStream(stream, true, subProtocol, TimeSpan.FromSeconds(30));
                return this;
            }
        }

        public class Request
        {
            public bool IsWebSocketRequest { get; internal set; }
            public NameValueCollection Headers { get; internal set; }
            public Uri Url { get; internal set; }
        }

        public class Response
        {
            private readonly TcpClient cliente;
            public int StatusCode { get; set; } = 200;

            internal Response(TcpClient cliente)
            {
                this.cliente = cliente;
            }

            public void Close()
            {
                // The reply always has an empty body and closes the connection, unlike
                // System.Net.HttpListener, which lets a body be written through OutputStream.
                var bytes = Encoding.ASCII.GetBytes($"HTTP/1.1 {StatusCode} {(HttpStatusCode)StatusCode}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                cliente.GetStream().Write(bytes, 0, bytes.Length);
                cliente.Close();
            }
        }
    }
}
