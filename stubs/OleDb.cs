// Sustituto del motor Jet y su proveedor OleDb (Microsoft.Jet.OLEDB.4.0), que estas máquinas no pueden
// tener (en Mono, OleDbConnection.Open lanza NotImplementedException). Solo las clases y miembros de
// System.Data.OleDb que DatabaseHelper llama; el SQL pasa a SQLite (Mono.Data.Sqlite) sobre el
// archivo que nombra el "Data Source" de la cadena de conexión. El "SELECT TOP n" de Jet se vuelve LIMIT n.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType { Integer, VarChar, Date }

    public class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection Conexion;

        public OleDbConnection(string connectionString)
        {
            string archivo = Regex.Match(connectionString, @"Data Source=([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value;
            Conexion = new SqliteConnection($"Data Source={archivo};FailIfMissing=True");
        }

        public Task OpenAsync() => Conexion.OpenAsync();

        public void Dispose() => Conexion.Dispose();
    }

    public class OleDbParameter
    {
        public string ParameterName { get; }
        public OleDbType? OleDbType { get; }
        public object Value { get; set; }

        public OleDbParameter(string name, OleDbType dataType)
        {
            ParameterName = name;
            OleDbType = dataType;
        }

        internal OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        // Valor como lo guarda Jet: las fechas sin hora quedan "yyyy-MM-dd", comparables con Date()
        internal object ValorSqlite()
        {
            switch (OleDbType)
            {
                case Data.OleDb.OleDbType.Integer: return Convert.ToInt32(Value);
                case Data.OleDb.OleDbType.VarChar: return Convert.ToString(Value);
                case Data.OleDb.OleDbType.Date:
                    var fecha = Convert.ToDateTime(Value);
                    return fecha.ToString(fecha.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss");
                default: return Value ?? DBNull.Value;
            }
        }
    }

    public class OleDbParameterCollection : List<OleDbParameter>
    {
        public new OleDbParameter Add(OleDbParameter parameter)
        {
            base.Add(parameter);
            return parameter;
        }

        public OleDbParameter AddWithValue(string parameterName, object value) => Add(new OleDbParameter(parameterName, value));
    }

    public class OleDbCommand : IDisposable
    {
        private readonly SqliteCommand comando;
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            var top = Regex.Match(cmdText, @"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                cmdText = "SELECT " + cmdText.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            }
            comando = new SqliteCommand(cmdText, connection.Conexion);
        }

        // Jet enlaza los parámetros por posición: con "?" van sin nombre; con "@nombre", por su nombre
        private void PasarParametros()
        {
            bool posicional = comando.CommandText.Contains("?");
            foreach (var parametro in Parameters)
            {
                comando.Parameters.Add(new SqliteParameter(posicional ? null : parametro.ParameterName, parametro.ValorSqlite()));
            }
        }

        public async Task<int> ExecuteNonQueryAsync()
        {
            PasarParametros();
            return await comando.ExecuteNonQueryAsync();
        }

        public async Task<OleDbDataReader> ExecuteReaderAsync()
        {
            PasarParametros();
            return new OleDbDataReader(await comando.ExecuteReaderAsync());
        }

        public void Dispose() => comando.Dispose();
    }

    public class OleDbDataReader : IDisposable
    {
        private readonly Common.DbDataReader lector;

        internal OleDbDataReader(Common.DbDataReader lector)
        {
            this.lector = lector;
        }

        public Task<bool> ReadAsync() => lector.ReadAsync();

        public object this[string name] => lector[name];

        public void Dispose() => lector.Dispose();
    }
}
