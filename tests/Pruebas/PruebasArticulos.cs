/*
 * Tests the article lookup and validation of PS_Articulos against the shared test database. The
 * constructor resets the database and inserts one fixture: two taxes, a currency, five catalog
 * articles with units, extra codes, warehouse types, a segment link, a package and a TA100 row in
 * tblMontosTA. xUnit builds a new instance for each test, so every test starts from that fixture.
 * Articulo.DefinicionArticulo fills one instance's properties from any code of an article.
 * ValidacionArticulo answers yes or no questions about a code and leaves its reason in
 * MensajeDevuelto. Some tests add rows of their own first, and one reaches the Conexiones type by
 * reflection.
 */
using System;
using System.Reflection;
using MySql.Data.MySqlClient;
using PS_Articulos;
using Xunit;
using Validacion = PS_Articulos.ValidacionArticulo.PSValidacionDeArticulo;
using Movimientos = PS_Articulos.ValidacionArticulo.PSValidacionDeMovimientos;

namespace Pruebas
{
    public class PruebasArticulos
    {
        private readonly ValidacionArticulo validacion = new ValidacionArticulo();
        private readonly string cadena = BaseDatos.Cadena;

        // ART1: artículo en dólares con IVA e IEPS, unidad base PZA y caja con código de barras que también es código extra.
        // SEG1 es segmento del segmentable MAG1; SERV es un servicio; PAQ1 es un paquete que contiene a ART1.
        public PruebasArticulos()
        {
            BaseDatos.Reiniciar();
            // Several assertions depend on these exact values: tax codes 1 and 2 give 16 and 8,
            // COD_EMPRESA 3 is read back for ART1, and the bar code 7501000000028 is both the CAJ
            // unit's code and an extra code of ART1.
            BaseDatos.Ejecuta(
                "INSERT INTO tblImpuestos (COD_IMP, POR_IMP, GRAVA_IMP, INTEGRA_IMP) VALUES (1, 16, 0, 1), (2, 8, 0, 0);" +
                "INSERT INTO tblMonedas (COD_MON, TIP_CAM) VALUES (2, 18.5);" +
                "INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, DES2_ART, COD_IMP, IMP2_ART, COD_MON, PTO_MAR, REST_PTOS, ART_CAD, COD_EMPRESA) VALUES " +
                "('ART1', 'Jabón de tocador', 'Aroma lavanda', 1, 2, 2, 25, 0, 1, 3);" +
                "INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, COD_TIPO, ES_SERVICIO, ART_PAQ) VALUES " +
                "('MAG1', 'Queso entero', 2, 0, 0), ('SEG1', 'Queso rebanado', 3, 0, 0), ('SERV', 'Instalación', 1, 1, 0), ('PAQ1', 'Paquete baño', 1, 0, 1);" +
                "INSERT INTO tblUndCosPreArt (COD_UND, COD1_ART, EQV_UND, COD_BARRAS) VALUES " +
                "('PZA', 'ART1', 1, '7501000000011'), ('CAJ', 'ART1', 12, '7501000000028'), ('KG', 'SEG1', 1, ''), ('KG', 'MAG1', 1, '');" +
                "INSERT INTO tblCodArticuloExtra VALUES ('ART1', '7501000000028'), ('ART1', 'JABON');" +
                "INSERT INTO tblArtTiposAlmacen VALUES ('ART1', 1), ('SEG1', 1), ('SERV', 2);" +
                "INSERT INTO tblSegmentables VALUES ('MAG1', 'SEG1');" +
                "INSERT INTO tblEncPaquetes (COD1_PAQ, ES_DEPEND) VALUES ('PAQ1', 0);" +
                "INSERT INTO tblRenPaquetes VALUES ('PAQ1', 'ART1');" +
                "INSERT INTO tblMontosTA VALUES ('TA100');");
        }

