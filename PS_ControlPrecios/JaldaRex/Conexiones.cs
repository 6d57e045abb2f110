/*
 * Routes database access to MySQL or SQL Server through static helpers. Conexion stores the
 * caller's connection string in shared static connections and records the engine type in sTipo.
 * The query, scalar and execute helpers then build commands from that state: for MySQL they open
 * their own connection from the stored string, for SQL Server they use the single shared
 * connection. Some helpers choose the engine from sTipo and others from the DataBaseType
 * application setting, so the two must agree. Most catch blocks keep the error text in
 * sMensajeDeError and then either rethrow or return a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Data.Common;

namespace JaldaRex
{
    static class Conexiones
    {
        #region VARIABLES

        public static string sCadenaDeConexionGlobal = "";
        /// <summary>
        /// Holds the text of the latest caught error; each failure overwrites it and successes
        /// never clear it.
        /// </summary>
        public static string sMensajeDeError = "";
        /// <summary>
        /// Set only by Conexion, to "MySQL" or "MSSQL". While it is still empty, abreConexion does
        /// nothing and both ejecuta and stringValor take the SQL Server path.
        /// </summary>
        private static string sTipo = "";

        private static DbConnection conexionMySQL = new OdbcConnection();
        /// <summary>
        /// Only its ConnectionString is used; every MySQL helper creates, opens and disposes a
        /// fresh connection from it.
        /// </summary>
        private static MySqlConnection cxnMySQL = new MySqlConnection();
        /// <summary>
        /// The one SQL Server connection used by all SQL Server calls, so concurrent callers share
        /// its open or closed state.
        /// </summary>
        private static SqlConnection conexionMSSQL = new SqlConnection();
        /// <summary>
        /// Per-thread, so EjecutaSentencia reads back the row count that ejecuta or Guarda wrote on
        /// the same thread, and a statement on another thread cannot replace it in between.
        /// </summary>
        [ThreadStatic]
        private static int iRegistrosAfectadosEjecuta;

        #endregion

        #region ENCONEXIONES

        /// <summary>
        /// Any string not starting with the six characters "Server" is treated as MySQL. A string
        /// shorter than six characters makes Substring throw ArgumentOutOfRangeException, and a
        /// null string throws NullReferenceException.
        /// </summary>
        public static void Conexion(string sCadenaDeConexion)
        {
            if (sCadenaDeConexion.Substring(0, 6) != "Server")
            {
                cxnMySQL.ConnectionString = sCadenaDeConexion;
                sTipo = "MySQL";
            }
            else
            {
                conexionMSSQL.ConnectionString = sCadenaDeConexion;
                sTipo = "MSSQL";
            }
        }

        /// <summary>
        /// Doubles single quotes for literal embedding, so it's becomes it''s; for MySQL it also
        /// doubles backslashes, so a\b becomes a\\b. A null value is returned unchanged.
        /// </summary>
        public static string EscaparValor(string sValor)
        {
            if (sValor == null)
            {
                return sValor;
            }

            string sResultado = sValor.Replace("'", "''");

            if (sTipo == "MySQL")
            {
                sResultado = sResultado.Replace("\\", "\\\\");
            }

            return sResultado;
        }

        /// <summary>
        /// Classifies by prefix: a Jet OLE DB provider string gives 2, a string starting with
        /// "DSN=" or "Data" gives 4, and anything else gives 3. These codes match the cases of
        /// ManejadorSeleccionado and Formatos.GenerarFecha.
        /// </summary>
        public static byte DevuelveManejadorBaseDeDatos(string sCadenaDeConexion)
        {
            byte bytManejadorBaseDeDatos = 0;

            if (sCadenaDeConexion.StartsWith("Provider=Microsoft.Jet.OLEDB"))
            {
                bytManejadorBaseDeDatos = 2;                //ACCESS.
            }
            else
            {
                if (sCadenaDeConexion.StartsWith("DSN=") || sCadenaDeConexion.StartsWith("Data"))
                {
                    bytManejadorBaseDeDatos = 4;            //MYSQL.
                }
                else
                {
                    bytManejadorBaseDeDatos = 3;            //SQLSERVER.
                }
            }

            return bytManejadorBaseDeDatos;
        }

        /// <summary>
        /// Maps 2, 3 and 4 to ADO.NET provider invariant names; any other code gives an empty
        /// string.
        /// </summary>
        public static string ManejadorSeleccionado(byte bytManejadorBaseDeDatos)
        {
            string sManejador = "";

            switch (bytManejadorBaseDeDatos)
            {
                case 2:
                    sManejador = "System.Data.OleDb";
                    break;
                case 3:
                    sManejador = "System.Data.SqlClient";
                    break;
                case 4:
                    sManejador = "System.Data.Odbc";
                    break;
            }

            return sManejador;
        }

        /// <summary>
        /// The connection argument is ignored; the query runs on the state set by Conexion.
        /// </summary>
        public static DataTable DevuelveDataTable(string cnxBaseDatos, string sSentencia)
        {
            return datatableBD(sSentencia);
        }

        /// <summary>
        /// Values are bound as named parameters rather than spliced into the text. The engine is
        /// chosen by the DataBaseType application setting, not by sTipo, and if that setting is
        /// missing the ToString call throws NullReferenceException.
        /// </summary>
        public static DataTable DevuelveDataTable(string cnxBaseDatos, string sSentencia, Dictionary<string, object> parametros)
        {
            DataTable resultado = new DataTable();

            if (ConfigurationSettings.AppSettings["DataBaseType"].ToString() == "MySQL")
            {
                try
                {
                    using (MySqlConnection con = new MySqlConnection(cxnMySQL.ConnectionString))
                    {
                        con.Open();

                        MySqlCommand cmd = new MySqlCommand(sSentencia, con);
                        cmd.CommandType = System.Data.CommandType.Text;
                        // A command timeout of 0 lets the query run with no time limit.
                        cmd.CommandTimeout = 0;
                        foreach (KeyValuePair<string, object> parametro in parametros)
                        {
                            // A null value is sent as DBNull, so the parameter becomes SQL NULL.
                            cmd.Parameters.AddWithValue(parametro.Key, parametro.Value ?? DBNull.Value);
                        }

                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            resultado.Load(reader);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Keeps the message together with the statement text, then rethrows the
                    // original exception to the caller.
                    sMensajeDeError = ex.Message + " --- " + sSentencia;
                    throw;
                }
            }
            else
            {
                SqlCommand comando = new SqlCommand(sSentencia, conexionMSSQL);
                foreach (KeyValuePair<string, object> parametro in parametros)
                {
                    comando.Parameters.AddWithValue(parametro.Key, parametro.Value ?? DBNull.Value);
                }
                SqlDataAdapter adaptador = new SqlDataAdapter(comando);
                // Fill opens the shared connection if it is closed and closes it again afterwards;
                // exceptions from this branch are not caught.
                adaptador.Fill(resultado);
            }

            return resultado;
        }

        public static string DevuelveValorConSentencia(string cnxBaseDatos, string sSentencia)
        {
            return stringValor(sSentencia);
        }

        public static string DevuelveValorConSentencia(string cnxBaseDatos, string sSentencia, Dictionary<string, object> parametros)
        {
            DataTable resultado = DevuelveDataTable(cnxBaseDatos, sSentencia, parametros);
            // Returns the first column of the last row, or an empty string when there are no rows.
            return resultado.Rows.Count != 0 ? resultado.Rows[resultado.Rows.Count - 1][0].ToString() : "";
        }

        public static bool EjecutaSentencia(string cnxBaseDatos, string sSentencia)
        {
            int iRegistrosAfectados = 0;
            return EjecutaSentencia(cnxBaseDatos, sSentencia, ref iRegistrosAfectados);
        }

        /// <summary>
        /// An empty statement returns false without running anything and leaves the count
        /// untouched. On success the count comes from the thread-static field written by ejecuta.
        /// Any exception, such as the one a null statement raises inside ejecuta, yields false and
        /// a count of 0, and the full exception text is kept.
        /// </summary>
        public static bool EjecutaSentencia(string cnxBaseDatos, string sSentencia, ref int iRegistrosAfectados)
        {
            bool bResultado = false;

            if (sSentencia != "")
            {
                try
                {
                    bResultado = ejecuta(sSentencia);
                    iRegistrosAfectados = bResultado ? iRegistrosAfectadosEjecuta : 0;
                }
                catch (Exception ex)
                {
                    iRegistrosAfectados = 0;
                    bResultado = false;
                    sMensajeDeError = ex.ToString();
                }
            }

            return bResultado;
        }

        /// <summary>
        /// Opens the shared connection matching sTipo and polls every 500 ms until it reports Open;
        /// with sTipo empty nothing is opened.
        /// </summary>
        private static void abreConexion()
        {
            switch (sTipo)
            {
                case ("MSSQL"):
                    conexionMSSQL.Open();
                    while (conexionMSSQL.State != System.Data.ConnectionState.Open)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    break;
                case ("MySQL"):
                    conexionMySQL.Open();
                    while (conexionMySQL.State != System.Data.ConnectionState.Open)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Chooses which connection to close from the DataBaseType setting rather than from sTipo,
        /// then polls every 500 ms until it reports Closed; any other setting value closes nothing.
        /// </summary>
        private static void cerrarConexion()
        {
            var conexion = ConfigurationSettings.AppSettings["DataBaseType"].ToString();

            switch (conexion)
            {
                case ("MSSQL"):
                    conexionMSSQL.Close();
                    while (conexionMSSQL.State != System.Data.ConnectionState.Closed)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    break;
                case ("MySQL"):
                    conexionMySQL.Close();
                    while (conexionMySQL.State != ConnectionState.Closed)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs a non-query statement. MySQL goes through Guarda; everything else runs on the
        /// shared SQL Server connection, which is opened first and closed in finally even when the
        /// statement fails. An empty string returns false.
        /// </summary>
        public static bool ejecuta(string cadena)
        {
            bool resultado = false;

            if (cadena.Length > 0)
            {
                if (sTipo == "MySQL")
                {
                    resultado = Guarda(cadena);
                }
                else
                {
                    DbCommand comando = conexionMSSQL.CreateCommand();
                    comando.CommandText = cadena;

                    try
                    {
                        abreConexion();
                        iRegistrosAfectadosEjecuta = comando.ExecuteNonQuery();
                        resultado = true;
                    }
                    catch (Exception ex)
                    {
                        sMensajeDeError = ex.Message + " --- " + ex.InnerException + " --- " + cadena;
                        resultado = false;
                    }
                    finally
                    {
                        cerrarConexion();
                    }
                }
            }

            return resultado;
        }

        /// <summary>
        /// Runs an unparameterized query, with the engine chosen by the DataBaseType setting; the
        /// SQL Server branch builds its command and adapter from the SqlClient provider factory on
        /// the shared connection.
        /// </summary>
        public static DataTable datatableBD(string sentencia)
        {
            DataTable resultado;

            if (ConfigurationSettings.AppSettings["DataBaseType"].ToString() == "MySQL")
            {
                resultado = DatosDataTableMysql(sentencia);
            }
            else
            {
                DbProviderFactory proveedorDeFabrica = DbProviderFactories.GetFactory("System.Data.SqlClient");
                DbCommand comando = proveedorDeFabrica.CreateCommand();
                comando.CommandText = sentencia;
                comando.Connection = conexionMSSQL;
                DbDataAdapter adaptador = proveedorDeFabrica.CreateDataAdapter();
                adaptador.SelectCommand = comando;
                resultado = new DataTable();
                adaptador.Fill(resultado);
            }

            return resultado;
        }

        /// <summary>
        /// Returns the first column of the last row read, or an empty string when there are no rows
        /// or the query fails.
        /// </summary>
        public static string stringValor(string sentencia)
        {
            string resultado = "";

            if (sTipo == "MySQL")
            {
                resultado = stringMy(sentencia);
            }
            else
            {
                DbCommand comando = conexionMSSQL.CreateCommand();
                comando.CommandText = sentencia;

                try
                {
                    abreConexion();
                    DbDataReader registros = comando.ExecuteReader();

                    // Each row overwrites the result, so with rows 5, 7 and 9 the method returns
                    // "9".
                    while (registros.Read())
                    {
                        resultado = registros.GetValue(0).ToString();
                    }
                }
                catch (Exception ex)
                {
                    sMensajeDeError = ex.Message + " --- " + sentencia;
                    resultado = "";
                }
                finally
                {
                    cerrarConexion();
                }
            }

            return resultado;
        }

        /// <summary>
        /// Opens a dedicated connection, loads all rows into a DataTable and closes it; any error
        /// is recorded and then rethrown.
        /// </summary>
        private static DataTable DatosDataTableMysql(string sentencia)
        {
            DataTable dt = new DataTable();

            try
            {
                using (MySqlConnection con = new MySqlConnection(cxnMySQL.ConnectionString))
                {
                    if (con.State == System.Data.ConnectionState.Closed)
                    {
                        con.Open();
                        while (con.State != System.Data.ConnectionState.Open)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    MySqlCommand cmd = new MySqlCommand(sentencia, con);
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 0;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    dt.Load(reader);

                    if (con.State == System.Data.ConnectionState.Open)
                    {
                        con.Close();
                        while (con.State != System.Data.ConnectionState.Closed)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    con.Dispose();
                }
            }
            catch (Exception ex)
            {
                sMensajeDeError = ex.Message + " --- " + sentencia;
                throw;
            }

            return dt;
        }

        /// <summary>
        /// Same scalar read as the SQL Server path of stringValor, but on its own MySQL connection.
        /// </summary>
        private static string stringMy(string sentencia)
        {
            string resultado = "";

            try
            {
                using (MySqlConnection con = new MySqlConnection(cxnMySQL.ConnectionString))
                {
                    if (con.State == System.Data.ConnectionState.Closed)
                    {
                        con.Open();
                        while (con.State != System.Data.ConnectionState.Open)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    MySqlCommand cmd = new MySqlCommand(sentencia, con);
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 0;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        resultado = reader.GetValue(0).ToString();
                    }

                    if (con.State == System.Data.ConnectionState.Open)
                    {
                        con.Close();
                        while (con.State != System.Data.ConnectionState.Closed)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    con.Dispose();
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed here: the caller gets whatever was read before the
                // failure, usually an empty string, and only sMensajeDeError records it.
                sMensajeDeError = ex.Message + " --- " + sentencia;
            }

            return resultado;
        }

        //Metodo para insertar datos
        private static bool Guarda(string sentencia)
        {
            // Runs a statement on its own MySQL connection and returns true only if no exception
            // occurs; the exception text is not kept.
            bool Resultado = false;
            try
            {
                using (MySqlConnection con = new MySqlConnection(cxnMySQL.ConnectionString))
                {
                    if (con.State == System.Data.ConnectionState.Closed)
                    {
                        con.Open();
                        while (con.State != System.Data.ConnectionState.Open)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    MySqlCommand cmd = new MySqlCommand(sentencia, con);
                    cmd.CommandType = System.Data.CommandType.Text;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    reader.Close();
                    // RecordsAffected is read after Close, when the reader reports the final count
                    // of changed rows.
                    iRegistrosAfectadosEjecuta = reader.RecordsAffected;

                    if (con.State == System.Data.ConnectionState.Open)
                    {
                        con.Close();
                        while (con.State != System.Data.ConnectionState.Closed)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    // Clears the connection pool for this connection string, so the next MySQL
                    // call opens a new physical connection.
                    MySqlConnection.ClearPool(con);
                }

                Resultado = true;
            }
            catch (Exception)
            {
                Resultado = false;
            }

            return Resultado;
        }

        #endregion
    }
}
