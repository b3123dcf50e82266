/*
 * Sends messages out in two ways: as one Server-Sent Events frame written to a caller's
 * HttpListener response, or as a JSON POST to the configured domain URL through one shared static
 * HttpClient.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

public class NotificationService
{
    private static readonly HttpClient httpClient = new HttpClient();
    private static readonly string webhookUrl = ConfigurationHelper.GetUrl("Dominio");

    public static async Task SendSseEventAsync(string message, HttpListenerResponse response)
    {
        response.ContentType = "text/event-stream";
        response.Headers.Add("Cache-Control", "no-cache");
        response.Headers.Add("Connection", "keep-alive");

        // Disposing the output stream ends the response, so each call delivers a single event.
        using (var output = response.OutputStream)
        {
            // The blank line after the data field ends the SSE event.
            string sseMessage = $"data: {message}\n\n";
            byte[] buffer = Encoding.UTF8.GetBytes(sseMessage);
            await output.WriteAsync(buffer, 0, buffer.Length);
            await output.FlushAsync();
        }
    }

    public static async Task SendPostRequestAsync(string jsonPayload)
    {
        // Any failure, including a non-success status, is only logged, so callers never see an
        // exception.
        try
        {
            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(webhookUrl, content);
            response.EnsureSuccessStatusCode();
            Console.WriteLine("Notificación al webhook enviada: " + jsonPayload);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error al enviar la notificación al webhook: {ex.Message}");
        }
    }
}