        [Fact]
        public void DefinicionArticuloDevuelveDescripcionImpuestosMonedaYUnidades()
        {
            var articulo = new Articulo();
            // The CAJ bar code is used so the test can check that the article resolves to ART1
            // while the unit of the code is CAJ.
            string codigo = "7501000000028";

            Assert.True(articulo.DefinicionArticulo(cadena, ref codigo));
            Assert.Equal("ART1", articulo.CodigoPrincipalArticulo);
            Assert.Equal("Jabón de tocador", articulo.Descripcion1Articulo);
            Assert.Equal("Aroma lavanda", articulo.Descripcion2Articulo);
            // The values are boxed in object arrays, so their types must match as well: the codes
            // are int and the percentages decimal, and 16 would not equal 16m.
            Assert.Equal(new object[] { 1, 16m, 2, 8m }, new object[] { articulo.CodigoImpuesto1, articulo.PorcentajeImpuesto1, articulo.CodigoImpuesto2, articulo.PorcentajeImpuesto2 });
            Assert.True(articulo.Impuesto1Integrado);
            Assert.False(articulo.Impuesto2Integrado);
            Assert.Equal(2, articulo.CodigoDeMoneda);
            // Currency 2 of ART1 takes TIP_CAM 18.5 from tblMonedas.
            Assert.Equal(18.5m, articulo.TipoDeCambio);
            Assert.Equal(25m, articulo.MargenDeUtilidad);
            Assert.Equal("PZA", articulo.UnidadBaseArticulo);
            Assert.Equal("CAJ", articulo.UnidadCodigoArticulo);
            // Points are expected with REST_PTOS 0, and active expiry with ART_CAD 1.
            Assert.True(articulo.ArticuloGeneraPuntos);
            Assert.True(articulo.ArticuloConCaducidadActiva);
            // ART1 has no row in tblMontosTA, which holds only TA100.
            Assert.False(articulo.EsRecargaDeTiempoAire);

            string desconocido = "NOEXISTE";
            Assert.False(articulo.DefinicionArticulo(cadena, ref desconocido));
            // After the failure the fields are defaults: empty text, zero codes and amounts, but
            // currency 1 with exchange rate 1m, not 0.
            Assert.Equal("Artículo no encontrado: NOEXISTE", articulo.MensajeDevuelto);
            // No conserva los datos de ART1
            Assert.Equal(new object[] { "", 0, 0m, 0, 1, 1m, 0m, false, false },
                new object[] { articulo.Descripcion1Articulo, articulo.CodigoImpuesto1, articulo.PorcentajeImpuesto1, articulo.CodigoImpuesto2, articulo.CodigoDeMoneda,
                    articulo.TipoDeCambio, articulo.MargenDeUtilidad, articulo.ArticuloGeneraPuntos, articulo.ArticuloConCaducidadActiva });

            // A later success must clear the failure message, so MensajeDevuelto does not carry
            // over between calls.
            Assert.True(articulo.DefinicionArticulo(cadena, ref codigo));
            Assert.Equal("", articulo.MensajeDevuelto);
        }

        [Fact]
        public void DefinicionArticuloGuardaCadaArticuloEnSuInstanciaConFechasEImpuestos()
        {
            // Only ART1 gets the three dates; SERV's row keeps whatever its columns default to.
            BaseDatos.Ejecuta("UPDATE tblCatArticulos SET FEC_UCO = '2026-03-01', FEC_UCP = '2026-02-01', FEC_ING = '2025-01-15' WHERE COD1_ART = 'ART1';");
            var articulo = new Articulo();
            // Two instances show that values are kept per instance: loading SERV into otro must
            // leave articulo unchanged.
            var otro = new Articulo();
            string codigo = "ART1";
            string servicio = "SERV";

            Assert.True(articulo.DefinicionArticulo(cadena, ref codigo));
            Assert.True(otro.DefinicionArticulo(cadena, ref servicio));
            Assert.Equal("Jabón de tocador", articulo.Descripcion1Articulo);
            Assert.Equal(new[] { new DateTime(2026, 3, 1), new DateTime(2026, 2, 1), new DateTime(2025, 1, 15) },
                new[] { articulo.FechaDeUltimaCompra, articulo.FechaDeCambioDePrecio, articulo.FechaDeAlta });
            // SERV has no FEC_ING set by the test, and the test expects today's date as its
            // FechaDeAlta.
            Assert.Equal(DateTime.Today, otro.FechaDeAlta);

            // SERV tiene el impuesto 0, sin renglón en tblImpuestos: no conserva los impuestos de ART1
            Assert.True(articulo.DefinicionArticulo(cadena, ref servicio));
            // Worked case: after ART1 gave 16 and 8, reloading the same instance with SERV must
            // give 0 and 0 and clear the integration flag.
            Assert.Equal(new object[] { 0m, false, 0m }, new object[] { articulo.PorcentajeImpuesto1, articulo.Impuesto1Integrado, articulo.PorcentajeImpuesto2 });
        }

