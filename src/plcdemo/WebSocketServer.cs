/*
 * Runs a WebSocket server on the loopback address that accepts connections on eight fixed paths,
 * keeps each open socket in a per-path table, and passes text between the web pages,
 * zkFingerManager and DatabaseHelper. StartServer's loop accepts each connection and hands it to
 * HandleWebSocketAsync on its own task. That method reassembles text messages and passes them to
 * ProcessRegisterClientMessageAsync, which parses "key=value" pairs joined by '&' and calls
 * zkFingerManager or one of the Send methods. Replies are not addressed to the sender: every Send
 * method goes through SendMessageToPathAsync, which broadcasts to all sockets registered under one
 * path. The Send methods are public, so other code can push status JSON the same way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using plcdemo;

namespace plcdemo
{
    public static class WebSocketServer
    {
        /// <summary>
        /// Outer key is the request's absolute path, such as "/logs/". Inner key is a
        /// per-connection GUID, so several pages on the same path each keep their own socket.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, WebSocket>> clientsByPath = new ConcurrentDictionary<string, ConcurrentDictionary<string, WebSocket>>();

        /// <summary>
        /// Read once when the class is first used; every prefix and the startup message use this
        /// value.
        /// </summary>
        private static readonly string puerto = ConfigurationHelper.GetConfigValue("Puerto");

        // Origen de las páginas de la aplicación web (Dominio), las únicas que pueden abrir un WebSocket desde el navegador
        private static readonly string origenPermitido = new Uri(ConfigurationHelper.GetUrl("Dominio")).GetLeftPart(UriPartial.Authority);

        /// <summary>
        /// Never returns while the listener runs. Each accepted socket is handled on a separate
        /// task, so a slow client does not block the accept loop.
        /// </summary>
        public static async Task StartServer()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{puerto}/register-client/");
            listener.Prefixes.Add($"http://127.0.0.1:{puerto}/logs/");
            listener.Prefixes.Add($"http://127.0.0.1:{puerto}/get-clients/");
            listener.Prefixes.Add($"http://127.0.0.1:{puerto}/get-clients-to-import/");
            listener.Prefixes.Add($"http://127.0.0.1:{puerto}/get-clients-suspended/");
            listener.Prefixes.Add($"http://127.0.0.1:{puerto}/get-all-clients-to-activate/");
            listener.Prefixes.Add($"http://127.0.0.1:{puerto}/suspend-clients/");
            listener.Prefixes.Add($"http://127.0.0.1:{puerto}/activate-clients/");
            listener.Start();

            Console.WriteLine($"Escuchando en http://127.0.0.1:{puerto}/");

            while (true)
            {
                // Waits for the next HTTP request; one iteration handles one request.
                var context = await listener.GetContextAsync();
                var request = context.Request;

                // Un cliente que no es navegador no manda Origin; una página de otro sitio sí y se rechaza
                string origen = request.Headers["Origin"];
                // Both conditions must hold. A plain HTTP request, or a WebSocket request whose
                // Origin differs from origenPermitido, goes to the else branch and gets a 400
                // response.
                if (request.IsWebSocketRequest && (origen == null || origen == origenPermitido))
                {
                    WebSocket webSocket;
                    try
                    {
                        var wsContext = await context.AcceptWebSocketAsync(subProtocol: null);
                        webSocket = wsContext.WebSocket;
                    }
                    catch (Exception ex)
                    {
                        // Un saludo fallido o interrumpido no detiene el servidor
                        Console.WriteLine($"Error en el saludo WebSocket: {ex.Message}");
                        // Skips registration, so a socket whose handshake failed never enters
                        // clientsByPath.
                        continue;
                    }

                    // A fresh GUID per connection keeps inner-table keys unique even when the same
                    // page reconnects.
                    string clientId = Guid.NewGuid().ToString();
                    string path = request.Url.AbsolutePath;
                    // The first connection on a path creates that path's table; later connections
                    // on the same path reuse it. The new dictionary passed as an argument is
                    // discarded when the path already exists.
                    var clientsForPath = clientsByPath.GetOrAdd(path, new ConcurrentDictionary<string, WebSocket>());
                    // Registered before the handler starts, so a broadcast to this path can reach
                    // the client right after the handshake.
                    clientsForPath[clientId] = webSocket;
                    

                    Console.WriteLine($"Nuevo cliente WebSocket conectado: {clientId} en el path {path}");

                    // Manejar la conexión WebSocket en un método separado (HandleWebSocketAsync)
                    if (path.Contains("register-client"))
                    {
                        // Fire-and-forget: the returned task is discarded, and
                        // HandleWebSocketAsync catches its own exceptions and logs them.
                        _ = Task.Run(() => HandleWebSocketAsync(webSocket, clientId, path, ProcessRegisterClientMessageAsync));
                    }
                    else if (path.Contains("logs"))
                    {
                        // Same handler and same message processor as register-client; only the
                        // registered path differs.
                        _ = Task.Run(() => HandleWebSocketAsync(webSocket, clientId, path, ProcessRegisterClientMessageAsync));
                    }
                    else if (path.Contains("get-clients"))
                    {
                        // Contains is a substring test, and the branches are checked in this
                        // order, so the first matching branch is the one that runs.
                        _ = Task.Run(() => HandleWebSocketAsync(webSocket, clientId, path, ProcessRegisterClientMessageAsync));
                    }
                    else if (path.Contains("get-clients-to-import"))
                    {
                        // Every branch passes ProcessRegisterClientMessageAsync, so each path
                        // understands all actions.
                        _ = Task.Run(() => HandleWebSocketAsync(webSocket, clientId, path, ProcessRegisterClientMessageAsync));
                    }
                    else if (path.Contains("get-clients-suspended"))
                    {
                        // The path only decides which broadcast group the socket joins; it does
                        // not change how messages are processed.
                        _ = Task.Run(() => HandleWebSocketAsync(webSocket, clientId, path, ProcessRegisterClientMessageAsync));
                    }
                    else if (path.Contains("suspend-clients"))
                    {
                        // Registered under "/suspend-clients/", the path that
                        // SendClientsSuspendedZk broadcasts to.
                        _ = Task.Run(() => HandleWebSocketAsync(webSocket, clientId, path, ProcessRegisterClientMessageAsync));
                    }
                    else if (path.Contains("get-all-clients-to-activate"))
                    {
                        // Registered under "/get-all-clients-to-activate/", the path that
                        // SendAllClientsToActivate broadcasts to.
                        _ = Task.Run(() => HandleWebSocketAsync(webSocket, clientId, path, ProcessRegisterClientMessageAsync));
                    }
                    else if (path.Contains("activate-clients"))
                    {
                        // Registered under "/activate-clients/", the path that
                        // SendClientsActivatedZk broadcasts to.
                        _ = Task.Run(() => HandleWebSocketAsync(webSocket, clientId, path, ProcessRegisterClientMessageAsync));
                    }
                }
                else
                {
                    // Closing the response ends the request without a body, and the loop goes on
                    // to the next request.
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                }
            }
        }

        /// <summary>
        /// Runs until the peer sends a close frame or the socket fails. Either way, the client is
        /// taken out of its path's table so later broadcasts skip it.
        /// </summary>
        private static async Task HandleWebSocketAsync(WebSocket webSocket, string clientId, string path, Func<string, Task> processMessage)
        {
            // A message longer than 4096 bytes arrives over several receives. The MemoryStream
            // collects the pieces, so message size is not limited by the buffer.
            var buffer = new byte[4096];
            var mensaje = new System.IO.MemoryStream();

            try
            {
                // Declared outside the loop because the while condition and the CloseAsync call
                // after the loop both read the last result.
                WebSocketReceiveResult result;
                do
                {
                    // CancellationToken.None means this waits indefinitely for the next frame.
                    result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                    // Binary frames are ignored, and a close frame falls through to the loop
                    // condition.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // Juntar los fragmentos hasta el final del mensaje
                        mensaje.Write(buffer, 0, result.Count);
                        // In a do-while, continue jumps to the condition. A partial frame has no
                        // CloseStatus, so the loop receives the next piece and appends it.
                        if (!result.EndOfMessage) continue;

                        // Decodes the whole message only once it is complete, so a multi-byte
                        // UTF-8 character split across two receives is rebuilt correctly.
                        var message = Encoding.UTF8.GetString(mensaje.ToArray());
                        // Resets the stream for the next message without allocating a new one.
                        mensaje.SetLength(0);
                        Console.WriteLine($"Mensaje recibido del cliente {clientId}: {message}");

                        // Llamar al método de procesamiento con el mensaje; un mensaje con error no termina la conexión
                        try
                        {
                            // Exceptions from parsing or processing, such as a FormatException
                            // from int.Parse, are caught here and logged, and the receive loop
                            // goes on.
                            await processMessage(message);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error al procesar el mensaje del cliente {clientId}: {ex.Message}");
                        }
                    }

                } while (!result.CloseStatus.HasValue);

                // Cerrar la conexión WebSocket cuando el cliente se desconecta
                await webSocket.CloseAsync(result.CloseStatus.Value, result.CloseStatusDescription, CancellationToken.None);

                // Eliminar el cliente del diccionario base
                clientsByPath[path].TryRemove(clientId, out _);

                // Reached only after a clean close handshake; the catch below covers the abrupt
                // cases.
                Console.WriteLine($"Cliente WebSocket desconectado: {clientId} del path {path}");
            }
            catch (Exception ex)
            {
                // Covers receive or close failures, such as the peer dropping the connection
                // without a close frame.
                Console.WriteLine($"Error en la conexión WebSocket para el cliente {clientId}: {ex.Message}");

                // En caso de error, cerrar la conexión y remover el cliente
                clientsByPath[path].TryRemove(clientId, out _);
            }
        }

        /// <summary>
        /// One instance created when the class is first used and shared by every connection, so
        /// actions from different pages act on the same object.
        /// </summary>
        private static ZKFingerManager zkFingerManager = new ZKFingerManager();

        /// <summary>
        /// Takes a message such as "action=EnrollClient&amp;id=42". Splitting on '&amp;' gives
        /// ["action=EnrollClient", "id=42"]; Substring(7) drops "action=" and Substring(3) drops
        /// "id=". A missing key leaves its value null, and an unknown or missing action only logs.
        /// </summary>
        private static async Task ProcessRegisterClientMessageAsync(string message)
        {   
            // Dividir el mensaje en partes usando '&' como separador
            var parameters = message.Split('&');

            // Obtener el valor de "action"
            var action = parameters.FirstOrDefault(p => p.StartsWith("action="))?.Substring(7);

            // Obtener el valor de "id"
            var idString = parameters.FirstOrDefault(p => p.StartsWith("id="))?.Substring(3);

            // String comparison is exact and case-sensitive, so "opendevice" falls through to the
            // unknown-action branch.
            if (action == "OpenDevice")
            {
                // Initialize is always called right before OpenDevice here, each time this action
                // arrives.
                Console.WriteLine("Procesando abrir dispositivo");

                // Iniciar el método de inicialización y apertura de dispositivo
                zkFingerManager.Initialize();
                // Index 0 is passed as a constant, so this action always opens the first device.
                zkFingerManager.OpenDevice(0); // Indice 0 para el primer dispositivo
            }
            else if (action == "CloseDevice")
            {
                // Calls Terminate with no id; any "id=" in the message is ignored.
                Console.WriteLine("Procesando cerrar dispositivo");

                zkFingerManager.Terminate();
            }
            else if (action == "EnrollClient")
            {
                // Convertir idString a int si es necesario
                int id = Convert.ToInt32(idString);
                // If "id=" is absent, Convert.ToInt32 of a null string returns 0, so id=0 is
                // logged and passed on. A non-numeric value throws a FormatException instead.
                Console.WriteLine($"Procesando registrar cliente, id={id}");

                // Calls Enroll with the parsed id; this method sends nothing back itself.
                zkFingerManager.Enroll(id);
            }
            else if (action == "DeleteClient")
            {
                // Convertir idString a int si es necesario
                int id = Convert.ToInt32(idString);
                // Same id parsing as EnrollClient, so a missing id becomes 0.
                Console.WriteLine($"Procesando eliminar cliente, id={id}");

                // Calls DeleteClient with the parsed id; this method sends nothing back itself.
                zkFingerManager.DeleteClient(id);
            }
            else if (action == "GetClients")
            {
                // Ignores "id="; the reply is broadcast to "/get-clients/" whichever path the
                // request came from.
                await SendClientsToImport();

                // Logged after the send finishes, so a failed send skips this line.
                Console.WriteLine("Procesando enviar clientes de zkacess");
                
            }
            else if (action == "GetClient")
            {
                // Convertir idString a int si es necesario
                int id = Convert.ToInt32(idString);
                
                // The reply goes to "/register-client/", wrapped as {"client": ...}.
                await SendClientData(id);

                Console.WriteLine($"Procesando enviar cliente, id={id}");
            }
            else if (action == "GetClientsToImport")
            {
                // Convertir la cadena de IDs a una lista de enteros
                var ids = idString.Split(',').Select(int.Parse).ToList();
                // With "id=3,7,9" the list is [3, 7, 9]. A missing id makes Split throw on null,
                // and an empty item such as "3,,9" makes int.Parse throw; both are caught by the
                // handler.
                await SendClientToBulkImport(ids); // Enviar lista de IDs

                // Lists the ids that were parsed and sent.
                Console.WriteLine($"Procesando importar clientes, id={string.Join(",", ids)}");
                
            }
            else if (action == "GetClientsSuspended")
            {
                // Convertir la cadena de IDs a una lista de enteros
                var ids = idString.Split(',').Select(int.Parse).ToList();
                // Uses the same comma-separated id parsing and the same failure cases as
                // GetClientsToImport.
                await SendClientsSuspended(ids); // Enviar lista de IDs

                // Reached only when parsing and the send both succeed.
                Console.WriteLine($"Procesando obtener clientes suspendidos, id={string.Join(",", ids)}");
            }
            else if (action == "SuspendClients")
            {
                // Convertir la cadena de IDs a una lista de enteros
                var ids = idString.Split(',').Select(int.Parse).ToList();
                // Uses the same id parsing; the result is broadcast to "/suspend-clients/".
                await SendClientsSuspendedZk(ids); // Enviar lista de IDs

                // Logged after the send to "/suspend-clients/" completes.
                Console.WriteLine($"Procesando suspender clientes, id={string.Join(",", ids)}");
            }
            else if (action == "GetAllClientsToActivate")
            {
                // Convertir la cadena de IDs a una lista de enteros
                var ids = idString.Split(',').Select(int.Parse).ToList();
                // Uses the same id parsing; the result is broadcast to
                // "/get-all-clients-to-activate/".
                await SendAllClientsToActivate(ids); // Enviar lista de IDs

                // Logged after the broadcast completes.
                Console.WriteLine($"Procesando enviar todos los clientes a activar, id={string.Join(",", ids)}");
            }
            else if (action == "ActivateClients")
            {
                // Obtener el valor de "data"
                var json_data = parameters.FirstOrDefault(p => p.StartsWith("data="))?.Substring(5);

                // Because the message was split on '&', only the text between "data=" and the next
                // '&' reaches this point.
                if (!string.IsNullOrEmpty(json_data))
                {
                    // Deserialization errors are handled inside SendClientsActivatedZk, not by the
                    // handler's catch.
                    await SendClientsActivatedZk(json_data);

                    // Also printed when SendClientsActivatedZk caught an error, because that
                    // method does not rethrow.
                    Console.WriteLine($"Procesando activar clientes");
                }
                else
                {
                    // An empty or missing data value only logs; nothing is sent to the page.
                    Console.WriteLine("No se encontró el parámetro 'data' o está vacío.");
                }
            }
            else
            {
                // Nothing is sent back, so the page gets no reply for an unknown action.
                Console.WriteLine("Acción desconocida");
            }
        }

        /// <summary>
        /// Broadcasts one text message to every socket registered under the exact path key,
        /// trailing slash included. An unknown path does nothing.
        /// </summary>
        public static async Task SendMessageToPathAsync(string path, string message)
        {
            // TryGetValue returns false until some client has connected on that path, and nothing
            // is sent then.
            if (clientsByPath.TryGetValue(path, out var clients))
            {
                // ToArray takes a snapshot, so removing a failed client inside the loop, or a
                // connection or disconnection on another task, does not disturb the iteration.
                foreach (var client in clients.ToArray())
                {
                    try
                    {
                        // The same message is encoded again for each client.
                        var buffer = Encoding.UTF8.GetBytes(message);
                        var segment = new ArraySegment<byte>(buffer);

                        // Sends one complete text frame (endOfMessage true), one client after
                        // another; each send is awaited before the next starts.
                        await client.Value.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        // A failed send affects only that client; the remaining clients are still
                        // sent the message.
                        Console.WriteLine($"Error al enviar el mensaje al cliente {client.Key}: {ex.Message}");

                        // Si hay un error, eliminar al cliente del diccionario
                        clients.TryRemove(client.Key, out _);
                    }
                }
            }
        }

        /// <summary>
        /// For attempt 2 this sends {"attempt": 2} to every "/register-client/" socket.
        /// </summary>
        public static async Task SendRegisterInfoAsync(int attempt)
        {
            // The doubled braces are literal { and } in the interpolated string; the number is
            // inserted unquoted as a JSON number.
            var jsonMessage = $"{{\"attempt\": {attempt}}}";

            // Imprimir el mensaje en JSON
            Console.WriteLine(jsonMessage);

            // Enviar el mensaje en JSON
            await WebSocketServer.SendMessageToPathAsync("/register-client/", jsonMessage);
        }

        /// <summary>
        /// Takes no parameters; every "/register-client/" page gets the same fixed flag.
        /// </summary>
        public static async Task SendConflictCheckInAsync()
        {
            // Formar un mensaje JSON
            var jsonMessage = "{\"conflict\": true}";

            // Enviar el mensaje en JSON
            await WebSocketServer.SendMessageToPathAsync("/register-client/", jsonMessage);

        }

        /// <summary>
        /// Same pattern as SendConflictCheckInAsync, with a different fixed key.
        /// </summary>
        public static async Task SendFailRegisterAsync()
        {
            // Formar un mensaje JSON
            var jsonMessage = "{\"fail\": true}";

            // Enviar el mensaje en JSON
            await WebSocketServer.SendMessageToPathAsync("/register-client/", jsonMessage);
        }

        /// <summary>
        /// Fixed JSON flag, broadcast to all "/register-client/" pages.
        /// </summary>
        public static async Task SuccessRegisterAsync()
        {
            // Formar un mensaje JSON
            var jsonMessage = "{\"success_register\": true}";

            // Enviar el mensaje en JSON
            await WebSocketServer.SendMessageToPathAsync("/register-client/", jsonMessage);
        }

        /// <summary>
        /// For clientId 15 this sends {"id_client": 15} to every "/logs/" socket.
        /// </summary>
        public static async Task SendClientIdAsync(int clientId)
        {
            // Formar el json incluyendo el ID del cliente
            var jsonMessage = $"{{\"id_client\": {clientId}}}";

            // Enviar el JSON con el ID del cliente al mismo tiempo
            await WebSocketServer.SendMessageToPathAsync("/logs/", jsonMessage);
        }

        /// <summary>
        /// Goes to "/logs/", not "/register-client/", like SendClientIdAsync.
        /// </summary>
        public static async Task SendFailCheckInAsync()
        {
            // Formar un mensaje JSON
            var jsonMessage = "{\"identify_fail\": true}";

            // Enviar el mensaje en JSON
            await WebSocketServer.SendMessageToPathAsync("/logs/", jsonMessage);
        }

        /// <summary>
        /// Two steps in order: fetch the id list first, then query users filtered against that
        /// list. The serialized user list is broadcast to "/get-clients/".
        /// </summary>
        public static async Task SendClientsToImport()
        {
            // The result is passed on as-is to the second query, so the two awaits cannot run in
            // parallel.
            List<int> externalIds = await DatabaseHelper.ObtenerExternalIdsDelWebhook();
            var usuarios = await DatabaseHelper.ObtenerUsuariosNoPresentesEnExternalIdsAsync(externalIds);
            // Indented formatting adds line breaks, and the page receives them as part of the
            // message.
            string jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(usuarios, Newtonsoft.Json.Formatting.Indented);
            await SendMessageToPathAsync("/get-clients/", jsonResult);
        }

        /// <summary>
        /// If the lookup returns null, Newtonsoft serializes it as null and the page receives
        /// {"client": null}.
        /// </summary>
        public static async Task SendClientData(int id)
        {
            var usuario = await DatabaseHelper.ObtenerUsuarioPorIdAsync(id);
            string jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(usuario, Newtonsoft.Json.Formatting.Indented);
            // Built by string concatenation, so the inner value is inserted as raw JSON rather
            // than as a quoted string.
            var jsonMessage = "{\"client\": " + jsonResult + "}";
            // Enviar el mensaje en JSON
            await WebSocketServer.SendMessageToPathAsync("/register-client/", jsonMessage);
        }

        /// <summary>
        /// Sends whatever ObtenerUsuariosPorIdsAsync returns for the given ids, with no further
        /// filtering.
        /// </summary>
        public static async Task SendClientToBulkImport(List<int> ids)
        {
            // The ids arrive already parsed from the comma-separated "id=" value.
            var usuarios = await DatabaseHelper.ObtenerUsuariosPorIdsAsync(ids);
            string jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(usuarios, Newtonsoft.Json.Formatting.Indented);

            // Path key includes the trailing slash to match the registered AbsolutePath.
            await SendMessageToPathAsync("/get-clients-to-import/", jsonResult);
        }

        /// <summary>
        /// Queries by the given ids and broadcasts the serialized result to
        /// "/get-clients-suspended/".
        /// </summary>
        public static async Task SendClientsSuspended(List<int> ids)
        {   
            // The returned collection is passed straight to the serializer.
            var usuarios = await DatabaseHelper.ObtenerUsuariosSuspendidosPorIdsAsync(ids);
            string jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(usuarios, Newtonsoft.Json.Formatting.Indented);

            // Path key includes the trailing slash to match the registered AbsolutePath.
            await SendMessageToPathAsync("/get-clients-suspended/", jsonResult);
        }

        /// <summary>
        /// Queries by the given ids and broadcasts the serialized result to
        /// "/get-all-clients-to-activate/".
        /// </summary>
        public static async Task SendAllClientsToActivate(List<int> ids)
        {
            // The returned collection is passed straight to the serializer.
            var usuarios = await DatabaseHelper.ObtenerUsuariosPorActivarPorIdsAsync(ids);
            string jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(usuarios, Newtonsoft.Json.Formatting.Indented);

            // Path key includes the trailing slash to match the registered AbsolutePath.
            await SendMessageToPathAsync("/get-all-clients-to-activate/", jsonResult);
        }

        /// <summary>
        /// Unlike the other list methods, this calls SuspenderUsuariosPorIdsAsync, whose return
        /// value is serialized and broadcast.
        /// </summary>
        public static async Task SendClientsSuspendedZk(List<int> ids)
        {
            // The returned value is what the page receives, whatever its shape.
            var usuarios = await DatabaseHelper.SuspenderUsuariosPorIdsAsync(ids);
            string jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(usuarios, Newtonsoft.Json.Formatting.Indented);

            // Path key includes the trailing slash to match the registered AbsolutePath.
            await SendMessageToPathAsync("/suspend-clients/", jsonResult);
        }

        // Clase para deserializar el JSON
        public class ClientDateInfo
        {
            /// <summary>
            /// Property names match the JSON keys exactly, for example {"id": 5, "start_time":
            /// "...", "end_time": "..."}.
            /// </summary>
            public int id { get; set; }
            /// <summary>
            /// Parsed by Newtonsoft from the JSON date value.
            /// </summary>
            public DateTime start_time { get; set; }
            /// <summary>
            /// Parsed the same way as start_time.
            /// </summary>
            public DateTime end_time { get; set; }
        }

        // Método para procesar el JSON y extraer los clientes con fechas
        public static async Task SendClientsActivatedZk(string json)
        {
            // All failures are caught and logged here, so the caller logs "Procesando activar
            // clientes" even after an error.
            try
            {
                // Deserializar el JSON en una lista de objetos ClientDateInfo
                var clientsData = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ClientDateInfo>>(json);

                // Receives the deserialized list directly; it is null if the JSON text is the
                // literal null.
                var result = await DatabaseHelper.ActivarUsuariosPorIdsAsync(clientsData);
                // Serializes whatever ActivarUsuariosPorIdsAsync returns.
                string jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);

                // Nothing is sent if deserialization or the activation call throws.
                await SendMessageToPathAsync("/activate-clients/", jsonResult);
            }
            catch (Exception ex)
            {
                // Manejar los errores de deserialización
                Console.WriteLine("Error al procesar los clientes: " + ex.Message);
            }
        }
    }
}
