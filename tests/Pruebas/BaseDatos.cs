/*
 * Gives the tests raw MySQL access through the connStringMySQL app setting, opening a new
 * connection for each call. Reiniciar truncates every table of the current schema and then re-runs
 * the INSERT lines of esquema.sql in one batch, so each test starts from the schema's base rows.
 * Parallel runs are turned off because all tests share this one database.
 */
using System.Configuration;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pruebas
{
    /// <summary>
    /// Acceso directo a la base de datos de las pruebas: deja las tablas con los datos base del esquema y escribe los datos de cada prueba
    /// </summary>
    public static class BaseDatos
    {
        public static string Cadena
        {
            get { return ConfigurationManager.AppSettings["connStringMySQL"]; }
        }

        public static void Reiniciar()
        {
            var tablas = Valores("SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE();");
            // Only lines that begin with INSERT are kept, so each base insert in esquema.sql must
            // fit on one unindented line.
            var datosBase = File.ReadLines("esquema.sql").Where(l => l.StartsWith("INSERT"));
            Ejecuta(string.Join(" ", tablas.Select(t => "TRUNCATE TABLE " + t + ";").Concat(datosBase)));
        }

        public static void Ejecuta(string sentencia)
        {
            using (var cnn = new MySqlConnection(Cadena))
            {
                cnn.Open();
                new MySqlCommand(sentencia, cnn).ExecuteNonQuery();
            }
        }

        public static string Valor(string sentencia)
        {
            // Gives the first column of the first row, or null when the query returns no rows.
            return Valores(sentencia).FirstOrDefault();
        }

        public static string[] Valores(string sentencia)
        {
            using (var cnn = new MySqlConnection(Cadena))
            {
                cnn.Open();
                using (var lector = new MySqlCommand(sentencia, cnn).ExecuteReader())
                {
                    var valores = new System.Collections.Generic.List<string>();
                    while (lector.Read())
                        valores.Add(System.Convert.ToString(lector.GetValue(0), System.Globalization.CultureInfo.InvariantCulture));
                    return valores.ToArray();
                }
            }
        }
    }
}