        [Fact]
        public void ConexionesCuentaLosRegistrosAfectadosYRegistraLosErrores()
        {
            // The type is found by its full name in the assembly of Articulo; if the name changes,
            // GetType gives null and the test fails.
            var conexiones = typeof(Articulo).Assembly.GetType("JaldaRex.Conexiones");
            // datatableBD and stringValor below receive only a query, so Conexion is called first
            // with the connection string.
            conexiones.GetMethod("Conexion").Invoke(null, new object[] { cadena });
            // The third element is the by-ref count; Invoke writes the value back into this array,
            // where argumentos[2] reads it.
            var argumentos = new object[] { cadena, "UPDATE tblCatArticulos SET PTO_MAR = 1 WHERE COD_TIPO = 1;", 0 };

            Assert.True((bool)conexiones.GetMethod("EjecutaSentencia", new[] { typeof(string), typeof(string), typeof(int).MakeByRefType() }).Invoke(null, argumentos));
            // MAG1 has COD_TIPO 2 and SEG1 has 3, so the count of 3 needs SERV, PAQ1 and ART1,
            // whose insert sets no COD_TIPO.
            Assert.Equal(3, (int)argumentos[2]);

            // Reflection wraps the thrown exception, so the MySqlException is the inner one:
            // datatableBD lets database errors propagate.
            var error = Assert.Throws<TargetInvocationException>(() => conexiones.GetMethod("datatableBD").Invoke(null, new object[] { "SELECT * FROM tblNoExiste;" }));
            Assert.IsType<MySqlException>(error.InnerException);
            // stringValor does not throw: it returns an empty string and keeps the server message
            // in the static field sMensajeDeError.
            Assert.Equal("", conexiones.GetMethod("stringValor").Invoke(null, new object[] { "SELECT COD1_ART FROM tblTampocoExiste;" }));
            Assert.Contains("tblTampocoExiste", (string)conexiones.GetField("sMensajeDeError").GetValue(null));
        }

        [Fact]
        public void ResuelveCodigoPrincipalTipoUnidadBaseYEmpresa()
        {
            // An extra code resolves to its article, a principal code to itself, and an unknown
            // code comes back unchanged.
            Assert.Equal("ART1", validacion.CodigoPrincipalDelArticulo(cadena, "JABON"));
            Assert.Equal("ART1", validacion.CodigoPrincipalDelArticulo(cadena, "ART1"));
            Assert.Equal("NOEXISTE", validacion.CodigoPrincipalDelArticulo(cadena, "NOEXISTE"));

            Assert.Equal(ValidacionArticulo.PSTipoDeCodigo.EsCodigoPrincipal, validacion.ValidarTipoDeCodigo(cadena, "ART1"));
            Assert.Equal(ValidacionArticulo.PSTipoDeCodigo.EsCodigoAlterno, validacion.ValidarTipoDeCodigo(cadena, "JABON"));
            Assert.Equal(ValidacionArticulo.PSTipoDeCodigo.NoExiste, validacion.ValidarTipoDeCodigo(cadena, "NOEXISTE"));

            // The bar code is on the CAJ row, so CAJ comes back even though the same text is also
            // an extra code of ART1.
            Assert.Equal("CAJ", validacion.UnidadBaseDelArticuloCapturado(cadena, "7501000000028"));
            Assert.Equal("PZA", validacion.UnidadBaseDelArticuloCapturado(cadena, "ART1"));
            Assert.Equal("PZA", validacion.UnidadBaseDelArticuloCapturado(cadena, "JABON"));
            // SERV has no row in tblUndCosPreArt, so the result is empty and the message explains
            // why.
            Assert.Equal("", validacion.UnidadBaseDelArticuloCapturado(cadena, "SERV"));
            Assert.Equal("Unidad base no definida", validacion.MensajeDevuelto);

            // JABON resolves to ART1 and gives its COD_EMPRESA 3; an unknown article gives 1, not
            // 0.
            Assert.Equal(3, validacion.EmpresaDelArticulo(cadena, "JABON"));
            Assert.Equal(1, validacion.EmpresaDelArticulo(cadena, "NOEXISTE"));
        }

