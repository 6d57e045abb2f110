/*
 * Runs SQL text against one backend chosen by Conexion and kept in static fields that every caller
 * shares. Conexion stores the backend kind in sTipo and a connection string in cxnBD. The query
 * methods then branch on cxnBD. A "Data" prefix sends the call to the MySql helpers, which open a
 * fresh connection for each call. Other prefixes use a shared connection that is opened and closed
 * around each command. Failures are recorded in sMensajeDeError.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Configuration;
using System.Data.OleDb;
using MySql.Data.MySqlClient;
using System.Threading;

namespace JaldaRex
{
	internal static class Conexiones
	{
		public static string sCadenaDeConexionGlobal = "";
		/// <summary>
		/// Holds the last error text from whichever method failed. It is shared by all threads, and
		/// no method here clears it when a call succeeds.
		/// </summary>
		public static string sMensajeDeError = "";

        /// <summary>
        /// sTipo is "MySQL" or "MSSQL" after Conexion runs and empty before. abreConexion and the
        /// command creation branch on it.
        /// </summary>
        static string sTipo = "";
        static string cxnBD = "";

        /// <summary>
        /// This holds an OdbcConnection and is used when the configured string starts with DSN.
        /// cxnMySQL only supplies the connection string that the MySql helpers copy.
        /// </summary>
        static DbConnection conexionMySQL = new OdbcConnection();
        static MySqlConnection cxnMySQL = new MySqlConnection();
        static SqlConnection conexionMSSQL = new SqlConnection();
        /// <summary>
        /// Each thread keeps its own count, so the value that ejecuta or Guarda writes is read back
        /// by EjecutaSentencia on the same thread.
        /// </summary>
        [ThreadStatic]
        static int iRegistrosAfectadosEjecuta;

        /// <summary>
        /// This must be called before any query: cxnBD is empty until then, and the prefix checks
        /// call Substring on it. The argument needs at least six characters. Example: "Server=..."
        /// gives sTipo MSSQL and stores that string, so queries use the shared SqlConnection. A
        /// non-Server argument with a configured value of "Data Source=..." gives sTipo MySQL and
        /// routes queries through the MySql helpers.
        /// </summary>
        public static void Conexion(string sCadenaDeConexion)
        {
            // Validamos conexion a bd, SQL o MySQL
            if (sCadenaDeConexion.Substring(0,6) != "Server")
            {
                cxnBD = ConfigurationSettings.AppSettings["connStringMySQL"].ToString();

                if (cxnBD.Substring(0,3).ToUpper() == "DSN")
                {   
                    conexionMySQL.ConnectionString = ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                }
                else
                {
                    cxnMySQL.ConnectionString = ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                }

                sTipo = "MySQL";
            }
            else
            {
                cxnBD = sCadenaDeConexion;
                conexionMSSQL.ConnectionString = sCadenaDeConexion;
                sTipo = "MSSQL";
            }
        }

		/// <summary>
		/// Example: "DSN=x" gives 4, a Jet OLEDB string gives 2, and any other string, including
		/// one for SQL Server, gives 3.
		/// </summary>
		public static byte DevuelveManejadorBaseDeDatos(string sCadenaDeConexion)
		{
			byte bytRegreso = 0;
			if (sCadenaDeConexion.StartsWith("Provider=Microsoft.Jet.OLEDB"))
			{
				bytRegreso = 2;
			}
			else if (sCadenaDeConexion.StartsWith("DSN="))
			{
				bytRegreso = 4;
			}
			else
			{
				bytRegreso = 3;
			}
			return bytRegreso;
		}

		/// <summary>
		/// Maps 2, 3 and 4 to ADO.NET provider names, and any other code to an empty string. For
		/// example, the 4 that DevuelveManejadorBaseDeDatos gives for a DSN string becomes
		/// System.Data.Odbc.
		/// </summary>
		public static string ManejadorSeleccionado(byte bytManejadorBaseDeDatos)
		{
			string sRegreso = "";
			switch (bytManejadorBaseDeDatos)
			{
				case 2:
					sRegreso = "System.Data.OleDb";
					break;
				case 3:
					sRegreso = "System.Data.SqlClient";
					break;
				case 4:
					sRegreso = "System.Data.Odbc";
					break;
			}
			return sRegreso;
		}
		/// <summary>
		/// The query runs on the backend picked by the last Conexion call; datatableBD does the
		/// routing.
		/// </summary>
		public static DataTable DevuelveDataTable(string cnxBaseDatos, string sSentencia)
		{
            return datatableBD(sSentencia);
        }

		public static string DevuelveValorConSentencia(string cnxBaseDatos, string sSentencia)
		{
			return stringValor(sSentencia);
		}

		/// <summary>
		/// This overload discards the affected-row count.
		/// </summary>
		public static bool EjecutaSentencia(string cnxBaseDatos, string sSentencia)
		{
			int iDatosRegresados = 0;
			return EjecutaSentencia(cnxBaseDatos, sSentencia, ref iDatosRegresados);
		}

        /// <summary>
        /// An empty statement returns false and leaves iRegistrosAfectados untouched. On success
        /// the count is this thread's value set by ejecuta. On failure it is 0, and the exception
        /// text, including the stack trace, goes to sMensajeDeError.
        /// </summary>
        public static bool EjecutaSentencia(string cnxBaseDatos, string sSentencia, ref int iRegistrosAfectados)
        {
            bool bRegreso = false;
            if (sSentencia != "")
            {
                try
                {
                    bRegreso = ejecuta(sSentencia);
                    iRegistrosAfectados = bRegreso ? iRegistrosAfectadosEjecuta : 0;
                }
                catch (Exception error)
                {
                    iRegistrosAfectados = 0;
                    bRegreso = false;
                    sMensajeDeError = error.ToString();
                }
            }
            return bRegreso;
        }

        /// <summary>
        /// Opens the shared connection for the current sTipo and then polls every 500 ms until it
        /// reports Open. When sTipo is still empty, nothing is opened.
        /// </summary>
        private static void abreConexion()
        {
            switch (sTipo)
            {
                case "MySQL":
                    conexionMySQL.Open();

                    while (conexionMySQL.State != ConnectionState.Open)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    break;
                case "MSSQL":
                    conexionMSSQL.Open();

                    while (conexionMSSQL.State != ConnectionState.Open)
                    {
                        System.Threading.Thread.Sleep(500);
                    }

                    break;
            }
        }

        /// <summary>
        /// The connection to close is chosen by the DataBaseType app setting, not by sTipo. That
        /// setting must name the same backend that Conexion chose, or the opened connection is not
        /// the one closed. If the setting is missing, the ToString call throws.
        /// </summary>
        private static void cerrarConexion()
        {
            switch (ConfigurationSettings.AppSettings["DataBaseType"].ToString())
            {
                case "MySQL":
                    conexionMySQL.Close();

                    while (ConnectionState.Closed != conexionMySQL.State)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    break;
                case "MSSQL":
                    conexionMSSQL.Close();

                    while (ConnectionState.Closed != conexionMSSQL.State)
                    {
                        System.Threading.Thread.Sleep(500);
                    }

                    break;
            }
        }

        /// <summary>
        /// Returns true when the statement ran. With a "Data" prefix the work goes to Guarda.
        /// Otherwise the command is built on the shared connection for sTipo, and the affected-row
        /// count is stored in the thread-static field before finally closes the connection.
        /// </summary>
        public static bool ejecuta(string cadena)
        {
            bool ejecuta = false;
            if (cadena.Length > 0)
            {
                if (cxnBD.Substring(0, 4) == "Data")
                {
                    ejecuta = Guarda(cadena);
                }
                else
                {
                    DbCommand cmd = sTipo == "MySQL" ? conexionMySQL.CreateCommand() : conexionMSSQL.CreateCommand();
                    cmd.CommandText = cadena;

                    try
                    {
                        abreConexion();
                        iRegistrosAfectadosEjecuta = cmd.ExecuteNonQuery();

                        ejecuta = true;
                    }
                    catch (Exception ex)
                    {
                        // The message includes the SQL text, so the statement that failed can be
                        // identified.
                        sMensajeDeError = ex.Message + " --- " + ex.InnerException + " --- " + cadena;
                        ejecuta = false;
                    }
                    finally
                    {
                        cerrarConexion();
                    }
                }
            }

            return ejecuta;
        }

        /// <summary>
        /// No exception is caught here, unlike in stringValor, so query errors reach the caller
        /// whichever branch runs.
        /// </summary>
        public static DataTable datatableBD(string sentencia)
        {
            DataTable dt;

            if (cxnBD.Substring(0, 4) == "Data")
            {
                dt = DatosDataTableMysql(sentencia);
            }
            else
            {
                DbProviderFactory factory = DbProviderFactories.GetFactory(sTipo == "MySQL" ? "System.Data.Odbc" : "System.Data.SqlClient");
                DbCommand comando = factory.CreateCommand();
                comando.CommandText = sentencia;
                comando.Connection = sTipo == "MySQL" ? conexionMySQL : conexionMSSQL;

                DbDataAdapter ada = factory.CreateDataAdapter();
                ada.SelectCommand = comando;

                dt = new DataTable();
                // Fill opens the shared connection itself when it is closed and closes it again
                // afterward, so abreConexion is not called on this path.
                ada.Fill(dt);
            }

            return dt;
        }

        /// <summary>
        /// Returns the first column of the last row read, so when several rows match, the last one
        /// wins. No rows or an error give an empty string, and the error text goes to
        /// sMensajeDeError.
        /// </summary>
        public static string stringValor(string sentencia)
        {
            string valor = "";

            if (cxnBD.Substring(0, 4) == "Data")
            {
                valor = stringMy(sentencia);
                return valor;
            }
            else
            {
                DbCommand cmd = sTipo == "MySQL" ? conexionMySQL.CreateCommand() : conexionMSSQL.CreateCommand();
                cmd.CommandText = sentencia;

                try
                {
                    abreConexion();

                    DbDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        valor = dr.GetValue(0).ToString();
                    }

                    return valor;
                }
                catch (Exception ex)
                {
                    sMensajeDeError = ex.Message + " --- " + sentencia;
                    valor = "";
                    return valor;
                }
                finally
                {
                    cerrarConexion();
                }
            }
        }

        /// <summary>
        /// Builds a new MySqlConnection from cxnMySQL's connection string for this call only,
        /// leaving the shared connections alone. A CommandTimeout of 0 lets the query wait without
        /// limit. Errors are recorded and then rethrown.
        /// </summary>
        static DataTable DatosDataTableMysql(string sentencia)
        {
            DataTable dt = new DataTable();

            try
            {
                using (MySqlConnection conn = new MySqlConnection(cxnMySQL.ConnectionString))
                {
                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();

                        while (conn.State != ConnectionState.Open)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    MySqlCommand cmd = new MySqlCommand(sentencia, conn);

                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;

                    MySqlDataReader dr = cmd.ExecuteReader();

                    dt.Load(dr);

                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();

                        while (ConnectionState.Closed != conn.State)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    conn.Dispose();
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
        /// Uses the same connection pattern as DatosDataTableMysql, but errors are recorded and
        /// swallowed. The return value is then an empty string, or the last value read before the
        /// failure.
        /// </summary>
        static string stringMy(string sentencia)
        {
            string valor = "";

            try
            {
                using (MySqlConnection conn = new MySqlConnection(cxnMySQL.ConnectionString))
                {
                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();

                        while (conn.State != ConnectionState.Open)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    MySqlCommand cmd = new MySqlCommand(sentencia, conn);

                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        valor = dr.GetValue(0).ToString();
                    }

                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();

                        while (ConnectionState.Closed != conn.State)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                    conn.Dispose();
                }
            }
            catch (Exception ex)
            {
                sMensajeDeError = ex.Message + " --- " + sentencia;
            }

            return valor;
        }
            
        /// <summary>
        /// Runs a write through ExecuteReader and closes the reader before reading RecordsAffected,
        /// because that count is final only after closing. The pool for this connection string is
        /// cleared after each run. Any exception returns false, and no message is recorded.
        /// </summary>
        static bool Guarda(string sentencia)
        {
            bool resultado = false;

            try
            {
                using (MySqlConnection conn = new MySqlConnection(cxnMySQL.ConnectionString))
                {
                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();

                        while (conn.State != ConnectionState.Open)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    MySqlCommand cmd = new MySqlCommand(sentencia, conn);

                    cmd.CommandType = CommandType.Text;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    dr.Close();
                    iRegistrosAfectadosEjecuta = dr.RecordsAffected;

                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();

                        while (ConnectionState.Closed != conn.State)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    MySqlConnection.ClearPool(conn);
                }

                resultado = true;
            }
            catch (Exception)
            {
                resultado = false;
            }

            return resultado;
        }
	}

}
