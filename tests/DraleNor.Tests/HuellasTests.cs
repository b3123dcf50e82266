/*
 * Tests the fingerprint reader through /register-client/ actions, while identification results
 * arrive on a separate /logs/ socket. A finger press is simulated by Programa.Presionar, which
 * drops a file holding the finger's name into the huellas folder. Prints are Programa.Huella of
 * that name. clientes.json seeds 301 and 305 with "dedo-301" and "dedo-305", so those presses
 * identify, and enrollment replies come back on the /register-client/ socket.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("Programa")]
public class HuellasTests
{
    private readonly Programa programa;

    public HuellasTests(Programa programa)
    {
        this.programa = programa;
    }

    [Fact]
    public async Task AbrirCargaLasHuellasDeLaWebYCerrarDetieneElLector()
    {
        using (var ws = await Programa.Conectar("/register-client/"))
        using (var logs = await Programa.Conectar("/logs/"))
        {
            await Programa.Enviar(ws, "action=OpenDevice");
            programa.Presionar("dedo-301");
            // dedo-301 matches client 301's seeded print, so identification reports that id.
            Assert.Equal(301, (int)(await Programa.Recibir(logs))["id_client"]);

            int marca = programa.Marca();
            await Programa.Enviar(ws, "action=CloseDevice");
            await programa.EsperarSalida("Lector de huellas cerrado", marca);
            // After CloseDevice, a press is expected to stay unread. After one second exactly one
            // file remains in huellas. It is deleted so later tests start with an empty folder.
            programa.Presionar("dedo-301");
            await Task.Delay(1000);
            string[] sinLeer = Directory.GetFiles(programa.Ruta("huellas"));
            Assert.Single(sinLeer);
            File.Delete(sinLeer[0]);
        }
    }

    [Fact]
    public async Task RegistrarTresPulsacionesGuardaLaHuellaEnLaWeb()
    {
        using (var ws = await Programa.Conectar("/register-client/"))
        {
            await Programa.Enviar(ws, "action=OpenDevice");
            await Programa.Enviar(ws, "action=EnrollClient&id=302");
            // Three presses of the same finger are expected to return attempt 1, 2 and 3 in turn,
            // followed by a separate success_register message.
            for (int intento = 1; intento <= 3; intento++)
            {
                programa.Presionar("dedo-302");
                Assert.Equal(intento, (int)(await Programa.Recibir(ws))["attempt"]);
            }
            Assert.True((bool)(await Programa.Recibir(ws))["success_register"]);
        }

        using (var http = new HttpClient())
        {
            // Polls the HTTP service up to 50 times, 100 ms apart, about 5 s in all. The test runs
            // on even if "302" never appears, and the First call below then throws. Contains
            // checks the raw text, so any "302" substring ends the wait.
            for (int i = 0; i < 50 && !(await ClientesConHuella(http)).Contains("302"); i++) await Task.Delay(100);
            var cliente = JArray.Parse(await ClientesConHuella(http)).First(c => (int)c["id"] == 302);
            Assert.Equal(Programa.Huella("dedo-302"), (string)cliente["fingerprint"]);
        }
    }

    /// <summary>
    /// The Dominio URL points at the process that Programa starts from dominio.py on that URL's
    /// port.
    /// </summary>
    private static Task<string> ClientesConHuella(HttpClient http) =>
        http.GetStringAsync(ConfigurationHelper.GetUrl("Dominio") + "/clients/get-clients-turnstile/");

    [Fact]
    public async Task RegistroTerminaConDedoYaRegistradoOConDedoDistinto()
    {
        using (var ws = await Programa.Conectar("/register-client/"))
        {
            await Programa.Enviar(ws, "action=OpenDevice");
            await Programa.Enviar(ws, "action=EnrollClient&id=303");
            // dedo-301 already belongs to client 301, so enrolling it for 303 is expected to end
            // at once with conflict.
            programa.Presionar("dedo-301");
            Assert.True((bool)(await Programa.Recibir(ws))["conflict"]);

            await Programa.Enviar(ws, "action=EnrollClient&id=304");
            programa.Presionar("indice-304");
            Assert.Equal(1, (int)(await Programa.Recibir(ws))["attempt"]);
            // A first press gives attempt 1. A different finger on the second press is expected to
            // end the enrollment with fail.
            programa.Presionar("pulgar-304");
            Assert.True((bool)(await Programa.Recibir(ws))["fail"]);
        }
    }

    [Fact]
    public async Task DedoDesconocidoNoSeIdentifica()
    {
        using (var ws = await Programa.Conectar("/register-client/"))
        using (var logs = await Programa.Conectar("/logs/"))
        {
            await Programa.Enviar(ws, "action=OpenDevice");
            // No client in clientes.json has this print, so the press is expected to be reported
            // as an identification failure.
            programa.Presionar("dedo-nadie");
            Assert.True((bool)(await Programa.Recibir(logs))["identify_fail"]);
        }
    }

    [Fact]
    public async Task EliminarClienteQuitaSuHuella()
    {
        using (var ws = await Programa.Conectar("/register-client/"))
        using (var logs = await Programa.Conectar("/logs/"))
        {
            int marca = programa.Marca();
            await Programa.Enviar(ws, "action=OpenDevice");
            await Programa.Enviar(ws, "action=DeleteClient&id=305");
            // Waiting for the output line makes sure the deletion has happened before the press.
            // After that, 305's seeded print no longer identifies.
            await programa.EsperarSalida("Huella del cliente 305 eliminada", marca);
            programa.Presionar("dedo-305");
            Assert.True((bool)(await Programa.Recibir(logs))["identify_fail"]);
        }
    }
}
