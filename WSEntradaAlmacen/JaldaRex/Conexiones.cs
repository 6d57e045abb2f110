/*
 * Runs SQL against one of three backends chosen from the shape of a connection string: an ODBC
 * connection, a MySqlConnection, or a SqlConnection. The instance methods dispatch on the static
 * TipoBaseDatos, which the constructor sets. For the ODBC and SQL Server cases they reuse static
 * shared connections, opened and closed around each statement; the MySqlClient case opens a fresh
 * connection per call. Most errors are caught and kept in mensaje instead of being thrown. A
 * separate static set of helpers maps any connection string to a numeric provider code, opens a
 * connection through the matching provider factory, and runs readers, tables, single values or
 * statements on a connection the caller supplies, keeping errors in sMensajeDeError.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Threading;

using MySql.Data.MySqlClient;
namespace JaldaRex
{
    class Conexiones
    {
        /// <summary>
        /// Shared by every instance; ConexionBD replaces it with a new ODBC connection made by the
        /// provider factory.
        /// </summary>
        private static DbConnection conexionMySQL = new OdbcConnection();
        /// <summary>
        /// Only its ConnectionString is used: each "MySQLNew" call copies that string into its own
        /// short-lived MySqlConnection.
        /// </summary>
        private static MySqlConnection cxnMySQL = new MySqlConnection();
        /// <summary>
        /// Shared SQL Server connection, opened and closed around each statement by abreConexion
        /// and cerrarConexion.
        /// </summary>
        private static SqlConnection conexionMSSQL = new SqlConnection();
        private string sNombreBD;
        /// <summary>
        /// A missing key becomes an empty string, so the constructor then leaves every connection
        /// and TipoBaseDatos untouched.
        /// </summary>
        internal static string cxnBD = System.Configuration.ConfigurationManager.AppSettings["connStringMySQL"] ?? "";
        /// <summary>
        /// Set to the statement text before it runs and overwritten with the error text plus the
        /// statement on failure, so after a call it holds either the statement or the error.
        /// </summary>
        internal string mensaje;
        /// <summary>
        /// Static, so the last constructor call decides the backend for all instances; while it is
        /// empty, no branch in the dispatching methods matches.
        /// </summary>
        internal static string TipoBaseDatos = "";

        /// <summary>
        /// Picks the backend from the first three characters, upper-cased: "dsn=Almacen" gives
        /// "DSN", so ODBC ("MySQL"); "DAT" gives MySqlClient ("MySQLNew"); "SER" gives SQL Server.
        /// Any other prefix changes nothing, and a non-empty string shorter than three characters
        /// makes Substring throw.
        /// </summary>
        internal Conexiones()
        {
            if (cxnBD.Length > 0)
            {
                string tipo = cxnBD.Substring(0, 3).ToUpper();

                switch (tipo)
                {
                    case "DSN":
                        conexionMySQL.ConnectionString = cxnBD;
                        TipoBaseDatos = "MySQL";
                        break;
                    case "DAT":
                        cxnMySQL.ConnectionString = cxnBD;
                        TipoBaseDatos = "MySQLNew";
                        break;
                    case "SER":
                        TipoBaseDatos = "MSSQL";
                        conexionMSSQL.ConnectionString = cxnBD;
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a new ODBC connection for the given string and opens it once, only to read its
        /// database name into sNombreBD, then closes it. It does not change TipoBaseDatos, and a
        /// failure is kept in mensaje instead of being thrown.
        /// </summary>
        internal void ConexionBD(string conexion)
        {
            string conn = conexion;
            conexionMySQL = null;
            DbProviderFactory factory = System.Data.Common.DbProviderFactories.GetFactory("System.Data.Odbc");
            conexionMySQL = factory.CreateConnection();
            conexionMySQL.ConnectionString = conn;
            try
            {
                conexionMySQL.Open();
                sNombreBD = conexionMySQL.Database.ToString();
                conexionMySQL.Close();
            }
            catch (Exception error)
            {
                mensaje = error.Message + " --- " + error.InnerException;
                conexionMySQL.Close();
            }
        }
        /// <summary>
        /// Returns "S" when opening and closing succeed and "N" on any exception. While
        /// TipoBaseDatos is empty, neither switch does anything, so the result is "S".
        /// </summary>
        internal string TestConexion()
        {
           
            try
            {
                abreConexion();
                cerrarConexion();
                return "S";
            }
            catch (Exception )
            {
                return "N";
            }
        }
        /// <summary>
        /// For the shared connections, each case polls every half second until the state reports
        /// Open.
        /// </summary>
        private void abreConexion()
        {
            switch (TipoBaseDatos)
            {
                case "MySQL":
                    conexionMySQL.Open();
                    while (conexionMySQL.State != ConnectionState.Open) { Thread.Sleep(500); };
                    break;
                case "MySQLNew":
                    // cada sentencia abre su propia conexión: aquí solo se comprueba que se puede abrir
                    using (MySqlConnection cnn = new MySqlConnection(cxnMySQL.ConnectionString)) { cnn.Open(); }
                    break;
                case "MSSQL":
                    conexionMSSQL.Open();
                    while (conexionMSSQL.State != ConnectionState.Open) { Thread.Sleep(500); };
                    break;
            }
        }
        /// <summary>
        /// Has no "MySQLNew" case because those connections are closed by their own using blocks.
        /// </summary>
        private void cerrarConexion()
        {
            switch (TipoBaseDatos)
            {
                case "MySQL":
                    conexionMySQL.Close();
                    while (conexionMySQL.State != ConnectionState.Closed) { Thread.Sleep(500); };
                    break;
                case "MSSQL":
                    conexionMSSQL.Close();
                    while (conexionMSSQL.State != ConnectionState.Closed) { Thread.Sleep(500); };
                    break;
            }
        }
        /// <summary>
        /// An empty statement returns false without touching the database. "MySQLNew" goes to
        /// Guarda; the other types run ExecuteNonQuery on the shared connection. The result is true
        /// only when no exception occurred.
        /// </summary>
        internal Boolean ejecuta(string cadena)
        {
            mensaje = cadena;

            Boolean blnRespuesta = false;
            if (cadena.Length >0)
            {
                if(TipoBaseDatos == "MySQLNew")
                {
                    blnRespuesta = Guarda(cadena);
                }
                else
                {
                    // Stays null if TipoBaseDatos matches neither case.
                    DbCommand command = null;
                    switch (TipoBaseDatos)
                    {
                        case "MySQL":
                            command = conexionMySQL.CreateCommand();

                            break;
                        case "MSSQL":
                            command = conexionMSSQL.CreateCommand();

                            break;
                    }
                    command.CommandText = cadena;
                    // The finally block closes the shared connection even after a failure, so the
                    // next call finds it closed and can open it again.
                    try
                    {
                        abreConexion();
                        command.ExecuteNonQuery();
                        blnRespuesta = true;
                    }
                    catch (Exception error)
                    {
                        mensaje = error.Message + " --- " + error.InnerException + " --- " + cadena;
                        blnRespuesta = false;
                    }
                    finally { cerrarConexion(); }
                }
            }

            return blnRespuesta;
        }
        /// <summary>
        /// Returns every row of the query as a DataTable. Exceptions are not caught here, so they
        /// reach the caller on both paths.
        /// </summary>
        internal DataTable datatableBD(string sentencia)
        {
            DataTable datatable;
            if (TipoBaseDatos == "MySQLNew")
            {
                datatable = DatosDataTableMysql(sentencia);
            }
            else
            {
                mensaje = sentencia;
                DbDataAdapter dbadapter;
                DbProviderFactory factory = null;
                // The invariant provider name is completed per backend, e.g. "MSSQL" gives
                // "System.Data.SqlClient".
                string namespaceproveedor = "System.Data.";
                switch (TipoBaseDatos)
                {
                    case "MySQL":
                        namespaceproveedor += "Odbc";
                        break;
                    case "MSSQL":
                        namespaceproveedor += "SqlClient";
                        break;
                }
                factory = System.Data.Common.DbProviderFactories.GetFactory(namespaceproveedor);

                DbCommand command = factory.CreateCommand();
                command.CommandText = sentencia;
                switch (TipoBaseDatos)
                {
                    case "MySQL":
                        command.Connection = conexionMySQL;
                        break;
                    case "MSSQL":
                        command.Connection = conexionMSSQL;
                        break;
                }

                // Fill opens the shared connection itself when it is closed and closes it again
                // afterwards, so no abreConexion call is needed.
                dbadapter = factory.CreateDataAdapter();
                dbadapter.SelectCommand = command;
                datatable = new DataTable();
                dbadapter.Fill(datatable);
            }
            return datatable;
            
        }
        /// <summary>
        /// Returns column 0 of the last row read, because each Read overwrites the result. For a
        /// query returning 3 and then 7, the result is "7"; with no rows or on an error, it is "".
        /// </summary>
        internal string stringValor(string sentencia)
        {
            string resultado = "";


            DbCommand command; 
            DbDataReader dataReader;

            if (TipoBaseDatos == "MySQLNew")
            {
                resultado = stringMy(sentencia);
            }
            else
            {
                mensaje = sentencia;
                command = null;
                switch (TipoBaseDatos)
                {
                    case "MySQL":
                        command = conexionMySQL.CreateCommand();

                        break;
                    case "MSSQL":
                        command = conexionMSSQL.CreateCommand();

                        break;
                }
                command.CommandText = sentencia;
                try
                {
                    abreConexion();
                    dataReader = command.ExecuteReader();
                    while (dataReader.Read())
                    {
                        resultado = dataReader.GetValue(0).ToString();
                    }
                }

                catch (Exception error)
                {
                    mensaje = error.Message + " --- " + error.InnerException + " --- " + sentencia;
                    resultado = "";
                }
                finally { cerrarConexion(); }
            }
            


            return resultado;

        }
        /// <summary>
        /// Uses its own connection from the stored string. A CommandTimeout of 0 lets the query run
        /// without a time limit. Load consumes the whole reader before the connection closes, and
        /// the catch rethrows, so errors reach the caller of datatableBD.
        /// </summary>
        private DataTable DatosDataTableMysql(string sentencia)
        {
            

            DataTable dt = new DataTable();

            try
            {
                using (MySqlConnection cnn = new MySqlConnection(cxnMySQL.ConnectionString))
                {
                    if (cnn.State == ConnectionState.Closed)
                    {
                        cnn.Open();
                        while (cnn.State != ConnectionState.Open) { Thread.Sleep(500); };
                    }
                    MySqlCommand cmd = new MySqlCommand(sentencia, cnn);
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;
                    MySqlDataReader dr = cmd.ExecuteReader();
                    dt.Load(dr);
                    if (cnn.State == ConnectionState.Open)
                    {
                        cnn.Close();
                        while (cnn.State != ConnectionState.Closed) { Thread.Sleep(500); };
                    }

                    cnn.Dispose();
                }
            }
            catch (Exception )
            { throw; }
            return dt;
        }
        /// <summary>
        /// Follows the same last-row rule as stringValor. On an error it records mensaje and
        /// returns whatever was read before the failure, which is "" if no row was reached.
        /// </summary>
        private string stringMy(string sentencia)
        {

            string resultado = "";
            try
            {
                using (MySqlConnection cnn = new MySqlConnection(cxnMySQL.ConnectionString))
                {
                    if (cnn.State == ConnectionState.Closed)
                    {
                        cnn.Open();
                        while (cnn.State != ConnectionState.Open) { Thread.Sleep(500); };
                    }
                    MySqlCommand cmd = new MySqlCommand(sentencia, cnn);
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 0;
                    MySqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {

                        resultado = dr.GetValue(0).ToString();
                    }

                    
                    if (cnn.State == ConnectionState.Open)
                    {
                        cnn.Close();
                        while (cnn.State != ConnectionState.Closed) { Thread.Sleep(500); };
                    }

                    cnn.Dispose();
                }

            }
            catch (Exception error)
            {
                mensaje = error.Message + " --- " + error.InnerException + " --- " + sentencia;
            }
            return resultado;

        }
        /// <summary>
        /// Success means only that no exception was raised while opening and executing; no row
        /// count is checked. No CommandTimeout is set, so the provider default applies. After
        /// closing, ClearPool empties the MySQL pool for this connection string.
        /// </summary>
        private bool Guarda(string sentencia)
        {
            bool guardado = false;
            try
            {
                using (MySqlConnection cnn = new MySqlConnection(cxnMySQL.ConnectionString))
                {
                    if (cnn.State == ConnectionState.Closed)
                    {
                        cnn.Open();
                        while (cnn.State != ConnectionState.Open) { Thread.Sleep(500); };
                    }
                    MySqlCommand cmd = new MySqlCommand(sentencia, cnn);
                    cmd.CommandType = CommandType.Text;
                    MySqlDataReader dr = cmd.ExecuteReader();
                    if (cnn.State == ConnectionState.Open)
                    {
                        cnn.Close();
                        while (cnn.State != ConnectionState.Closed) { Thread.Sleep(500); };
                    }
                    MySqlConnection.ClearPool(cnn);
                }

                guardado = true;
            }
            catch (Exception error)
            {
                mensaje = error.Message + " --- " + error.InnerException + " --- " + sentencia;
                guardado = false;
            }
            
            return guardado;
        }
        /// <summary>
        /// Records the string most recently passed to Conexion, after any SQL Server rewrite, even
        /// when opening failed.
        /// </summary>
        public static string sCadenaDeConexionGlobal = "";
        /// <summary>
        /// Holds the full exception text from the static helpers and is not cleared after a later
        /// success.
        /// </summary>
        public static string sMensajeDeError = "";

        /// <summary>
        /// Detects the provider code from the string's prefix and hands off to the two-argument
        /// overload.
        /// </summary>
        public static DbConnection Conexion(String sCadenaDeConexion)
        {
            DbConnection cnn;
            byte bytManejadorBDEmpresas = 0;
            bytManejadorBDEmpresas = DevuelveManejadorBaseDeDatos(sCadenaDeConexion);
            cnn = Conexion(sCadenaDeConexion, bytManejadorBDEmpresas);

            return cnn;
        }

        /// <summary>
        /// A code of 0 means the code is detected from the string. It returns an open connection
        /// that the caller must close, or null on failure, with the reason in sMensajeDeError.
        /// </summary>
        public static DbConnection Conexion(String sCadenaDeConexion, byte bytManejadorBDEmpresas)
        {
            DbConnection cnn = null;
            DbProviderFactory factory = null;

            if (bytManejadorBDEmpresas == 0)
                bytManejadorBDEmpresas = DevuelveManejadorBaseDeDatos(sCadenaDeConexion);

            if (bytManejadorBDEmpresas == 3)
            {
                var sCadenaEnSQLClient = "";
                var sServidor = "";
                var sUsuario = "";
                var sCatalogo = "";
                var sUsuarioClave = "";
                if (!sCadenaDeConexion.StartsWith("Server="))
                {
                    // With six or more ';' segments: the server is segment 0 from its fourteenth
                    // character on, and user and catalog are segments 3 and 4 without their first
                    // character, inserted as written. The password is segment 1 after its first
                    // '=', so "Pwd=a=b" gives "a=b".
                    var sSubcadenas = sCadenaDeConexion.Split(';');
                    if (sSubcadenas.Length >= 6)
                    {
                        // es SQL Server
                        sServidor = sSubcadenas[0].Substring(13, sSubcadenas[0].Length - 13);
                        sCatalogo = sSubcadenas[4].Substring(1);
                        sUsuario = sSubcadenas[3].Substring(1);
                        var sUsuarioClaveTemporal = sSubcadenas[1];
                        var sUsuarioClaveTemporales = sUsuarioClaveTemporal.Split('=');
                        sUsuarioClave = sSubcadenas[1].Substring(sUsuarioClaveTemporales[0].Length + 1);
                        sCadenaEnSQLClient = "Server=" + sServidor + ";" + sCatalogo + ";Persist Security Info=False;" + sUsuario + ";Password=" +
                           sUsuarioClave + ";";
                    }
                    else
                    {
                        {
                            sCadenaEnSQLClient = "Server=" + sServidor + ";" + sCatalogo + ";Trusted_Connection=Yes;";
                        }
                    }
                }
                else
                {
                    sCadenaEnSQLClient = sCadenaDeConexion;
                }
                sCadenaDeConexion = sCadenaEnSQLClient;
            }

            // An unknown code yields an empty provider name, which GetFactory rejects; that
            // exception lands in the catch like any open failure.
            try
            {
                factory = System.Data.Common.DbProviderFactories.GetFactory(ManejadorSeleccionado(bytManejadorBDEmpresas));
                cnn = factory.CreateConnection();
                cnn.ConnectionString = sCadenaDeConexion;
                cnn.Open();
            }
            catch (Exception ex)
            {
                if ((cnn != null))
                    cnn = null;
                sMensajeDeError = ex.ToString();
            }
            // Runs whether or not the open succeeded.
            sCadenaDeConexionGlobal = sCadenaDeConexion;

            return cnn;
        }

        /// <summary>
        /// The prefix checks are case-sensitive, so "dsn=x", unlike in the constructor, maps to 3
        /// (SQL Server), as does any string not matched here.
        /// </summary>
        public static byte DevuelveManejadorBaseDeDatos(string sCadenaDeConexion)
        {
            byte bytManejadorBaseDeDatos = 0;
            if (sCadenaDeConexion.StartsWith("Provider=Microsoft.Jet.OLEDB"))
            {
                bytManejadorBaseDeDatos = 2;
            }
            else if (sCadenaDeConexion.StartsWith("DSN="))
            {
                bytManejadorBaseDeDatos = 4;
            }
            else
            {
                bytManejadorBaseDeDatos = 3;
            }
            return bytManejadorBaseDeDatos;
        }

        /// <summary>
        /// Maps the codes 2, 3 and 4 to provider invariant names; any other code gives "".
        /// </summary>
        public static string ManejadorSeleccionado(byte bytManejadorBaseDeDatos)
        {
            string sManejadorSeleccionado = "";
            switch (bytManejadorBaseDeDatos)
            {
                case 2:
                    sManejadorSeleccionado = "System.Data.OleDb";
                    break;
                case 3:
                    sManejadorSeleccionado = "System.Data.SqlClient";
                    break;
                case 4:
                    sManejadorSeleccionado = "System.Data.Odbc";
                    break;
            }
            return sManejadorSeleccionado;
        }

        /// <summary>
        /// The connection must already be open. The provider is re-derived from its
        /// ConnectionString, and the returned reader stays open for the caller to read and close.
        /// </summary>
        public static DbDataReader DevuelveDataReader(DbConnection cnxBaseDatos, string sSentencia)
        {
            DbDataReader drdBaseDatos;
            DbProviderFactory factory = null;
            byte bytManejador = 0;
            bytManejador = DevuelveManejadorBaseDeDatos(cnxBaseDatos.ConnectionString);

            factory = System.Data.Common.DbProviderFactories.GetFactory(ManejadorSeleccionado(bytManejador));
            var cmdComando = factory.CreateCommand();
            cmdComando.CommandText = sSentencia;
            cmdComando.Connection = cnxBaseDatos;
            drdBaseDatos = cmdComando.ExecuteReader();
            cmdComando.Dispose();
            return drdBaseDatos;
        }

        /// <summary>
        /// The provider is re-derived from the connection string. Fill opens a closed connection
        /// and closes it again, but leaves an already open one open.
        /// </summary>
        public static DataTable DevuelveDataTable(DbConnection cnxBaseDatos, string sSentencia)
        {
            DbDataAdapter dbaAdaptador;
            DataTable dtDataTable;

            DbProviderFactory factory = null;
            byte bytManejador = 0;
            bytManejador = DevuelveManejadorBaseDeDatos(cnxBaseDatos.ConnectionString);

            factory = System.Data.Common.DbProviderFactories.GetFactory(ManejadorSeleccionado(bytManejador));

            
            var cmdComando = factory.CreateCommand();
            cmdComando.CommandText = sSentencia;
            cmdComando.Connection = cnxBaseDatos;
            dbaAdaptador = factory.CreateDataAdapter();
            dbaAdaptador.SelectCommand = cmdComando;
            dtDataTable = new DataTable();
            dbaAdaptador.Fill(dtDataTable);
            cmdComando.Dispose();
            
            return dtDataTable;
        }

        /// <summary>
        /// Returns column 0 of the last row, or "" when there are no rows. Exceptions from
        /// ExecuteReader propagate to the caller.
        /// </summary>
        public static string DevuelveValorConSentencia(DbConnection cnxBaseDatos, string sSentencia)
        {
            var cmdCommand = cnxBaseDatos.CreateCommand();
            cmdCommand.CommandText = sSentencia;
            var drdLector = cmdCommand.ExecuteReader();
 
            string sValor;
            string sValorDevuelto = "";
            sValor = "";
            if (drdLector.HasRows)
            {
                while (drdLector.Read())
                {
                    sValor = drdLector.GetValue(0).ToString();
                }
                sValorDevuelto = sValor;
            }
            drdLector.Close();
            drdLector.Dispose();
            cmdCommand.Dispose();
            return sValorDevuelto;
        }
        /// <summary>
        /// Runs the statement and discards the affected-row count.
        /// </summary>
        public static bool EjecutaSentencia(DbConnection cnxBaseDatos, string sSentencia)
        {
            int iRegistrosAfectados = 0;
            return EjecutaSentencia(cnxBaseDatos, sSentencia, ref iRegistrosAfectados);
        }
        /// <summary>
        /// An empty statement returns false without running. ExecuteReader is used so that
        /// RecordsAffected supplies the count for INSERT, UPDATE or DELETE. On failure the count
        /// becomes 0 and the error goes to sMensajeDeError; the command is disposed on both paths.
        /// </summary>
        public static bool EjecutaSentencia(DbConnection cnxBaseDatos, string sSentencia, ref int iRegistrosAfectados)
        {
            DbDataReader drdTemporal;
            bool bytRegresaValor = false;
            if (sSentencia != "")
            {
                var cmdCommand = cnxBaseDatos.CreateCommand();
                cmdCommand.CommandText = sSentencia;
                try
                {
                    drdTemporal = cmdCommand.ExecuteReader();
                    iRegistrosAfectados = drdTemporal.RecordsAffected;
                    bytRegresaValor = true;
                    drdTemporal.Close();
                    drdTemporal.Dispose();
                }
                catch (Exception ex)
                {
                    iRegistrosAfectados = 0;
                    bytRegresaValor = false;
                    sMensajeDeError = ex.ToString();
                }
                cmdCommand.Dispose();
            }
            return bytRegresaValor;
        }

    }
}
