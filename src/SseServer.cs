/*
 * Serves Server-Sent Events on a loopback HttpListener and broadcasts small JSON messages to every
 * open connection. StartServer answers CORS preflight requests itself. For every other request it
 * keeps the response open, stores it in the shared clients dictionary under a fresh GUID and
 * starts a keep-alive loop for it. The public Send helpers build a JSON string and pass it to
 * SendSseEventAsync, which writes it to each stored response. A write failure, from either a
 * keep-alive or a broadcast, removes that client and closes its response.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading.Tasks;

class SseServer
{
    private static readonly ConcurrentDictionary<string, HttpListenerResponse> clients = new ConcurrentDictionary<string, HttpListenerResponse>();

    public static async Task StartServer()
    {
        var httpListener = new HttpListener();
        httpListener.Prefixes.Add("http://127.0.0.1:8886/sse/");
        httpListener.Start();
        Console.WriteLine("Escuchando en http://127.0.0.1:8886/");

        // Runs for the life of the process. Only registration happens here, so accepting the next
        // request does not wait on earlier connections.
        while (true)
        {
            var context = await httpListener.GetContextAsync();
            var request = context.Request;
            var response = context.Response;

            if (request.HttpMethod == "OPTIONS")
            {
                HandleOptionsRequest(response);
            }
            else
            {
                response.Headers.Add("Access-Control-Allow-Origin", "*");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
                response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                response.Headers.Add("Access-Control-Allow-Private-Network", "true");
                response.ContentType = "text/event-stream";
                response.Headers.Add("Cache-Control", "no-cache");
                response.Headers.Add("Connection", "keep-alive");

                var clientId = Guid.NewGuid().ToString();
                // The response is not closed here. It stays in the dictionary as an open stream
                // until a later write to it fails.
                clients[clientId] = response;

                // Manejar comentarios de keep-alive
                _ = Task.Run(() => KeepConnectionAlive(response, clientId));
            }
        }
    }

    private static void HandleOptionsRequest(HttpListenerResponse response)
    {
        response.Headers.Add("Access-Control-Allow-Origin", "*");
        response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
        response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        response.Headers.Add("Access-Control-Allow-Private-Network", "true");
        response.StatusCode = 200;
        // Preflight responses are closed right away and never added to clients.
        response.Close();
    }

    private static async Task KeepConnectionAlive(HttpListenerResponse response, string clientId)
    {
        try
        {
            while (true)
            {
                // The delay comes before the first write, so a new client receives its first
                // keep-alive after 10 seconds.
                await Task.Delay(10000); // Mantener la conexión viva cada 10 segundos
                await SendSseCommentAsync(response, "keep-alive");
            }
        }
        catch (Exception)
        {
            // Si hay un error, eliminamos al cliente de la lista
            clients.TryRemove(clientId, out _);
            response.Close();
        }
    }

    public static async Task SendSseEventAsync(string message)
    {
        // ToArray takes a snapshot, so clients added or removed by other tasks during the
        // broadcast do not affect this loop.
        var clientsList = clients.ToArray();
        foreach (var client in clientsList)
        {
            try
            {
                await SendSseMessageAsync(client.Value, message);
            }
            catch (Exception)
            {
                // Si hay un error, eliminamos al cliente de la lista
                clients.TryRemove(client.Key, out _);
                client.Value.Close();
            }
        }
    }

    private static async Task SendSseMessageAsync(HttpListenerResponse response, string message)
    {
        if (!response.OutputStream.CanWrite)
        {
            // Throwing here lets the caller's catch remove and close the client, as with any other
            // write failure.
            throw new InvalidOperationException("La conexión no está disponible.");
        }

        // In the SSE format, a data line followed by a blank line forms one event. For example,
        // "hi" is sent as "data: hi" followed by two newlines.
        string sseMessage = $"data: {message}\n\n";
        byte[] buffer = Encoding.UTF8.GetBytes(sseMessage);
        await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
        await response.OutputStream.FlushAsync();
    }

    private static async Task SendSseCommentAsync(HttpListenerResponse response, string comment)
    {
        if (!response.OutputStream.CanWrite)
        {
            throw new InvalidOperationException("La conexión no está disponible.");
        }

        // EventSource clients ignore lines that start with a colon, so this keeps the connection
        // active without producing an event.
        string sseComment = $": {comment}\n\n";
        byte[] buffer = Encoding.UTF8.GetBytes(sseComment);
        await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
        await response.OutputStream.FlushAsync();
    }

    public static async Task SendClientIdAsync(int clientId)
    {
        // Doubled braces are literal braces in the interpolated string, so clientId 42 yields
        // {"id_client": 42}.
        string jsonMessage = $"{{\"id_client\": {clientId}}}";
        await SendSseEventAsync(jsonMessage);
    }

    public static async Task SendFailCheckInAsync()
    {
        string jsonMessage = "{\"identify_fail\": true}";
        await SendSseEventAsync(jsonMessage);
    }

    public static async Task SuccessRegisterAsync()
    {
        string jsonMessage = "{\"success_register\": true}";
        await SendSseEventAsync(jsonMessage);
    }

    public static async Task SendRegisterInfoAsync(int attempt)
    {
        string jsonMessage = $"{{\"attempt\": {attempt}}}";
        await SendSseEventAsync(jsonMessage);
    }

    public static async Task SendConflictCheckInAsync()
    {
        string jsonMessage = "{\"conflict\": true}";
        await SendSseEventAsync(jsonMessage);
    }
}