        [Fact]
        public void ValidarCodigoExtraEnBDRechazaCodigosYaAsignados()
        {
            Assert.True(validacion.ValidarCodigoExtraEnBD(cadena, "SERV", "NUEVO"));
            // An extra code is accepted again for the article that owns it, but refused for any
            // other article.
            Assert.True(validacion.ValidarCodigoExtraEnBD(cadena, "ART1", "JABON"));
            Assert.False(validacion.ValidarCodigoExtraEnBD(cadena, "SERV", "JABON"));
            Assert.Equal("El código ya está asignado a un artículo", validacion.MensajeDevuelto);
            // A principal code counts as assigned as well.
            Assert.False(validacion.ValidarCodigoExtraEnBD(cadena, "SERV", "ART1"));
        }

        [Fact]
        public void ValidarArticuloClasificaElArticulo()
        {
            Assert.True(validacion.ValidarArticulo(cadena, "JABON", Validacion.Existe));
            Assert.False(validacion.ValidarArticulo(cadena, "NOEXISTE", Validacion.Existe));
            // The test inserts no VTADIA row, yet expects the code to be reserved.
            Assert.True(validacion.ValidarArticulo(cadena, "VTADIA", Validacion.EsArticuloReservado));
            Assert.True(validacion.ValidarArticulo(cadena, "ART1", Validacion.EstaCaducidadActiva));
            Assert.True(validacion.ValidarArticulo(cadena, "SERV", Validacion.EsServicio));
            // The message is set here even though the answer is true.
            Assert.Equal("El código pertenece a un servicio", validacion.MensajeDevuelto);
            Assert.False(validacion.ValidarArticulo(cadena, "ART1", Validacion.EsServicio));
            // TA100 exists only in tblMontosTA, not in the catalog.
            Assert.True(validacion.ValidarArticulo(cadena, "TA100", Validacion.EsTiempoAire));
            Assert.True(validacion.ValidarArticulo(cadena, "PAQ1", Validacion.EsPaquete));
            // JABON resolves to ART1, which tblRenPaquetes lists inside PAQ1.
            Assert.True(validacion.ValidarArticulo(cadena, "JABON", Validacion.EstaEnPaquete));
            // Both answers come from the single tblSegmentables row that links MAG1 to SEG1.
            Assert.True(validacion.ValidarArticulo(cadena, "SEG1", Validacion.EsSegmento));
            Assert.True(validacion.ValidarArticulo(cadena, "MAG1", Validacion.EsSegmentable));
            Assert.True(validacion.ValidarArticulo(cadena, "ART1", Validacion.EsMercancia));
            Assert.True(validacion.ValidarArticulo(cadena, "ART1", Validacion.EsSoloMercancia));
            // SERV has ES_SERVICIO 1, so it fails the goods and consignment check.
            Assert.False(validacion.ValidarArticulo(cadena, "SERV", Validacion.EsMercancia_y_Consignacion));
        }

        [Fact]
        public void ValidarArticuloRevisaLasAgrupaciones()
        {
            // BLQ holds ART1 and PRC holds SEG1; the two groupings differ only in their last flag.
            BaseDatos.Ejecuta("INSERT INTO tblCatAgrupacionArt VALUES ('BLQ', 1, 1), ('PRC', 1, 0);" +
                "INSERT INTO tblGpoArticulos VALUES ('BLQ', 'ART1'), ('PRC', 'SEG1');");

            Assert.True(validacion.ValidarArticulo(cadena, "ART1", Validacion.EnAgrupaBloqueada));
            // SEG1 is grouped, but in PRC, not in the blocked grouping.
            Assert.False(validacion.ValidarArticulo(cadena, "SEG1", Validacion.EnAgrupaBloqueada));
            Assert.True(validacion.ValidarArticulo(cadena, "SEG1", Validacion.EnAgrupaPermCambiaPrecio));
            Assert.False(validacion.ValidarArticulo(cadena, "ART1", Validacion.EnAgrupacionLibre));
            // MAG1 belongs to no grouping and counts as free; ART1, which is grouped, does not.
            Assert.True(validacion.ValidarArticulo(cadena, "MAG1", Validacion.EnAgrupacionLibre));
        }

