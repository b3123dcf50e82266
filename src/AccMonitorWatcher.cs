/*
 * Polls the acc_monitor_log table once per second and forwards each new event. Start seeds the
 * shared static ultimoId from the current maximum id and starts the timer. Each tick runs
 * RevisarNuevosLogs, which reads newer rows in id order, advances ultimoId and passes each row to
 * ProcesarEventoAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

class AccMonitorWatcher
{
    private static System.Timers.Timer timer;
    private static int ultimoId = 0;

    public static void Start()
    {
        // Seeding from the current maximum means rows already in the table at start are never
        // processed; only rows logged afterwards are.
        ultimoId = ObtenerUltimoIdDeAcceso();
        timer = new System.Timers.Timer(1000); // revisa cada 1s
        timer.Elapsed += async (sender, e) =>
        {
            // Un error en una revisión no debe terminar el programa; la siguiente lo vuelve a intentar
            try
            {
                await RevisarNuevosLogs();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al revisar acc_monitor_log: " + ex.Message);
            }
        };
        timer.AutoReset = true;
        timer.Enabled = true;
    }

    private static int ObtenerUltimoIdDeAcceso()
    {
        string sql = "SELECT MAX(id) AS max_id FROM acc_monitor_log";
        var columnas = new List<(string, string)>
        {
            ("max_id", "max_id")
        };

        // .Result blocks Start until the query finishes, so the timer begins only once the
        // starting id is known.
        var resultados = plcdemo.DatabaseHelper.EjecutarConsultaAsync(
                                sqlQuery: sql,
                                columnasNecesarias: columnas
                            ).Result;

        var row = resultados.FirstOrDefault();
        // Falls back to 0 when no row comes back or max_id renders as an empty string, so polling
        // would then start from the first row.
        return row != null && row["max_id"].ToString() != "" ? Convert.ToInt32(row["max_id"]) : 0;
    }

    private static async Task RevisarNuevosLogs()
    {
        // Todos los eventos nuevos desde la última revisión, del más antiguo al más reciente
        string sqlQuery = @"SELECT id, time, pin, card_no, device_name, event_type, description 
                        FROM acc_monitor_log 
                        WHERE id > @ultimoId
                        ORDER BY id";

        var columnas = new List<(string, string)>
        {
            ("id", "id"),
            ("time", "time"),
            ("pin", "pin"),
            ("card_no", "card_no"),
            ("device_name", "device_name"),
            ("event_type", "event_type"),
            ("description", "description")
        };

        var resultados = await plcdemo.DatabaseHelper.EjecutarConsultaAsync(sqlQuery, columnas, ("@ultimoId", ultimoId));

        foreach (var resultado in resultados)
        {
            int currentId = Convert.ToInt32(resultado["id"]);

            // A row is handled only if its id exceeds ultimoId. With ultimoId 50 and rows 51 and
            // 52 returned, both are processed in order and ultimoId ends at 52.
            if (currentId > ultimoId)
            {
                ultimoId = currentId;

                Console.WriteLine($"Nuevo evento detectado en {resultado["device_name"]}: " +
                                  $"PIN={resultado["pin"]}, Tarjeta={resultado["card_no"]}, " +
                                  $"Evento={resultado["description"]}, Hora={resultado["time"]}");

                await ProcesarEventoAsync(resultado);
            }
        }
    }


    private static async Task ProcesarEventoAsync(Dictionary<string, object> evento)
    {
        // A null or non-numeric pin skips sending. A pin above 0 is sent as the client id, while 0
        // or a negative pin is reported as a failed check-in.
        if (int.TryParse(evento["pin"]?.ToString(), out int pin))
        {
            Console.WriteLine($"[LOGICA] Procesando evento -> {evento["description"]} del PIN {pin}");

            if (pin > 0)
            {
                await plcdemo.WebSocketServer.SendClientIdAsync(pin);
            }
            else
            {
                await plcdemo.WebSocketServer.SendFailCheckInAsync();
            }
        }
        else
        {
            Console.WriteLine("[LOGICA] Evento sin PIN válido, no se envía al WS.");
        }
    }
}
