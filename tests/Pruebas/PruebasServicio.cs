/*
 * Tests the class WSEntradaAlmacen, whose methods take and return JSON text carrying an Estatus
 * code and usually a Mensaje. The constructor resets the database before every test, and
 * ArticuloConIva loads a shared article fixture for the tests that need one. Database failures are
 * simulated by swapping the private static connection string of JaldaRex.Conexiones through
 * reflection and restoring it afterwards. Private members are reached the same way to build stored
 * passwords and to read connection errors. The warehouse entry tests then check the folios,
 * movement rows, stock, average cost and prices the service writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pruebas
{
    public class PruebasServicio
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own service
        /// object.
        /// </summary>
        private readonly WSEntradaAlmacen servicio = new WSEntradaAlmacen();

        public PruebasServicio()
        {
            // Every test starts from a freshly reset database and loads its own rows.
            BaseDatos.Reiniciar();
        }

        // Artículo ART1 con IVA 16 %: unidad base PZA y caja CAJ de 12, existencia 5 en el almacén A1
        private static void ArticuloConIva()
        {
            // CAJ has EQV_UND 12 and its own barcode. COS_REP is 0, so cost lookups start from
            // COS_UCO. Stock 5 is held both on the article and in A1.
            BaseDatos.Ejecuta(
                "INSERT INTO tblImpuestos (COD_IMP, POR_IMP) VALUES (1, 16);" +
                "INSERT INTO tblCatAlmacenes VALUES ('A1', 'Almacén central'), ('A2', 'Bodega');" +
                "INSERT INTO tblCatUnidades VALUES ('PZA', 'Pieza'), ('CAJ', 'Caja');" +
                "INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, COD_IMP, EXI_ACT) VALUES ('ART1', 'Jabón de tocador', 1, 5);" +
                "INSERT INTO tblUndCosPreArt (COD_UND, COD1_ART, EQV_UND, COD_BARRAS, PRE_UND, PRE_IVA, COS_PRO, COS_UCO, COS_REP) VALUES " +
                "('PZA', 'ART1', 1, '7501000000011', 10, 11.6, 6, 7, 0), ('CAJ', 'ART1', 12, '7501000000028', 110, 127.6, 72, 84, 0);" +
                "INSERT INTO tblCodArticuloExtra VALUES ('ART1', 'JABON');" +
                "INSERT INTO tblExiPorAlmacen VALUES ('ART1', 'A1', 5);" +
                "INSERT INTO tblPrecios (COD1_ART, COD_UND, COD_LISTA, PRE_ART, PRE_IVA) VALUES ('ART1', 'PZA', 1, 10, 11.6);");
        }

        /// <summary>
        /// Passwords are stored encoded with the service's private Base64Encode, reached by
        /// reflection, so the stored values match what Login accepts.
        /// </summary>
        private static string Codificada(string clave)
        {
            var metodo = typeof(WSEntradaAlmacen).GetMethod("Base64Encode", BindingFlags.NonPublic | BindingFlags.Instance);
            return (string)metodo.Invoke(new WSEntradaAlmacen(), new object[] { clave });
        }

        [Fact]
        public void TestConexionLeeLaVersion()
        {
            // Estatus 0 means the connection test worked.
            Assert.Equal(0, (int)JObject.Parse(servicio.TestConexion())["Estatus"]);
        }

        // Corre la acción con la cadena de conexión del servicio apuntando a un puerto sin base de datos
        private static void SinBaseDeDatos(Action accion)
        {
            // cxnBD is private and static, so the swap affects every connection opened during the
            // action. The finally block restores the saved value even when an assertion throws, so
            // later tests use the real database again.
            var cxnBD = typeof(WSEntradaAlmacen).Assembly.GetType("JaldaRex.Conexiones").GetField("cxnBD", BindingFlags.NonPublic | BindingFlags.Static);
            var cadena = (string)cxnBD.GetValue(null);
            cxnBD.SetValue(null, "Data Source=127.0.0.1;Port=1;Database=puntodeventa;User Id=root;Password=;");
            try
            {
                accion();
            }
            finally
            {
                cxnBD.SetValue(null, cadena);
            }
        }

        [Fact]
        public void TestConexionSinBaseDeDatosDaEstatus1()
        {
            // When the database cannot be reached, the reply carries Estatus 1 and a fixed
            // message.
            SinBaseDeDatos(() =>
            {
                var respuesta = JObject.Parse(servicio.TestConexion());
                Assert.Equal(1, (int)respuesta["Estatus"]);
                Assert.Equal("No se pudo obtener la información.", (string)respuesta["Mensaje"]);

                var conexiones = typeof(WSEntradaAlmacen).Assembly.GetType("JaldaRex.Conexiones");
                // The true argument lets Activator use a non-public constructor. On failure, the
                // instance method TestConexion answers N.
                var conexion = Activator.CreateInstance(conexiones, true);
                Assert.Equal("N", conexiones.GetMethod("TestConexion", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(conexion, null));
            });
        }

        [Fact]
        public void ConexionesGuardanElErrorDeLaSentenciaQueFalla()
        {
            // The instance field mensaje keeps the last database error. ejecuta returns false and
            // stores the server text, and after the field is cleared, stringValor returns empty
            // and stores the text again.
            var conexiones = typeof(WSEntradaAlmacen).Assembly.GetType("JaldaRex.Conexiones");
            var conexion = Activator.CreateInstance(conexiones, true);
            var mensaje = conexiones.GetField("mensaje", BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.False((bool)conexiones.GetMethod("ejecuta", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(conexion, new object[] { "UPDATE tblNoExiste SET A = 1;" }));
            Assert.Contains("doesn't exist", (string)mensaje.GetValue(conexion));
            mensaje.SetValue(conexion, "");
            Assert.Equal("", conexiones.GetMethod("stringValor", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(conexion, new object[] { "SELECT A FROM tblNoExiste;" }));
            Assert.Contains("doesn't exist", (string)mensaje.GetValue(conexion));
        }

        [Fact]
        public void LoginValidaUsuarioClaveEstatusYMenu()
        {
            // ADMIN has profile 0 and no menu row, ALM has menu entry mnuAlmES, CAJERO has only
            // mnuVentas and BAJA has ESTATUS 9.
            BaseDatos.Ejecuta(
                "INSERT INTO tblPerfiles VALUES (0, 'Administrador'), (2, 'Almacenista');" +
                "INSERT INTO tblUsuarios (COD_USU, NOM_USU, PASS1_USU, TIP_USU, ESTATUS) VALUES " +
                "('ADMIN', 'Ana Pérez', '" + Codificada("secreta") + "', 0, 0), ('ALM', 'Luis Gómez', '" + Codificada("clave") + "', 2, 0)," +
                "('CAJERO', 'Eva Ruiz', '" + Codificada("clave") + "', 2, 0), ('BAJA', 'Juan Díaz', '" + Codificada("clave") + "', 0, 9);" +
                "INSERT INTO tblMenusPV VALUES ('ALM', 61, 'mnuAlmES'), ('CAJERO', 61, 'mnuVentas');");

            // A valid login returns the user's name, profile description and code under Usuario.
            var administrador = JObject.Parse(servicio.Login("ADMIN", "secreta"));
            Assert.Equal(0, (int)administrador["Estatus"]);
            Assert.Equal("Ana Pérez", (string)administrador["Usuario"]["Nombre"]);
            Assert.Equal("Administrador", (string)administrador["Usuario"]["TipoDescripcion"]);
            Assert.Equal("ADMIN", (string)administrador["Usuario"]["Codigo_Usuario"]);

            var almacenista = JObject.Parse(servicio.Login("ALM", "clave"));
            Assert.Equal(0, (int)almacenista["Estatus"]);
            // Tipo comes back as text, not as a number.
            Assert.Equal("2", (string)almacenista["Usuario"]["Tipo"]);

            // The reply carries Estatus 1 for an unknown user and 2 for a wrong password. The
            // inactive user and the user without mnuAlmES each get their own message.
            Assert.Equal(1, (int)JObject.Parse(servicio.Login("NADIE", "clave"))["Estatus"]);
            Assert.Equal(2, (int)JObject.Parse(servicio.Login("ADMIN", "otra"))["Estatus"]);
            Assert.Equal("El usuario no está activo.", (string)JObject.Parse(servicio.Login("BAJA", "clave"))["Mensaje"]);
            Assert.Equal("El usuario no tiene acceso a la aplicación.", (string)JObject.Parse(servicio.Login("CAJERO", "clave"))["Mensaje"]);
        }

        [Fact]
        public void ListaAlmacenesDevuelveLosAlmacenes()
        {
            // With no warehouses, the list reports Estatus 2.
            Assert.Equal(2, (int)JObject.Parse(servicio.ListaAlmacenes())["Estatus"]);

            BaseDatos.Ejecuta("INSERT INTO tblCatAlmacenes VALUES ('A1', 'Almacén central'), ('A2', 'Bodega');");

            var respuesta = JObject.Parse(servicio.ListaAlmacenes());

            Assert.Equal(0, (int)respuesta["Estatus"]);
            // The warehouses are sorted before comparing, so the test does not depend on the order
            // the service returns.
            Assert.Equal(new[] { "A1|Almacén central", "A2|Bodega" },
                respuesta["Almacen"].Select(a => (string)a["cod_alm"] + "|" + (string)a["desc"]).OrderBy(s => s).ToArray());
        }

        [Fact]
        public void ConsultaArticuloPorCodigoBarrasYCodigoExtra()
        {
            ArticuloConIva();

            // The article code, the CAJ barcode and the extra code all resolve to ART1. For each
            // of them the reply describes base unit PZA, stock 5 in A1, cost 7.00 from COS_UCO and
            // price 11.60.
            foreach (var codigo in new[] { "ART1", "7501000000028", "JABON" })
            {
                var respuesta = JObject.Parse(servicio.ConsultaArticulo("{\"cod_art\":\"" + codigo + "\",\"cod_alm\":\"A1\"}"));
                Assert.Equal(0, (int)respuesta["Estatus"]);
                Assert.Equal("ART1", (string)respuesta["Articulo"]["cod_art"]);
                Assert.Equal("PZA", (string)respuesta["Articulo"]["unidad"]);
                Assert.Equal("Jabón de tocador", (string)respuesta["Articulo"]["desc"]);
                Assert.Equal(5m, decimal.Parse((string)respuesta["Articulo"]["cantidad"]));
                Assert.Equal("7.00", (string)respuesta["Articulo"]["costo"]);
                Assert.Equal("11.60", (string)respuesta["Articulo"]["pre_uni"]);
            }
        }

        [Fact]
        public void ConsultaArticuloTomaElCostoDisponibleYValidaCodigoYAlmacen()
        {
            ArticuloConIva();
            // The cost is COS_REP when it is not zero (6.50), otherwise COS_UCO, and otherwise
            // COS_PRO (6.00).
            Func<string> costo = () => (string)JObject.Parse(servicio.ConsultaArticulo("{\"cod_art\":\"ART1\",\"cod_alm\":\"A1\"}"))["Articulo"]["costo"];

            BaseDatos.Ejecuta("UPDATE tblUndCosPreArt SET COS_REP = 6.5 WHERE COD_UND = 'PZA';");
            Assert.Equal("6.50", costo());
            BaseDatos.Ejecuta("UPDATE tblUndCosPreArt SET COS_REP = 0, COS_UCO = 0 WHERE COD_UND = 'PZA';");
            Assert.Equal("6.00", costo());

            // Estatus 2 is returned for an unknown code, and 3 for an article with no stock row in
            // the requested warehouse.
            var desconocido = JObject.Parse(servicio.ConsultaArticulo("{\"cod_art\":\"NOEXISTE\",\"cod_alm\":\"A1\"}"));
            Assert.Equal(2, (int)desconocido["Estatus"]);
            var otroAlmacen = JObject.Parse(servicio.ConsultaArticulo("{\"cod_art\":\"ART1\",\"cod_alm\":\"A2\"}"));
            Assert.Equal(3, (int)otroAlmacen["Estatus"]);
        }

        [Fact]
        public void ListaUnidadesArtDevuelveUnidadesConDescripcionYEquivalencia()
        {
            ArticuloConIva();

            var respuesta = JObject.Parse(servicio.ListaUnidadesArt("ART1"));

            Assert.Equal(0, (int)respuesta["Estatus"]);
            // Each unit of ART1 is listed with its catalogue description and equivalence, sorted
            // for comparison.
            Assert.Equal(new[] { "CAJ|Caja|12", "PZA|Pieza|1" },
                respuesta["Lista"].Select(u => (string)u["cod_und"] + "|" + (string)u["desc"] + "|" + decimal.Parse((string)u["equivalencia"]).ToString("0"))
                    .OrderBy(s => s).ToArray());
        }

        [Fact]
        public void EntradaAlmacenRegistraMovimientoExistenciasCostosYPrecios()
        {
            ArticuloConIva();
            // ART2 has a stock row of 0 in A1 and a list 1 price of 20 and 23.2, but no prices on
            // its unit row.
            BaseDatos.Ejecuta("INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, COD_IMP) VALUES ('ART2', 'Cepillo', 1);" +
                "INSERT INTO tblUndCosPreArt (COD_UND, COD1_ART, EQV_UND) VALUES ('PZA', 'ART2', 1);" +
                "INSERT INTO tblExiPorAlmacen VALUES ('ART2', 'A1', 0);" +
                "INSERT INTO tblPrecios (COD1_ART, COD_UND, COD_LISTA, PRE_ART, PRE_IVA) VALUES ('ART2', 'PZA', 1, 20, 23.2);");

            // The first entry has two lines and the second has one, and each entry takes the next
            // folio.
            var primera = JObject.Parse(servicio.EntradaAlmacen("{\"cod_alm\":\"A1\",\"cod_usu\":\"ALM\",\"Articulo\":[" +
                "{\"cod_art\":\"ART1\",\"cantidad\":\"10\",\"unidad\":\"PZA\",\"costo\":8,\"pre_uni\":\"17.4\"}," +
                "{\"cod_art\":\"ART2\",\"cantidad\":\"2\",\"unidad\":\"PZA\",\"costo\":3,\"pre_uni\":\"0\"}]}"));
            var segunda = JObject.Parse(servicio.EntradaAlmacen("{\"cod_alm\":\"A1\",\"cod_usu\":\"ALM\",\"Articulo\":[" +
                "{\"cod_art\":\"ART1\",\"cantidad\":\"30\",\"unidad\":\"PZA\",\"costo\":12,\"pre_uni\":\"17.4\"}]}"));

            Assert.Equal(0, (int)primera["Estatus"]);
            Assert.Equal("PS1EALM000001", (string)primera["Mensaje"]);
            Assert.Equal("PS1EALM000002", (string)segunda["Mensaje"]);
            // Both counters end at 000003, the folio for the next entry.
            Assert.Equal("000003", BaseDatos.Valor("SELECT FOL_CON FROM tblConceptos WHERE COD_CON = 'EALM';"));
            Assert.Equal("000003", BaseDatos.Valor("SELECT FOL_TIP FROM tblTipoConcepto WHERE COD_TIP = 'EALM';"));

            // The header holds 2 lines, a total quantity of 12 and a cost of 10 * 8 + 2 * 3 = 86.
            Assert.Equal("PS1EALM000001|2|12.0000|86.0000|A1|ALM",
                BaseDatos.Valor("SELECT CONCAT_WS('|', FOL_GRL, NUM_REN, SUM_CAN, COS_TOT, COD_ALM, COD_USU) FROM tblGralAlmacen WHERE REF_MOV = 'PS1EALM000001';"));
            Assert.Equal(new[] { "ART1|10.0000|8.0000|PS1EALM000001", "ART2|2.0000|3.0000|PS1EALM000001" },
                BaseDatos.Valores("SELECT CONCAT_WS('|', COD1_ART, CAN_REN, COS_UNI, FOL_GRL) FROM tblRenAlmacen WHERE REF_MOV = 'PS1EALM000001' ORDER BY COD1_ART;"));
            // There is one cost row per line of the first entry.
            Assert.Equal("2", BaseDatos.Valor("SELECT COUNT(*) FROM tblCostos WHERE REF_MOV = 'PS1EALM000001' AND TIP_MOV = 'EALM';"));

            // Stock is 5 + 10 + 30 = 45, both on the article and in A1.
            Assert.Equal("45.0000|45.0000", BaseDatos.Valor("SELECT CONCAT_WS('|', a.EXI_ACT, e.EXI_ALM) FROM tblCatArticulos a JOIN tblExiPorAlmacen e ON e.COD1_ART = a.COD1_ART WHERE a.COD1_ART = 'ART1';"));
            // Costo promedio de las capas EALM: (10 * 8 + 30 * 12) / 40
            Assert.Equal("11.0000", BaseDatos.Valor("SELECT COS_PROM FROM tblpromedios WHERE COD1_ART = 'ART1';"));
            // The entered price 17.4 with tax gives 17.4 / 1.16 = 15 without tax. COS_UCO takes
            // the last cost, 12, and COS_PRO the average, 11. List 1 in tblPrecios receives the
            // same prices.
            Assert.Equal("15.0000|17.4000|12.0000|11.0000",
                BaseDatos.Valor("SELECT CONCAT_WS('|', PRE_UND, PRE_IVA, COS_UCO, COS_PRO) FROM tblUndCosPreArt WHERE COD1_ART = 'ART1' AND COD_UND = 'PZA';"));
            Assert.Equal("15.0000|17.4000", BaseDatos.Valor("SELECT CONCAT_WS('|', PRE_ART, PRE_IVA) FROM tblPrecios WHERE COD1_ART = 'ART1' AND COD_LISTA = 1;"));
            // Sin precio capturado toma el de la lista 1: 23.2 con IVA
            Assert.Equal("20.0000|23.2000", BaseDatos.Valor("SELECT CONCAT_WS('|', PRE_ART, PRE_IVA) FROM tblPrecios WHERE COD1_ART = 'ART2' AND COD_LISTA = 1;"));
        }

        [Fact]
        public void EntradaAlmacenSinBaseDeDatosTerminaConError()
        {
            // Without a database, the entry answers Estatus 1 and a fixed message.
            SinBaseDeDatos(() =>
            {
                var respuesta = JObject.Parse(servicio.EntradaAlmacen("{\"cod_alm\":\"A1\",\"cod_usu\":\"ALM\",\"Articulo\":[{\"cod_art\":\"ART1\",\"cantidad\":\"1\",\"unidad\":\"PZA\",\"costo\":8,\"pre_uni\":\"13\"}]}"));
                Assert.Equal(1, (int)respuesta["Estatus"]);
                Assert.Equal("No se pudo guardar.", (string)respuesta["Mensaje"]);
            });
        }

        [Fact]
        public void EntradaAlmacenSeGuardaAunqueOtroEscribaElArchivoDeDepuracion()
        {
            ArticuloConIva();

            // Holding the debug file open with FileShare.None blocks any other writer. The entry
            // must still be saved, leaving the folio counter at 000002 and one line.
            using (new FileStream(@"C:\temp\MensajeBD.txt", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var respuesta = JObject.Parse(servicio.EntradaAlmacen("{\"cod_alm\":\"A1\",\"cod_usu\":\"ALM\",\"Articulo\":[{\"cod_art\":\"ART1\",\"cantidad\":\"1\",\"unidad\":\"PZA\",\"costo\":8,\"pre_uni\":\"13\"}]}"));
                Assert.Equal("PS1EALM000001", (string)respuesta["Mensaje"]);
            }
            Assert.Equal("000002", BaseDatos.Valor("SELECT FOL_CON FROM tblConceptos WHERE COD_CON = 'EALM';"));
            Assert.Equal("1", BaseDatos.Valor("SELECT NUM_REN FROM tblGralAlmacen WHERE REF_MOV = 'PS1EALM000001';"));
        }

        [Fact]
        public void EntradaAlmacenInformaElRenglonQueNoSeGuardo()
        {
            ArticuloConIva();
            BaseDatos.Ejecuta("INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, COD_IMP) VALUES ('ART2', 'Cepillo', 1);" +
                "INSERT INTO tblUndCosPreArt (COD_UND, COD1_ART, EQV_UND) VALUES ('PZA', 'ART2', 1);");
            // En el modo estricto de MySQL / MariaDB el renglón con la cantidad vacía no se guarda
            BaseDatos.Ejecuta("SET GLOBAL sql_mode = 'STRICT_TRANS_TABLES';");
            // Pools are cleared so that new connections pick up the global mode. The finally block
            // sets a permissive mode and clears the pools again for later tests.
            MySqlConnection.ClearAllPools();
            try
            {
                var respuesta = JObject.Parse(servicio.EntradaAlmacen("{\"cod_alm\":\"A1\",\"cod_usu\":\"ALM\",\"Articulo\":[" +
                    "{\"cod_art\":\"ART1\",\"cantidad\":\"10\",\"unidad\":\"PZA\",\"costo\":8,\"pre_uni\":\"17.4\"}," +
                    "{\"cod_art\":\"ART2\",\"cantidad\":\"\",\"unidad\":\"PZA\",\"costo\":3,\"pre_uni\":\"23.2\"}]}"));

                // The reply names the article that failed and the folio, and only ART1's line
                // remains stored.
                Assert.Equal(1, (int)respuesta["Estatus"]);
                Assert.Equal("No se pudo guardar el artículo ART2 en la entrada PS1EALM000001.", (string)respuesta["Mensaje"]);
            }
            finally
            {
                BaseDatos.Ejecuta("SET GLOBAL sql_mode = 'NO_ENGINE_SUBSTITUTION';");
                MySqlConnection.ClearAllPools();
            }
            Assert.Equal(new[] { "ART1" }, BaseDatos.Valores("SELECT COD1_ART FROM tblRenAlmacen WHERE REF_MOV = 'PS1EALM000001';"));
        }

        [Fact]
        public void EntradaAlmacenRedondeaPreciosSegunParametros()
        {
            ArticuloConIva();
            // Turns on one decimal and truncation for the prices computed during the entry.
            BaseDatos.Ejecuta("UPDATE tblParametrosGenerales SET PRECIO_DECIMAL = 1, PRECIO_TRUNCAR = 1;");

            servicio.EntradaAlmacen("{\"cod_alm\":\"A1\",\"cod_usu\":\"ALM\",\"Articulo\":[{\"cod_art\":\"ART1\",\"cantidad\":\"1\",\"unidad\":\"PZA\",\"costo\":8,\"pre_uni\":\"13\"}]}");

            // 13 / 1.16 = 11.2069, truncado a un decimal
            Assert.Equal("11.2000", BaseDatos.Valor("SELECT PRE_UND FROM tblUndCosPreArt WHERE COD1_ART = 'ART1' AND COD_UND = 'PZA';"));
        }
    }
}
