using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Threading.Tasks;
using static plcdemo.WebSocketServer;
using System.Net.Http;
using Newtonsoft.Json; // Necesitarás agregar Newtonsoft.Json via NuGet

namespace plcdemo
{
    /// <summary>
    /// Reads and writes USERINFO in the Access database, renames its columns to JSON keys, and
    /// mirrors date changes to the panel.
    /// </summary>
    public static class DatabaseHelper
    {
        private static readonly string dominio = ConfigurationHelper.GetUrl("Dominio");
        private static readonly string dbPath = ConfigurationHelper.GetConfigValue("BDAccess");
        /// <summary>
        /// The Jet 4.0 OLE DB provider only loads in a 32-bit process. The path is read from
        /// configuration once, when the class is first used, and every method opens its own
        /// connection from this string.
        /// </summary>
        public static string connectionString = $@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={dbPath};";

        /// <summary>
        /// Network failures, a non-success status and malformed JSON all end in the catch and
        /// return an empty list, which callers cannot tell apart from having no ids. A JSON body of
        /// null deserializes to null instead.
        /// </summary>
        public static async Task<List<int>> ObtenerExternalIdsDelWebhook()
        {
            string webhookUrl = $@"{dominio}/clients/get-external-client-ids/";

            using (var client = new HttpClient())
            {
                try
                {
                    string response = await client.GetStringAsync(webhookUrl);
                    // The body must be a JSON array of integers.
                    return JsonConvert.DeserializeObject<List<int>>(response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error al obtener external_ids del webhook: " + ex.Message);
                    return new List<int>(); // Retornar una lista vacía en caso de error
                }
            }
        }
        public static async Task<List<Dictionary<string, object>>> ObtenerUsuariosNoPresentesEnExternalIdsAsync(List<int> externalIds)
        {
            // Columnas necesarias para la consulta con conversiones
            var columnasNecesarias = new List<(string, string)>
            {
                ("Badgenumber", "external_id"), // Badgenumber -> external_id
                ("name", "first_name"),        // name -> first_name
                ("lastname", "last_name"),      // lastname -> last_name
            };

            // Validar si la lista de external_ids está vacía
            string sqlQuery;
            // When the webhook call fails it yields an empty list, which makes this method return
            // every user in USERINFO. Ids are written as quoted text literals so they compare
            // against Badgenumber as text. The list must not be null.
            if (externalIds.Count > 0)
            {
                // Construir la consulta SQL con los external_ids
                sqlQuery = $@"SELECT Badgenumber, name, lastname FROM USERINFO WHERE Badgenumber NOT IN ({string.Join(",", externalIds.Select(id => $@"'{id}'"))})";
            }
            else
            {
                // Construir la consulta SQL sin condiciones de external_ids
                sqlQuery = $@"SELECT Badgenumber, name, lastname FROM USERINFO";
            }
            // Ejecutar la consulta y retornar los datos

            return await EjecutarConsultaAsync(sqlQuery, columnasNecesarias);
        }

        /// <summary>
        /// Returns null when no row matches or the query fails.
        /// </summary>
        public static async Task<Dictionary<string, object>> ObtenerUsuarioPorIdAsync(int id)
        {
            string sqlQuery = $"SELECT Badgenumber, name, lastname, OPHONE, email, Education FROM USERINFO WHERE Badgenumber = @id";

            // Lista de columnas necesarias con conversión de 'Badgenumber' a 'external_id' y 'name' a 'first_name'
            var columnasNecesarias = new List<(string, string)>
                {
                    ("Badgenumber", "external_id"),  // Convertir 'Badgenumber' a 'external_id'
                    ("name", "first_name"),          // Convertir 'name' a 'first_name'
                    ("lastname", "last_name"),       // Convertir 'lastname' a 'last_name'
                    ("OPHONE", "phone_number"),      // Convertir 'OPHONE' a 'phone_number'
                    ("email", "email"),              // Mantener 'email' igual
                    ("Education", "comentarios")     // Convertir 'Education' a 'comentarios'
                };

            var usuario = await EjecutarConsultaAsync(sqlQuery, columnasNecesarias, ("@id", id));

            // Retornar el primer usuario o null si no se encuentra
            return usuario.FirstOrDefault();
        }

        /// <summary>
        /// Ids are quoted as text literals, the same as in the other IN queries.
        /// </summary>
        public static async Task<List<Dictionary<string, object>>> ObtenerUsuariosPorIdsAsync(List<int> ids)
        {
            // Crear la consulta para obtener los usuarios con los ids proporcionados
            string sqlQuery = $"SELECT Badgenumber, name, lastname, OPHONE, email, Education FROM USERINFO WHERE Badgenumber IN ({string.Join(",", ids.Select(id => $"'{id}'"))})";

            // Definir las columnas necesarias para la consulta, con las conversiones de alias según lo especificado
            var columnasNecesarias = new List<(string, string)>
                {
                    ("Badgenumber", "external_id"),  // Convertir 'Badgenumber' a 'external_id'
                    ("name", "first_name"),          // Convertir 'name' a 'first_name'
                    ("lastname", "last_name"),       // Convertir 'lastname' a 'last_name'
                    ("OPHONE", "phone_number"),      // Convertir 'OPHONE' a 'phone_number'
                    ("email", "email"),              // Mantener 'email' igual
                    ("Education", "comentarios")     // Convertir 'Education' a 'comentarios'
                };

            // Ejecutar la consulta y obtener los resultados
            var usuarios = await EjecutarConsultaAsync(sqlQuery, columnasNecesarias);

            // Retornar la lista de usuarios encontrados
            return usuarios;
        }

        /// <summary>
        /// Returns rows whose acc_enddate is today or later. Date() is evaluated by the database
        /// engine and has no time part.
        /// </summary>
        public static async Task<List<Dictionary<string, object>>> ObtenerUsuariosSuspendidosPorIdsAsync(List<int> ids)
        {
            // Construir la consulta SQL para obtener usuarios cuyo Badgenumber coincida con alguno de los IDs y tengan acc_enddate >= fecha actual
            string sqlQuery = $@"SELECT Badgenumber, name, lastname, OPHONE, email, Education, acc_startdate, acc_enddate FROM USERINFO WHERE Badgenumber IN ({string.Join(",", ids.Select(id => $@"'{id}'"))}) AND acc_enddate >= Date()";

            // Columnas necesarias con conversiones de Badgenumber -> external_id, name -> first_name, etc.
            var columnasNecesarias = new List<(string, string)>
                {
                    ("Badgenumber", "external_id"),  // Convertir 'Badgenumber' a 'external_id'
                    ("name", "first_name"),          // Convertir 'name' a 'first_name'
                    ("lastname", "last_name"),       // Convertir 'lastname' a 'last_name'
                    ("OPHONE", "phone_number"),      // Convertir 'OPHONE' a 'phone_number'
                    ("email", "email"),              // Mantener 'email' igual
                    ("Education", "comentarios"),    // Convertir 'Education' a 'comentarios'
                    ("acc_startdate", "start_time"), // Convertir 'acc_startdate' a 'start_time'
                    ("acc_enddate", "end_time")      // Convertir 'acc_enddate' a 'end_time'
                };

            // Llamar al método EjecutarConsultaAsync que ejecuta la consulta
            return await EjecutarConsultaAsync(sqlQuery, columnasNecesarias);
        }
        /// <summary>
        /// Returns rows whose acc_enddate is today or earlier, so a user ending today appears here
        /// and in ObtenerUsuariosSuspendidosPorIdsAsync.
        /// </summary>
        public static async Task<List<Dictionary<string, object>>> ObtenerUsuariosPorActivarPorIdsAsync(List<int> ids)
        {
            // Construir la consulta SQL para obtener usuarios cuyo Badgenumber coincida con alguno de los IDs y tengan acc_enddate <= fecha actual
            string sqlQuery = $@"SELECT Badgenumber, name, lastname, OPHONE, email, Education, acc_startdate, acc_enddate FROM USERINFO WHERE Badgenumber IN ({string.Join(",", ids.Select(id => $@"'{id}'"))}) AND acc_enddate <= Date()";

            // Columnas necesarias con conversiones de Badgenumber -> external_id, name -> first_name, etc.
            var columnasNecesarias = new List<(string, string)>
                {
                    ("Badgenumber", "external_id"),  // Convertir 'Badgenumber' a 'external_id'
                    ("name", "first_name"),          // Convertir 'name' a 'first_name'
                    ("lastname", "last_name"),       // Convertir 'lastname' a 'last_name'
                    ("OPHONE", "phone_number"),      // Convertir 'OPHONE' a 'phone_number'
                    ("email", "email"),              // Mantener 'email' igual
                    ("Education", "comentarios"),    // Convertir 'Education' a 'comentarios'
                    ("acc_startdate", "start_time"), // Convertir 'acc_startdate' a 'start_time'
                    ("acc_enddate", "end_time")      // Convertir 'acc_enddate' a 'end_time'
                };

            // Llamar al método EjecutarConsultaAsync que ejecuta la consulta
            return await EjecutarConsultaAsync(sqlQuery, columnasNecesarias);
        }

        public static async Task<Dictionary<string, object>> SuspenderUsuariosPorIdsAsync2(List<int> ids)
        {
            // This variant only updates the database and never touches the panel.
            var fechaActual = DateTime.Now;
            var fechaSuspension = fechaActual.AddDays(-1).ToString("yyyy-MM-dd");  // Establecer la fecha de suspensión como ayer

            // Consulta SQL para actualizar la propiedad 'acc_enddate' de los usuarios cuyo Badgenumber coincide con los ids proporcionados
            string updateQuery = $@"UPDATE USERINFO SET acc_enddate = ? WHERE Badgenumber = ?";

            // Inicializar las listas para clientes suspendidas y fallidos
            var suspendedClients = new List<int>();
            var failedClients = new List<int>();

            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    foreach (var id in ids)
                    {
                        try
                        {
                            using (var updateCommand = new OleDbCommand(updateQuery, connection))
                            {
                                // Agregar los parámetros
                                updateCommand.Parameters.Add(new OleDbParameter("@end_time", OleDbType.Date)).Value = fechaSuspension;  // Establecer la fecha de suspensión
                                // OLE DB binds "?" markers by position, not by name, so the date
                                // must be added before the id. Swapping the two Add calls swaps
                                // the values.
                                updateCommand.Parameters.Add(new OleDbParameter("@badgenumber", OleDbType.Integer)).Value = id;        // Establecer el ID del usuario

                                // Ejecutar el comando de actualización
                                int rowsAffected = await updateCommand.ExecuteNonQueryAsync();

                                // A Badgenumber matching several rows still adds the id once. Zero
                                // rows counts as a failure, the same as an exception.
                                if (rowsAffected > 0)
                                {
                                    // Si se actualizó el clientes, agregarlo a la lista de clientes suspendidas
                                    suspendedClients.Add(id);
                                }
                                else
                                {
                                    // Si no se pudo actualizar, agregarlo a la lista de errores
                                    failedClients.Add(id);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error al suspender el usuario con ID {id}: {ex.Message}");
                            failedClients.Add(id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Ocurrió un error al conectar a la base de datos: " + ex.Message);
                }
            }

            // Crear el resultado JSON
            var resultado = new Dictionary<string, object>
                {
                    { "status", suspendedClients.Count > 0 ? (failedClients.Count > 0 ? "partial_success" : "success") : "failed" },
                    { "suspended_clients", suspendedClients },
                    { "failed_clients", failedClients }
                };
            return resultado;
        }

        public static async Task<Dictionary<string, object>> SuspenderUsuariosPorIdsAsync(List<int> ids)
        {
            // Taken once so the date written to the database and the one sent to the panel below
            // are the same day, even if the run crosses midnight. AddDays rolls back across month
            // and year, so a run on the 1st writes the last day of the previous month.
            var fechaActual = DateTime.Now;
            var fechaSuspension = fechaActual.AddDays(-1).ToString("yyyy-MM-dd");  // Establecer la fecha de suspensión como ayer

            // Consulta SQL para actualizar la propiedad 'acc_enddate' de los usuarios cuyo Badgenumber coincide con los ids proporcionados
            string updateQuery = $@"UPDATE USERINFO SET acc_enddate = ? WHERE Badgenumber = ?";

            // Inicializar las listas para clientes suspendidas y fallidos
            var suspendedClients = new List<int>();
            var failedClients = new List<int>();

            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    // Each id has its own try, so one failure does not stop the rest. Ids are
                    // processed in order, and a duplicate id is updated and listed twice.
                    foreach (var id in ids)
                    {
                        try
                        {
                            using (var updateCommand = new OleDbCommand(updateQuery, connection))
                            {
                                // Agregar los parámetros
                                updateCommand.Parameters.Add(new OleDbParameter("@end_time", OleDbType.Date)).Value = fechaSuspension;  // Establecer la fecha de suspensión
                                // Same positional order as the UPDATE: end date first, then the
                                // id. The id is bound with a text type, like the quoted ids in the
                                // SELECT queries.
                                updateCommand.Parameters.Add(new OleDbParameter("@badgenumber", OleDbType.VarChar)).Value = id;        // Establecer el ID del usuario

                                // Ejecutar el comando de actualización
                                int rowsAffected = await updateCommand.ExecuteNonQueryAsync();

                                if (rowsAffected > 0)
                                {
                                    // Si se actualizó el clientes, agregarlo a la lista de clientes suspendidas
                                    suspendedClients.Add(id);
                                }
                                else
                                {
                                    // Si no se pudo actualizar, agregarlo a la lista de errores
                                    failedClients.Add(id);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error al suspender el usuario con ID {id}: {ex.Message}");
                            failedClients.Add(id);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // If the connection cannot open, both lists stay empty and the result is
                    // "failed" with no failed ids listed. An empty id list gives the same result.
                    Console.WriteLine("Ocurrió un error al conectar a la base de datos: " + ex.Message);
                }
            }

            // Only ids whose database row changed are pushed to the panel. Panel errors are only
            // logged and never move an id to failed_clients.
            if (suspendedClients.Count > 0)
            {
                // The panel takes eight digits with no separators, while the database parameter
                // above uses dashes. Both come from the same day.
                string formattedEndTime = fechaActual.AddDays(-1).ToString("yyyyMMdd"); // Establecer la fecha de suspensión como ayer

                UpdateClientEndTime(suspendedClients, formattedEndTime);
            }

            // Crear el resultado JSON
            var resultado = new Dictionary<string, object>
            {
                { "status", suspendedClients.Count > 0 ? (failedClients.Count > 0 ? "partial_success" : "success") : "failed" },
                { "suspended_clients", suspendedClients },
                { "failed_clients", failedClients }
            };
            return resultado;
        }

        /// <summary>
        /// Start and end dates come from each ClientDateInfo. They are written to the database
        /// first and then to the panel, only for the ids that were activated.
        /// </summary>
        public static async Task<Dictionary<string, object>> ActivarUsuariosPorIdsAsync(List<ClientDateInfo> clientsData)
        {
            // Consulta SQL para actualizar las propiedades 'acc_startdate' y 'acc_enddate' de los usuarios cuyo Badgenumber coincide con los ids proporcionados
            string updateQuery = $@"UPDATE USERINFO SET acc_startdate = ?, acc_enddate = ? WHERE Badgenumber = ?";

            // Inicializar las listas para clientes activadas y fallidos
            var activatedClients = new List<int>();
            var failedClients = new List<int>();

            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    foreach (var client in clientsData)
                    {
                        try
                        {
                            using (var updateCommand = new OleDbCommand(updateQuery, connection))
                            {
                                // Agregar los parámetros
                                updateCommand.Parameters.Add(new OleDbParameter("@start_time", OleDbType.Date)).Value = client.start_time;
                                // Parameters follow the order of the "?" markers: start date, end
                                // date, then Badgenumber. The names given here are not used for
                                // binding.
                                updateCommand.Parameters.Add(new OleDbParameter("@end_time", OleDbType.Date)).Value = client.end_time;
                                updateCommand.Parameters.Add(new OleDbParameter("@badgenumber", OleDbType.VarChar)).Value = client.id.ToString();

                                // Ejecutar el comando de actualización
                                int rowsAffected = await updateCommand.ExecuteNonQueryAsync();

                                if (rowsAffected > 0)
                                {
                                    // Si se actualizó el clientes, agregarlo a la lista de clientes activadas
                                    activatedClients.Add(client.id);
                                }
                                else
                                {
                                    // Si no se pudo actualizar, agregarlo a la lista de errores
                                    failedClients.Add(client.id);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error al activar el usuario con ID {client.id}: {ex.Message}");
                            failedClients.Add(client.id);
                        }
                    }

                    // Actualizar la hora de entrada y salida en el panel para los clientes activados
                    UpdateClientTimes(clientsData.Where(client => activatedClients.Contains(client.id)));

                }
                catch (Exception ex)
                {
                    // This catch also receives exceptions thrown by UpdateClientTimes after the
                    // loop. Those are logged as a connection error and leave the result lists
                    // unchanged.
                    Console.WriteLine("Ocurrió un error al conectar a la base de datos: " + ex.Message);
                }
            }

            // Crear el resultado JSON
            var resultado = new Dictionary<string, object>
                {
                    { "status", activatedClients.Count > 0 ? (failedClients.Count > 0 ? "partial_success" : "success") : "failed" },
                    { "activated_clients", activatedClients },
                    { "failed_clients", failedClients }
                };
            return resultado;
        }

        /// <summary>
        /// Runs a query on a fresh connection and returns one dictionary per row, keyed by the
        /// alias of each column pair in list order.
        /// </summary>
        public static async Task<List<Dictionary<string, object>>> EjecutarConsultaAsync(string sqlQuery, List<(string colName, string alias)> columnasNecesarias, params (string paramName, object paramValue)[] parameters)
        {
            var resultados = new List<Dictionary<string, object>>();

            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                try
                {
                    await connection.OpenAsync();
                    using (OleDbCommand command = new OleDbCommand(sqlQuery, connection))
                    {
                        // Si hay parámetros, añadirlos al comando
                        if (parameters != null && parameters.Length > 0)
                        {
                            foreach (var param in parameters)
                            {
                                // A parameter is added only when its name appears in the query
                                // text, and any other is dropped silently. The ones that remain
                                // still bind by position.
                                if (sqlQuery.Contains(param.paramName))
                                {
                                    command.Parameters.AddWithValue(param.paramName, param.paramValue);
                                }
                            }
                        }
                        using (OleDbDataReader reader = (OleDbDataReader)await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                var resultado = new Dictionary<string, object>();
                                // Every column listed must be in the SELECT. A missing one throws
                                // on the first row, the catch below logs it, and the caller gets
                                // the rows read so far. Null database values come back as empty
                                // strings, never DBNull.
                                foreach (var (columnName, jsonKey) in columnasNecesarias)
                                {
                                    // Acceder a la columna original en la consulta y guardarla con su alias
                                    resultado[jsonKey] = reader[columnName] != DBNull.Value ? reader[columnName] : "";
                                }
                                resultados.Add(resultado);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // All errors end here, so callers cannot tell a failed query from one with no
                    // rows; both return an empty list.
                    Console.WriteLine("Ocurrió un error: " + ex.Message);
                }
            }

            return resultados;
        }

        /// <summary>
        /// Writes each client's start and end date to the panel as yyyyMMdd. A failed GetData or
        /// SetData is logged per client and not reported to the caller.
        /// </summary>
        public static void UpdateClientTimes(IEnumerable<ClientDateInfo> clientsData)
        {
            var zkemkeeper = ZKTecoManager.ZKTecoPanelInstance; // Instancia de ZKTecoPanel

            int idwErrorCode = 0;
            // Parámetros de GetData
            int nBufferSize = 1024 * 1024;
            // One 1 MiB buffer is reused for every client, and GetData writes into it starting at
            // buffer[0].
            byte[] buffer = new byte[nBufferSize];
            string Table = "user"; // Tabla de usuarios
            string Fields = "*"; // Obtener todos los campos
            string Filter = "";  // Se ajustará con cada cliente
            string Options = ""; // Opciones adicionales

            // Obtener la lista de IDs de los clientes
            List<int> activatedClients = clientsData.Select(client => client.id).ToList();

            foreach (var client in clientsData)
            {
                // Conjunto de filtros a utilizar en GetData
                Filter = string.Format("Pin={0}", client.id);

                // Llamar a GetData para obtener toda la información del usuario
                idwErrorCode = zkemkeeper.GetData(ref buffer[0], nBufferSize, Table, Fields, Filter, Options);

                // GetData reports success with a positive value, while SetData below also counts
                // zero as success. The buffer is decoded with the system default code page.
                if (idwErrorCode > 0)
                {
                    // Convertir el buffer a string
                    string userInfo = System.Text.Encoding.Default.GetString(buffer);
                    userInfo = userInfo.TrimEnd('\0'); // Asegurarse de que no haya basura al final del buffer

                    // Separar la información por líneas y cada línea por comas
                    string[] lines = userInfo.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 1; i < lines.Length; i++) //Always the first line is the title, so start from line 2
                    {
                        // Fields are taken by position: 1 CardNo, 2 Pin, 5 StartTime, 6 EndTime
                        // and 7 Name, so a row needs at least eight fields.
                        string[] info = lines[i].Split(',');

                        // Verificar si es un cliente activado y actualizar sus fechas
                        if (info.Length > 2 && activatedClients.Contains(int.Parse(info[2])))
                        {
                            // Actualizar start_time y end_time en los campos correspondientes
                            string updatedUserInfo = $"Pin={info[2]}\tCardNo={info[1]}\tName={info[7]}\tStartTime={client.start_time:yyyyMMdd}\tEndTime={client.end_time:yyyyMMdd}\r\n";

                            // Llamar a SetData para actualizar la información del cliente
                            idwErrorCode = zkemkeeper.SetData(Table, updatedUserInfo, Options);

                            if (idwErrorCode >= 0)
                            {
                                Console.WriteLine("Usuario " + info[2] + " actualizado exitosamente.");
                            }
                            else
                            {
                                Console.WriteLine("Error al actualizar el usuario " + info[2] + ": " + idwErrorCode.ToString());
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine($"Error al obtener los datos del usuario con Pin={client.id}: " + idwErrorCode.ToString());
                }
            }
        }
        /// <summary>
        /// Sets the panel end date for each id. An id the panel cannot return is logged and
        /// skipped.
        /// </summary>
        public static void UpdateClientEndTime(List<int> ids, string endTime)
        {
            var zkemkeeper = ZKTecoManager.ZKTecoPanelInstance; // Instancia de ZKTecoPanel

            int idwErrorCode = 0;
            // Parámetros de GetData
            int nBufferSize = 1024 * 1024;
            byte[] buffer = new byte[nBufferSize];
            string Table = "user"; // Tabla de usuarios
            string Fields = "*"; // Obtener todos los campos
            string Filter = "";  // Se ajustará con cada cliente
            string Options = ""; // Opciones adicionales

            foreach (var id in ids)
            {
                // Conjunto de filtros a utilizar en GetData
                Filter = string.Format("Pin={0}", id);

                // Llamar a GetData para obtener toda la información del usuario
                idwErrorCode = zkemkeeper.GetData(ref buffer[0], nBufferSize, Table, Fields, Filter, Options);

                if (idwErrorCode > 0)
                {
                    // Convertir el buffer a string
                    string userInfo = System.Text.Encoding.Default.GetString(buffer);
                    userInfo = userInfo.TrimEnd('\0'); // Asegurarse de que no haya basura al final del buffer

                    // Separar la información por líneas y cada línea por comas
                    string[] lines = userInfo.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 1; i < lines.Length; i++) //Always the first line is the title, so start from line 2
                    {
                        // Same field positions as in UpdateClientTimes: 1 CardNo, 2 Pin, 5
                        // StartTime, 6 EndTime, 7 Name.
                        string[] info = lines[i].Split(',');

                        // Verificar si es el usuario correcto
                        if (info.Length > 2 && int.Parse(info[2]) == id)
                        {
                            // Actualizar end_time en el campo correspondiente
                            info[6] = endTime;

                            // Actualizar la información del usuario
                            string updatedUserInfo = "Pin=" + info[2] + "\tCardNo=" + info[1] + "\tName=" + info[7] + "\tStartTime=" + info[5] + "\tEndTime=" + info[6] + "\r\n";

                            // Only EndTime changes; StartTime, CardNo and Name are written back as
                            // the panel returned them. endTime must already be in yyyyMMdd form.
                            idwErrorCode = zkemkeeper.SetData(Table, updatedUserInfo, Options);

                            if (idwErrorCode >= 0)
                            {
                                Console.WriteLine("Usuario " + info[2] + " actualizado exitosamente.");
                            }
                            else
                            {
                                Console.WriteLine("Error al actualizar el usuario " + info[2] + ": " + idwErrorCode.ToString());
                            }
                        }
                    }

                }
                else
                {
                    Console.WriteLine($"Error al obtener los datos del usuario con ID {id}: " + idwErrorCode.ToString());
                }
            }
        }
    }
}
