/*
 * Runs startup checks against the program that the shared "Programa" fixture started. It covers a
 * WebSocket handshake with no key, Origin handling, an in-process panel user lookup, and an
 * unknown action next to a plain HTTP request. Output checks take a mark first and search only the
 * text written after it, so lines left by earlier tests cannot satisfy them.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using plcdemo;
using Xunit;

[Collection("Programa")]
public class ArranqueTests
{
    private readonly Programa programa;

    public ArranqueTests(Programa programa)
    {
        this.programa = programa;
    }

    [Fact]
    public async Task ArrancaConElPanelYAceptaWebSockets()
    {
        // Un saludo sin Sec-WebSocket-Key no detiene el servidor
        int marca = programa.Marca();
        // The mark is taken before connecting, so only what the server writes after this point
        // counts.
        using (var tcp = new TcpClient("127.0.0.1", int.Parse(ConfigurationHelper.GetConfigValue("Puerto"))))
        {
            // Upgrade is present but Sec-WebSocket-Key is not, so AcceptWebSocketAsync throws. The
            // connections opened below then show that the server kept accepting.
            var saludo = Encoding.ASCII.GetBytes("GET /logs/ HTTP/1.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n\r\n");
            tcp.GetStream().Write(saludo, 0, saludo.Length);
            await programa.EsperarSalida("Error en el saludo WebSocket", marca);
        }

        // Una página de la aplicación web puede abrir el WebSocket; una de otro sitio no
        using (var ws = await Programa.Conectar("/logs/", ConfigurationHelper.GetUrl("Dominio")))
        {
            Assert.Equal(WebSocketState.Open, ws.State);
        }
        // ThrowsAnyAsync accepts any exception type, including the TimeoutException that Conectar
        // throws when the upgrade never completes.
        await Assert.ThrowsAnyAsync<System.Exception>(() => Programa.Conectar("/logs/", "http://otro.example"));

        using (var ws = await Programa.Conectar("/logs/"))
        {
            Assert.Equal(WebSocketState.Open, ws.State);
        }

        System.Environment.SetEnvironmentVariable("PLCOMMPRO_USUARIOS", programa.Ruta("panel_usuarios.txt"));
        var buffer = new byte[4096];
        // Pin 204 was seeded as "2,444,204,,1,20250101,20270101,Dario,0" after a header line, so
        // one row is expected, starting after a CRLF. The check covers only the prefix, so it
        // still holds after SuspendClients rewrites that line's end date.
        int usuarios = new ZKTecoPanel().GetData(ref buffer[0], buffer.Length, "user", "*", "Pin=204", "");
        Assert.Equal(1, usuarios);
        Assert.Contains("\r\n2,444,204,", Encoding.UTF8.GetString(buffer));
    }

    [Fact]
    public async Task AccionDesconocidaSeRegistraYPeticionHttpRecibe400()
    {
        int marca = programa.Marca();
        using (var ws = await Programa.Conectar("/register-client/"))
        {
            await Programa.Enviar(ws, "action=Volar&id=1");
            await programa.EsperarSalida("Acción desconocida", marca);
        }

        using (var http = new HttpClient())
        {
            // A plain GET with no Upgrade header on a WebSocket path is expected to get 400.
            var respuesta = await http.GetAsync($"http://127.0.0.1:{ConfigurationHelper.GetConfigValue("Puerto")}/get-clients/");
            Assert.Equal(HttpStatusCode.BadRequest, respuesta.StatusCode);
        }
    }
}