        [Fact]
        public void ValidarMovimientosBuscaEnCadaTipoDeMovimiento()
        {
            // E1 is a header with concept EALM and one line for ART1, which makes an entry. SERV
            // gets a sale row and ART1 a purchase row.
            BaseDatos.Ejecuta("INSERT INTO tblGralAlmacen (REF_MOV, CON_GRL) VALUES ('E1', 'EALM');" +
                "INSERT INTO tblRenAlmacen (REF_MOV, COD1_ART) VALUES ('E1', 'ART1');" +
                "INSERT INTO tblRenVentas VALUES ('SERV');" +
                "INSERT INTO tblComprasRen VALUES ('ART1');");

            Assert.True(validacion.ValidarMovimientos(cadena, "ART1", Movimientos.Hay_EntradasDeAlmacen));
            Assert.Equal("El Artículo tiene movimientos registrados", validacion.MensajeDevuelto);
            // No exit rows exist for any article.
            Assert.False(validacion.ValidarMovimientos(cadena, "ART1", Movimientos.Hay_SalidasDeAlmacen));
            // A sale alone is enough for Hay_Movimientos, yet SERV has no warehouse movements.
            Assert.True(validacion.ValidarMovimientos(cadena, "SERV", Movimientos.Hay_Movimientos));
            Assert.True(validacion.ValidarMovimientos(cadena, "SERV", Movimientos.Hay_Ventas));
            Assert.False(validacion.ValidarMovimientos(cadena, "SERV", Movimientos.Hay_MovimientosDeAlmacen));
            // MAG1 appears in no movement table.
            Assert.False(validacion.ValidarMovimientos(cadena, "MAG1", Movimientos.Hay_Compras));
            // Los movimientos guardan el código principal: un código extra se busca como ART1
            Assert.True(validacion.ValidarMovimientos(cadena, "JABON", Movimientos.Hay_Compras));
        }

        [Fact]
        public void ArticuloEstaRestringidoSegunDiaYFechas()
        {
            // ART1 is flagged every day with no date range; SEG1 is flagged every day but its
            // range ended yesterday; MAG1's row leaves every flag at its default.
            BaseDatos.Ejecuta("INSERT INTO tblArtRestringe (COD1_ART, ACT_LUN, ACT_MAR, ACT_MIE, ACT_JUE, ACT_VIE, ACT_SAB, ACT_DOM) VALUES ('ART1', 1, 1, 1, 1, 1, 1, 1);" +
                "INSERT INTO tblArtRestringe (COD1_ART, ACT_FEC, FEC_INI, FEC_FIN, ACT_LUN, ACT_MAR, ACT_MIE, ACT_JUE, ACT_VIE, ACT_SAB, ACT_DOM) VALUES " +
                "('SEG1', 1, CURDATE() - INTERVAL 10 DAY, CURDATE() - INTERVAL 1 DAY, 1, 1, 1, 1, 1, 1, 1);" +
                "INSERT INTO tblArtRestringe (COD1_ART) VALUES ('MAG1');");

            Assert.True(validacion.ArticuloEstaRestringido(cadena, "JABON"));
            Assert.Equal("Restringida la venta del artículo", validacion.MensajeDevuelto);
            // The range ending yesterday no longer applies, so SEG1 is not restricted today.
            Assert.False(validacion.ArticuloEstaRestringido(cadena, "SEG1"));
            // MAG1's row of default flags does not restrict it.
            Assert.False(validacion.ArticuloEstaRestringido(cadena, "MAG1"));
        }

