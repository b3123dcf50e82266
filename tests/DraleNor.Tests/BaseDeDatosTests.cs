/*
 * Sends one "action=..." message per WebSocket path and checks the JSON reply against the rows
 * that Programa seeds into zkaccess.db, panel_usuarios.txt and clientes.json. Dates are relative
 * to today: users 201, 203 and 204 end in 30 days, while 202 and 205 ended 30 days ago. That way
 * the date filters split the same way on every run. Only 204 and 205 are changed here, and no
 * other check in this class reads them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("Programa")]
public class BaseDeDatosTests
{
    private readonly Programa programa;

    public BaseDeDatosTests(Programa programa)
    {
        this.programa = programa;
    }

    /// <summary>
    /// Opens its own socket, sends one message, reads exactly one reply and closes. Each call is
    /// therefore a separate connection to the server.
    /// </summary>
    private static async Task<JToken> Pedir(string path, string mensaje)
    {
        using (var ws = await Programa.Conectar(path))
        {
            await Programa.Enviar(ws, mensaje);
            return await Programa.Recibir(ws);
        }
    }

    /// <summary>
    /// Ids are read as strings from external_id, so the comparisons below are on text, not numbers.
    /// </summary>
    private static string[] Ids(JToken usuarios) => usuarios.Select(u => (string)u["external_id"]).ToArray();

    /// <summary>
    /// Matches on the third CSV field, the Pin column. Single throws if no line or more than one
    /// line has that pin, so a missing or duplicated panel line fails the test.
    /// </summary>
    private string LineaDelPanel(string pin) =>
        File.ReadAllLines(programa.Ruta("panel_usuarios.txt")).Single(l => l.Split(',')[2] == pin);

    [Fact]
    public async Task GetClientsDevuelveLosUsuariosQueLaWebNoTiene()
    {
        // 201 is in the database but not in clientes.json, while 203 is in both. The first is
        // expected in the reply and the second is not.
        var ids = Ids(await Pedir("/get-clients/", "action=GetClients"));
        Assert.Contains("201", ids);
        Assert.DoesNotContain("203", ids);
    }

    [Fact]
    public async Task GetClientDevuelveElUsuarioONull()
    {
        var cliente = (await Pedir("/register-client/", "action=GetClient&id=201"))["client"];
        Assert.Equal("Ana", (string)cliente["first_name"]);
        Assert.Equal("ana@gym.mx", (string)cliente["email"]);
        Assert.Equal(JTokenType.Null, (await Pedir("/register-client/", "action=GetClient&id=999"))["client"].Type);
    }

    [Fact]
    public async Task GetClientsToImportDevuelveEsosUsuarios()
    {
        // The reply order is not fixed, so the ids are sorted before comparing.
        Assert.Equal(new[] { "201", "202" }, Ids(await Pedir("/get-clients-to-import/", "action=GetClientsToImport&id=201,202")).OrderBy(i => i));

        // Un mensaje sin id no cierra la conexión, y uno de más de 4096 bytes llega entero
        using (var ws = await Programa.Conectar("/get-clients-to-import/"))
        {
            // A message without an id is expected to get no reply. If it did reply, the next
            // Recibir would read that reply instead of the answer to the big message.
            await Programa.Enviar(ws, "action=GetClientsToImport");
            // Ids 1000 to 1999 joined with commas take 4999 characters. With ",201,202" and the
            // 29-character prefix, that makes 5036 bytes, which spans more than one 4096-byte
            // read. None of those ids are seeded, so only 201 and 202 come back.
            await Programa.Enviar(ws, "action=GetClientsToImport&id=" + string.Join(",", Enumerable.Range(1000, 1000)) + ",201,202");
            Assert.Equal(new[] { "201", "202" }, Ids(await Programa.Recibir(ws)).OrderBy(i => i));
        }
    }

    [Fact]
    public async Task GetClientsSuspendedDevuelveLosDeFinHoyOPosterior()
    {
        // 201 ends 30 days from today and 202 ended 30 days ago, so only 201 qualifies.
        Assert.Equal(new[] { "201" }, Ids(await Pedir("/get-clients-suspended/", "action=GetClientsSuspended&id=201,202")));
    }

    [Fact]
    public async Task GetAllClientsToActivateDevuelveLosDeFinHoyOAnterior()
    {
        // The reverse split of the same two users: only 202, whose end date has passed, is
        // returned.
        Assert.Equal(new[] { "202" }, Ids(await Pedir("/get-all-clients-to-activate/", "action=GetAllClientsToActivate&id=201,202")));
    }

    [Fact]
    public async Task SuspendClientsPoneAyerEnLaBaseYEnElPanel()
    {
        // 204 exists and 999 does not, so the result is partial. Each id lands in its own list as
        // an integer.
        var resultado = await Pedir("/suspend-clients/", "action=SuspendClients&id=204,999");
        Assert.Equal("partial_success", (string)resultado["status"]);
        Assert.Equal(new[] { 204 }, resultado["suspended_clients"].Values<int>());
        Assert.Equal(new[] { 999 }, resultado["failed_clients"].Values<int>());

        var ayer = DateTime.Today.AddDays(-1);
        // The expected end date is yesterday, both in the database and in the panel line. In the
        // panel line the date is written yyyyMMdd, and UID, card, start date and name stay as
        // seeded.
        Assert.Equal(ayer, programa.Sql("SELECT acc_enddate FROM USERINFO WHERE Badgenumber = '204'"));
        Assert.Equal($"2,444,204,,1,20250101,{ayer:yyyyMMdd},Dario,0", LineaDelPanel("204"));
    }

    [Fact]
    public async Task ActivateClientsPoneLasFechasEnLaBaseYEnElPanel()
    {
        using (var ws = await Programa.Conectar("/activate-clients/"))
        {
            int marca = programa.Marca();
            await Programa.Enviar(ws, "action=ActivateClients");
            // A missing data parameter is expected only to be logged. The same socket is reused
            // right after, so the connection must survive it.
            await programa.EsperarSalida("No se encontró el parámetro 'data' o está vacío.", marca);

            // data carries a JSON array of objects with id, start_time and end_time. 205 was
            // seeded with a past end date.
            await Programa.Enviar(ws, "action=ActivateClients&data=[{\"id\":205,\"start_time\":\"2026-12-01\",\"end_time\":\"2027-06-30\"}]");
            var resultado = await Programa.Recibir(ws);
            Assert.Equal("success", (string)resultado["status"]);
            Assert.Equal(new[] { 205 }, resultado["activated_clients"].Values<int>());
        }
        // Concatenating with || returns both dates as one scalar, which the shared Sql helper can
        // read. The dates stay in yyyy-MM-dd form.
        Assert.Equal("2026-12-01|2027-06-30", programa.Sql("SELECT acc_startdate || '|' || acc_enddate FROM USERINFO WHERE Badgenumber = '205'"));
        Assert.Equal("3,555,205,,1,20261201,20270630,Eva,0", LineaDelPanel("205"));
    }

    [Fact]
    public async Task MonitorDeAccesosAvisaCadaEntradaNueva()
    {
        // Rows inserted straight into acc_monitor_log are expected to reach /logs/. Pin 201 gives
        // id_client 201, and pin '0' with event 27 gives identify_fail true, in insertion order.
        using (var logs = await Programa.Conectar("/logs/"))
        {
            // Dos accesos en la misma revisión llegan los dos, en orden
            programa.Sql("INSERT INTO acc_monitor_log (time, pin, card_no, device_name, event_type, description) VALUES (datetime('now'), '201', '111', 'C3-100', 0, 'Apertura normal')," +
                "(datetime('now'), '0', '', 'C3-100', 27, 'Usuario no registrado')");
            Assert.Equal(201, (int)(await Programa.Recibir(logs))["id_client"]);
            Assert.True((bool)(await Programa.Recibir(logs))["identify_fail"]);

            int marca = programa.Marca();
            // An empty pin is expected to send nothing on /logs/ and only write the log line
            // awaited below.
            programa.Sql("INSERT INTO acc_monitor_log (time, pin, card_no, device_name, event_type, description) VALUES (datetime('now'), '', '999', 'C3-100', 27, 'Tarjeta no registrada')");
            await programa.EsperarSalida("[LOGICA] Evento sin PIN válido, no se envía al WS.", marca);
        }
    }
}
