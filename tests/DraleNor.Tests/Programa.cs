/*
 * Shared fixture for the "Programa" test collection, created once. It builds a fresh temp work
 * folder with zkaccess.db (the stubs/access.sql script plus five USERINFO rows),
 * panel_usuarios.txt, clientes.json and an empty huellas folder. It then starts python3 dominio.py
 * and mono DraleNor.exe with that folder as the working directory and blocks until "Conectado al
 * panel" appears. The stdout of both processes feeds one buffer, which Marca and EsperarSalida
 * search. Dispose kills both processes and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

// Arranca DraleNor.exe como lo hace el README: en una carpeta de trabajo nueva con la base, el archivo
// del panel y la carpeta de huellas, y con el sustituto de la aplicación web escuchando en "Dominio".
public class Programa : IDisposable
{
    public static readonly string Hoy = DateTime.Today.ToString("yyyy-MM-dd");
    /// <summary>
    /// A GUID in "N" format is 32 hex digits, so each fixture gets its own folder under the temp
    /// path.
    /// </summary>
    public readonly string Carpeta = Path.Combine(Path.GetTempPath(), "dralenor-" + Guid.NewGuid().ToString("N"));
    private readonly StringBuilder salida = new StringBuilder();
    private readonly Process dominio, app;

    public Programa()
    {
        string raiz = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(raiz, "stubs", "access.sql"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/'));
        Directory.CreateDirectory(Path.Combine(Carpeta, "huellas"));

        // Dates 30 days before and after today keep each user on the same side of "today" on any
        // run.
        string futuro = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), pasado = DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd");
        // The script and the inserts run in one call. Because the connection has no FailIfMissing,
        // this call creates zkaccess.db, which must exist before the program opens it.
        Sql(File.ReadAllText(Path.Combine(raiz, "stubs", "access.sql")) +
            $"INSERT INTO USERINFO VALUES ('201','Ana','Lopez','555','ana@gym.mx','','2026-01-01','{futuro}')," +
            $"('202','Beto','Ruiz','','','','2025-01-01','{pasado}'),('203','Carla','Diaz','','','','2025-01-01','{futuro}')," +
            $"('204','Dario','Paz','','','','2025-01-01','{futuro}'),('205','Eva','Sol','','','','2025-01-01','{pasado}');");
        // A header line followed by three users. Pin is the third column, which LineaDelPanel
        // reads, and 203 is left out of the panel.
        File.WriteAllText(Path.Combine(Carpeta, "panel_usuarios.txt"), "UID,CardNo,Pin,Password,Group,StartTime,EndTime,Name,SuperAuthorize\r\n" +
            "1,111,201,,1,20260101,20270101,Ana,0\r\n2,444,204,,1,20250101,20270101,Dario,0\r\n3,555,205,,1,20250101,20250201,Eva,0\r\n");
        File.WriteAllText(Path.Combine(Carpeta, "clientes.json"), "[{\"id\": 203, \"name\": \"Carla\"}," +
            $"{{\"id\": 301, \"name\": \"Hugo\", \"fingerprint\": \"{Huella("dedo-301")}\"}}, {{\"id\": 305, \"name\": \"Ines\", \"fingerprint\": \"{Huella("dedo-305")}\"}}]");

        // The listening port is taken from the Dominio URL, and clientes.json is passed relative
        // to the working directory Carpeta.
        dominio = Iniciar("python3", $"\"{Path.Combine(raiz, "stubs", "dominio.py")}\" clientes.json {new Uri(ConfigurationHelper.GetUrl("Dominio")).Port}");
        app = Iniciar("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DraleNor.exe")}\"");
        // Blocks the constructor for up to 30 s. If the line never shows, the fixture fails
        // through Assert.Fail with the whole output.
        EsperarSalida("Conectado al panel", 0).Wait();
    }

    private Process Iniciar(string programa, string argumentos)
    {
        var proceso = new Process { StartInfo = new ProcessStartInfo(programa, argumentos) { WorkingDirectory = Carpeta, UseShellExecute = false, RedirectStandardOutput = true } };
        // The handler runs on other threads and both processes share this builder, hence the lock.
        // A null Data at end of stream appends an empty line.
        proceso.OutputDataReceived += (s, e) => { lock (salida) salida.AppendLine(e.Data); };
        proceso.Start();
        proceso.BeginOutputReadLine();
        return proceso;
    }

    /// <summary>
    /// Base64 of the ASCII name, for example "dedo-301" becomes "ZGVkby0zMDE=". The same function
    /// builds the seeded prints and the expected ones.
    /// </summary>
    public static string Huella(string dedo) => Convert.ToBase64String(Encoding.ASCII.GetBytes(dedo));

    public string Ruta(string archivo) => Path.Combine(Carpeta, archivo);

    // Ejecuta SQL en la base de ZKAccess sustituta y devuelve el primer valor
    public object Sql(string sql)
    {
        using (var conexion = new SqliteConnection($"Data Source={Ruta("zkaccess.db")}"))
        {
            conexion.Open();
            // ExecuteScalar returns the first column of the first row, or null for scripts with no
            // result set, such as inserts.
            return new SqliteCommand(sql, conexion).ExecuteScalar();
        }
    }

    // Poner un dedo en el lector sustituto: un archivo nuevo en la carpeta de huellas
    public void Presionar(string dedo)
    {
        string temporal = Ruta(Guid.NewGuid().ToString("N"));
        File.WriteAllText(temporal, dedo);
        // The file is written under another name in Carpeta and then moved into huellas, so the
        // folder never holds a partly written file.
        File.Move(temporal, Path.Combine(Carpeta, "huellas", Path.GetFileName(temporal)));
    }

    public int Marca()
    {
        // The mark is a character offset into the shared output, which only grows, so a later
        // search starting from it stays in range.
        lock (salida) return salida.Length;
    }

    // Espera a que el programa escriba el texto en su salida después de la marca
    public async Task EsperarSalida(string texto, int desde)
    {
        // 300 rounds of 100 ms give a 30 s limit. The ordinal search starts at desde, so text
        // written before the mark is ignored.
        for (int i = 0; i < 300; i++)
        {
            lock (salida)
                if (salida.ToString().IndexOf(texto, desde, StringComparison.Ordinal) >= 0) return;
            await Task.Delay(100);
        }
        lock (salida) Assert.Fail($"No apareció \"{texto}\" en la salida:\n{salida}");
    }

    public static async Task<ClientWebSocket> Conectar(string path, string origen = null)
    {
        var ws = new ClientWebSocket();
        if (origen != null) ws.Options.SetRequestHeader("Origin", origen);
        // El ConnectAsync de Mono no atiende su CancellationToken: si el servidor ya no acepta, falla a los 30 s
        var conectar = ws.ConnectAsync(new Uri($"ws://127.0.0.1:{ConfigurationHelper.GetConfigValue("Puerto")}{path}"), CancellationToken.None);
        // WhenAny against a 30 s delay bounds the wait. Awaiting conectar again rethrows its own
        // failure.
        if (await Task.WhenAny(conectar, Task.Delay(30000)) != conectar) throw new TimeoutException("El servidor no aceptó el WebSocket");
        await conectar;
        return ws;
    }

    public static Task Enviar(ClientWebSocket ws, string mensaje) =>
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(mensaje)), WebSocketMessageType.Text, true, CancellationToken.None);

    public static async Task<JToken> Recibir(ClientWebSocket ws)
    {
        var buffer = new byte[65536];
        int total = 0;
        WebSocketReceiveResult resultado;
        using (var tiempo = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
        {
            do
            {
                // Appends fragments into one 64 KiB buffer until EndOfMessage, so a reply must fit
                // in 65536 bytes. A single 30 s token covers the whole message.
                resultado = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, total, buffer.Length - total), tiempo.Token);
                total += resultado.Count;
            } while (!resultado.EndOfMessage);
        }
        return JToken.Parse(Encoding.UTF8.GetString(buffer, 0, total));
    }

    public void Dispose()
    {
        app.Kill();
        dominio.Kill();
        // Both processes are killed first because they run in Carpeta and may hold files there
        // open.
        Directory.Delete(Carpeta, true);
    }
}

/// <summary>
/// Binds the collection name to the fixture. xUnit creates one Programa for every class marked
/// [Collection("Programa")], runs those classes one after another and disposes the fixture after
/// the last one.
/// </summary>
[CollectionDefinition("Programa")]
public class ProgramaCollection : ICollectionFixture<Programa> { }