        [Fact]
        public void AplicaAlDiaRevisaElDiaDeLaSemana()
        {
            var lunes = new DateTime(2026, 12, 7);

            // The flags follow the order of the ACT_LUN to ACT_DOM columns: the first matches
            // lunes, and the six others set without it give false.
            Assert.True(validacion.AplicaAlDia(1, 0, 0, 0, 0, 0, 0, lunes));
            Assert.False(validacion.AplicaAlDia(0, 1, 1, 1, 1, 1, 1, lunes));
            // The seventh flag matches the date six days after lunes.
            Assert.True(validacion.AplicaAlDia(0, 0, 0, 0, 0, 0, 1, lunes.AddDays(6)));
        }

        [Fact]
        public void ValidarArticuloParaVentaSegunTipoDeAlmacen()
        {
            Assert.True(validacion.ValidarArticuloParaVenta(cadena, "JABON"));
            // MAG1 has no tblArtTiposAlmacen row and still passes, while SERV, with type 2, is
            // refused.
            Assert.True(validacion.ValidarArticuloParaVenta(cadena, "MAG1"));
            Assert.False(validacion.ValidarArticuloParaVenta(cadena, "SERV"));
            Assert.Equal("El Artículo no pertenece al almacén", validacion.MensajeDevuelto);
        }

        [Fact]
        public void SegmentosYSegmentables()
        {
            Assert.True(validacion.ArticuloEsSegmentoDe(cadena, "SEG1", "MAG1"));
            Assert.False(validacion.ArticuloEsSegmentoDe(cadena, "ART1", "MAG1"));
            // The lookup returns the segmentable and also writes a message naming both codes.
            Assert.Equal("MAG1", validacion.SegmentableDelArticulo(cadena, "SEG1"));
            Assert.Equal("El artículo SEG1 es segmento de MAG1", validacion.MensajeDevuelto);

            // An existing segmentable or an unused code is accepted; ART1 is taken, and the extra
            // code JABON fails with a different message.
            Assert.True(validacion.ValidarCodigoParaSegmentable(cadena, "MAG1"));
            Assert.True(validacion.ValidarCodigoParaSegmentable(cadena, "NUEVO"));
            Assert.False(validacion.ValidarCodigoParaSegmentable(cadena, "ART1"));
            Assert.Equal("El código ya está asignado a un artículo", validacion.MensajeDevuelto);
            Assert.False(validacion.ValidarCodigoParaSegmentable(cadena, "JABON"));
            Assert.Equal("Código no válido para segmentable", validacion.MensajeDevuelto);
        }

        [Fact]
        public void ValidarCodigoParaSegmentoRevisaUnidadImpuestosYSegmentable()
        {
            // Passes with unit KG, like MAG1's unit row, and taxes 0 and 0, which match MAG1,
            // whose insert sets no tax.
            Assert.True(validacion.ValidarCodigoParaSegmento(cadena, "SEG1", "MAG1", "KG", 0, 0, true));

            Assert.False(validacion.ValidarCodigoParaSegmento(cadena, "SEG1", "MAG1", "PZA", 0, 0, true));
            Assert.Equal("La unidad base del segmento no corresponde a la de su segmentable", validacion.MensajeDevuelto);
            // A first tax of 1 no longer matches MAG1's.
            Assert.False(validacion.ValidarCodigoParaSegmento(cadena, "SEG1", "MAG1", "KG", 1, 0, true));
            Assert.Equal("Los impuestos del segmento no corresponden a los de su segmentable", validacion.MensajeDevuelto);
            // SERV is rejected, and the message names the code.
            Assert.False(validacion.ValidarCodigoParaSegmento(cadena, "SERV", "MAG1", "KG", 0, 0, false));
            Assert.Equal("Código no válido para segmento: SERV", validacion.MensajeDevuelto);

            BaseDatos.Ejecuta("INSERT INTO tblSegmentables VALUES ('OTRO', 'SEG1');");
            // A second parent, OTRO, makes the same call that passed above fail.
            Assert.False(validacion.ValidarCodigoParaSegmento(cadena, "SEG1", "MAG1", "KG", 0, 0, true));
            Assert.Equal("El artículo es segmento de otro segmentable", validacion.MensajeDevuelto);
        }
    }
}
