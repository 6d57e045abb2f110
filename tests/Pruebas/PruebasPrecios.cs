/*
 * Tests the price rules of PoliticasPrecios, the price lookup of DevuelvePrecios, the list update
 * of ControlPrecios, the discount limits of Descuentos and the error handling of the internal
 * class JaldaRex.Conexiones, all against a MySQL test database. xUnit creates a new instance of
 * the class for each test, so the constructor resets the database through BaseDatos and reloads
 * the same fixture every time. That fixture holds taxes, one currency, three articles, their
 * units, three price lists for ART1 and two users with different maximum discounts. Each test then
 * adds only the rows it needs, such as offers, volume tiers or clients. It reads results from the
 * properties the call just filled, some of which are static on DevuelvePrecios and so shared
 * between instances.
 */
using System.Collections.Generic;
using System.Reflection;
using MySql.Data.MySqlClient;
using PS_ControlPrecios;
using Xunit;

namespace Pruebas
{
    public class PruebasPrecios
    {
        /// <summary>
        /// Connection string passed to every method under test.
        /// </summary>
        private readonly string cadena = BaseDatos.Cadena;
        /// <summary>
        /// Both objects keep their results in properties after each call, so a test reads them
        /// right after the call that filled them, and a later call overwrites them.
        /// </summary>
        private readonly PoliticasPrecios politicas = new PoliticasPrecios();
        private readonly DevuelvePrecios precios = new DevuelvePrecios();

        // ART1 con IVA 16 % (precio 10 / 11.6, lista 2 a 9 / 10.44); LIC con IVA 16 % gravado por un IEPS del 10 %; SINU sin unidades
        public PruebasPrecios()
        {
            // Runs before every test because xUnit builds a new instance per test, so rows added
            // by one test never reach another.
            BaseDatos.Reiniciar();
            // Tax code 0 is none, codes 1 and 2 are both 16 % with GRAVA_IMP set only on 2, and
            // code 3 is 10 %. ART1 has PTO_MAR 20, which the receiving test uses as its margin.
            // Users SUP and CAJ have MAX_DES 10 and 0.
            BaseDatos.Ejecuta(
                "INSERT INTO tblImpuestos (COD_IMP, POR_IMP, GRAVA_IMP) VALUES (0, 0, 0), (1, 16, 0), (2, 16, 1), (3, 10, 0);" +
                "INSERT INTO tblMonedas VALUES (2, 20);" +
                "INSERT INTO tblCatArticulos (COD1_ART, DES1_ART, COD_IMP, IMP2_ART, PTO_MAR) VALUES ('ART1', 'Jabón', 1, 0, 20), ('LIC', 'Licor', 2, 3, 0), ('SINU', 'Sin unidad', 1, 0, 0);" +
                "INSERT INTO tblUndCosPreArt (COD_UND, COD1_ART, EQV_UND, PRE_UND, PRE_IVA, COS_UCO) VALUES ('PZA', 'ART1', 1, 10, 11.6, 7), ('PZA', 'LIC', 1, 100, 127.6, 50);" +
                "INSERT INTO tblPrecios (COD1_ART, COD_UND, COD_LISTA, COD_PRECIO, PRE_ART, PRE_IVA, FOR_PRECIO) VALUES " +
                "('ART1', 'PZA', 1, 'PUB', 10, 11.6, ''), ('ART1', 'PZA', 2, 'MAY', 9, 10.44, 'PL * 1.2'), ('ART1', 'PZA', 3, 'ESP', 9.5, 11.02, '');" +
                "INSERT INTO tblUsuarios (COD_USU, MAX_DES) VALUES ('SUP', 10), ('CAJ', 0);");
        }

        /// <summary>
        /// Creates offer OF1 valid from yesterday to tomorrow for ART1 in unit PZA, so it is active
        /// on whatever day the test runs. The formula text is concatenated straight into the SQL,
        /// which lets a test store a malformed formula.
        /// </summary>
        private static void OfertaDel10PorCiento(string formula)
        {
            BaseDatos.Ejecuta("INSERT INTO tblOfertas (CVE_OFR, FOR_OFR, FEC_INI, FEC_FIN) VALUES ('OF1', '" + formula + "', CURDATE() - INTERVAL 1 DAY, CURDATE() + INTERVAL 1 DAY);" +
                "INSERT INTO tblListaDeOfertas VALUES ('OF1', 'ART1');" +
                "INSERT INTO tblOfertasUni VALUES ('OF1', 'PZA', 0);");
        }

        /// <summary>
        /// Calls the long DevuelvePrecio overload and returns its numeric result code, which is 0
        /// when a price was found. The last flag turns the offer lookup on or off. cliente is a
        /// local copy, so any change made through ref stays inside this wrapper.
        /// </summary>
        private byte Precio(string cliente, string articulo, decimal cantidad, string unidad, int lista, bool ofertas)
        {
            return precios.DevuelvePrecio(cadena, ref cliente, articulo, cantidad, unidad, lista, 0, true, ofertas);
        }

        [Fact]
        public void RecalcularPrecioPorParametrosRedondeaSegunParametros()
        {
            // Under the default parameters 10.456 comes back rounded to 10.46, and ART1's 16 %
            // then gives 10.46 * 1.16 = 12.1336 with no further rounding.
            Assert.True(politicas.RecalcularPrecioPorParametros(cadena, "ART1", 10.456m, 0, 0));
            Assert.Equal(10.46m, politicas.PrecioSinImpuesto);
            Assert.Equal(12.1336m, politicas.PrecioConImpuesto);

            // This overload takes no article. The expected 127.6 equals 100 * 1.16 * 1.1, the
            // result for tax codes 2 and 3 when the first tax is itself taxed by the second.
            Assert.True(politicas.RecalcularPrecioPorParametros(cadena, 100, 0, 0, 2, 3));
            Assert.Equal(127.6m, politicas.PrecioConImpuesto);

            // With these parameters set, 11.679 is truncated to 11.6 instead of being rounded to
            // 11.7. The price without tax then comes out as 11.6 / 1.16 = 10 exactly.
            BaseDatos.Ejecuta("UPDATE tblParametrosGenerales SET PRECIO_BASE = 1, PRECIO_DECIMAL = 1, PRECIO_TRUNCAR = 1;");
            politicas.RecalcularPrecioPorParametros(cadena, 0, 11.679m, 0, 1, 0);
            Assert.Equal(11.6m, politicas.PrecioConImpuesto);
            Assert.Equal(10m, politicas.PrecioSinImpuesto);
        }

        [Fact]
        public void RecalcularPorParametrosConImpuestoPorImporte()
        {
            // The 2 acts as a fixed tax amount that is kept out of the percentages: (102 - 2) *
            // 1.16 * 1.1 + 2 = 129.6.
            politicas.RecalcularPorParametros(0, false, true, 2, 16, 10, 102, 0, 2);
            Assert.Equal(102m, politicas.PrecioSinImpuesto);
            Assert.Equal(129.6m, politicas.PrecioConImpuesto);

            // In the other direction, 118.9 with tax is cut to 118 (truncation, not rounding to
            // 119), and (118 - 2) / 1.16 + 2 = 102 without tax.
            politicas.RecalcularPorParametros(1, true, false, 0, 16, 0, 0, 118.9m, 2);
            Assert.Equal(118m, politicas.PrecioConImpuesto);
            Assert.Equal(102m, politicas.PrecioSinImpuesto);

            // 1.239 gives 1.23, which confirms that TruncarImporte truncates rather than rounds.
            Assert.Equal(1.23m, PoliticasPrecios.TruncarImporte(1.239m, 2));
        }

        [Fact]
        public void CalcularPrecioConImpuestoYPrecioConDescuento()
        {
            // 10 * 1.16 = 11.6. With a tax amount of 2, the percentage applies only to the rest:
            // (12 - 2) * 1.16 + 2 = 13.6, while the price without tax stays 12.
            Assert.Equal(11.6m, politicas.CalcularPrecioConImpuesto(cadena, "ART1", 10, 0));
            Assert.Equal(13.6m, politicas.CalcularPrecioConImpuesto(cadena, "ART1", 12, 2));
            Assert.Equal(12m, politicas.PrecioSinImpuesto);

            decimal precio = 100;
            // A 10 % discount on 100 leaves 90 in the ref argument and 90 * 1.16 = 104.4 with tax.
            // CostoArticulo takes COS_UCO 7 from ART1's PZA row.
            Assert.True(politicas.PrecioDescuentoConImpuesto(cadena, "ART1", "PZA", ref precio, 0, 10, true));
            Assert.Equal(90m, precio);
            Assert.Equal(104.4m, politicas.PrecioConImpuesto);
            Assert.Equal(7m, politicas.CostoArticulo);
            precio = 100;
            // ART1 has no CAJ unit row, yet the call still succeeds and reports a cost of 0.
            Assert.True(politicas.PrecioDescuentoConImpuesto(cadena, "ART1", "CAJ", ref precio, 0, 10, true));
            Assert.Equal(0m, politicas.CostoArticulo);

            // Con impuesto por importe: (102 - 2) * 1.16 + 2 = 118, menos 10 % = 106.2; sin impuesto (106.2 - 2) / 1.16 + 2
            precio = 102;
            Assert.True(politicas.PrecioDescuentoConImpuesto(cadena, "ART1", "PZA", ref precio, 2, 10, false));
            Assert.Equal(91.8276m, System.Math.Round(precio, 4));
        }

        [Fact]
        public void PoliticasPreciosDevuelveImpuestosYMonedaDeSuPropioArticulo()
        {
            // Gives LIC currency 2 before the lookup, so the currency code can be checked on the
            // instance that read LIC.
            BaseDatos.Ejecuta("UPDATE tblCatArticulos SET COD_MON = 2 WHERE COD1_ART = 'LIC';");
            // A second instance reads ART1, which shows that each instance keeps its own tax and
            // currency values.
            var otra = new PoliticasPrecios();

            Assert.True(politicas.RecalcularPrecioPorParametros(cadena, "LIC", 100, 0, 0));
            Assert.True(otra.RecalcularPrecioPorParametros(cadena, "ART1", 10, 0, 0));

            // LIC carries 16 % and 10 % with the first tax taxed, so 100 * 1.16 * 1.1 = 127.6.
            // ART1, read on the other instance, gives 10 * 1.16 = 11.6.
            Assert.Equal(new object[] { 16m, 10m, true, 2, 127.6m },
                new object[] { politicas.PorcentajeImpuesto1, politicas.PorcentajeImpuesto2, politicas.Impuesto1Gravable, politicas.CodigoMonedaArticulo, politicas.PrecioConImpuesto });
            Assert.Equal(11.6m, otra.PrecioConImpuesto);
        }

        [Fact]
        public void PrecioModificadoConImpuestoRespetaElDescuentoMaximoDelUsuario()
        {
            // SUP may discount up to 10 %, and 10.44 is exactly 10 % below ART1's 11.6, so the
            // call passes. The price without tax is 10.44 / 1.16 = 9, and the cost is 7 from PZA.
            Assert.True(politicas.PrecioModificadoConImpuesto(cadena, "SUP", "ART1", "PZA", 10, 0, 10.44m, true, true));
            Assert.Equal(9m, politicas.PrecioSinImpuesto);
            Assert.Equal(10.44m, politicas.PrecioConImpuesto);
            Assert.Equal(7m, politicas.CostoArticulo);

            // 10.3 is about 11.2 % below 11.6, which is above SUP's limit.
            Assert.False(politicas.PrecioModificadoConImpuesto(cadena, "SUP", "ART1", "PZA", 10, 0, 10.3m, true, false));
            Assert.Equal("El descuento es mayor al permitido", politicas.MensajeDevuelto);
            // CAJ has MAX_DES 0, and an unknown user fails with the login message. Each failure
            // leaves its own text in MensajeDevuelto.
            Assert.False(politicas.PrecioModificadoConImpuesto(cadena, "CAJ", "ART1", "PZA", 10, 0, 10.44m, true, false));
            Assert.Equal("El usuario no puede otorgar descuentos", politicas.MensajeDevuelto);
            Assert.False(politicas.PrecioModificadoConImpuesto(cadena, "NADIE", "ART1", "PZA", 10, 0, 10.44m, true, false));
            Assert.Equal("No se encontró el usuario o la contraseña es incorrecta", politicas.MensajeDevuelto);
            // 12.76 is above 11.6, so no discount is involved and even CAJ is allowed to set it.
            Assert.True(politicas.PrecioModificadoConImpuesto(cadena, "CAJ", "ART1", "PZA", 10, 0, 12.76m, true, false));
        }

        [Fact]
        public void DevuelvePrecioDeListaYDelCliente()
        {
            // An empty client code comes back as PUBLIC. The unit defaults to PZA and is stored in
            // the static UnidadActual, which every DevuelvePrecios instance shares.
            string cliente = "";
            Assert.Equal(0, precios.DevuelvePrecio(cadena, ref cliente, "ART1", "", 1));
            Assert.Equal("PUBLIC", cliente);
            Assert.Equal("PZA", DevuelvePrecios.UnidadActual);
            Assert.Equal(10m, precios.PrecioSinImpuestos);
            Assert.Equal(11.6m, precios.PrecioConImpuestos);

            // List 2 gives 9 * 1.16 = 10.44.
            Assert.Equal(0, Precio("", "ART1", 1, "PZA", 2, false));
            Assert.Equal(10.44m, precios.PrecioConImpuestos);

            // Both clients have a 5 % discount. The second client code contains an apostrophe, to
            // check that the lookup still works with quoted text.
            BaseDatos.Ejecuta("INSERT INTO tblCatClientes (COD_CLI, POR_DES) VALUES ('C1', 5), ('D''ANGELO', 5);");
            // C1 gets 10 * 0.95 = 9.5 and 11.6 * 0.95 = 11.02 on list 1, and its 5 % is reported
            // in DescuentoDelCliente.
            Assert.Equal(0, Precio("C1", "ART1", 1, "PZA", 1, false));
            Assert.Equal(9.5m, precios.PrecioSinImpuestos);
            Assert.Equal(11.02m, precios.PrecioConImpuestos);
            Assert.Equal(5m, precios.DescuentoDelCliente);
            Assert.Equal(0, Precio("D'ANGELO", "ART1", 1, "PZA", 1, false));
            Assert.Equal(11.02m, precios.PrecioConImpuestos);

            // LIC con 20 de impuesto por importe (80 * 1.16 * 1.1 + 20 = 122.08): para C1, (122.08 * 0.95 - 20) / 1.276 + 20 = 95.22
            // sin impuesto, más que la oferta de 122.08 * 0.762 = 93.02, que se aplica
            BaseDatos.Ejecuta("UPDATE tblUndCosPreArt SET IMPTO_IMP = 20, PRE_IVA = 122.08 WHERE COD1_ART = 'LIC';" +
                "INSERT INTO tblOfertas (CVE_OFR, FOR_OFR, FEC_INI, FEC_FIN) VALUES ('OF2', 'PL * 0.762', CURDATE() - INTERVAL 1 DAY, CURDATE() + INTERVAL 1 DAY);" +
                "INSERT INTO tblListaDeOfertas VALUES ('OF2', 'LIC'); INSERT INTO tblOfertasUni VALUES ('OF2', 'PZA', 0);");
            // With offers enabled, OF2 is applied for C1 and recorded in the static
            // OfertaAplicada.
            Assert.Equal(0, Precio("C1", "LIC", 1, "PZA", 1, true));
            Assert.Equal("OF2", DevuelvePrecios.OfertaAplicada);
            Assert.Equal(113.1863m, precios.PrecioConImpuestos);
        }

        [Fact]
        public void DevuelvePrecioConImpuesto1GravadoPorElImpuesto2()
        {
            // El impuesto 1 de LIC (código 2, GRAVA_IMP 1) lo grava el IEPS del 10 %: 100 * 1.16 * 1.1 = 127.6
            Assert.Equal(0, Precio("", "LIC", 1, "PZA", 1, false));
            Assert.Equal(100m, precios.PrecioSinImpuestos);
            Assert.Equal(127.6m, precios.PrecioConImpuestos);
        }

        [Fact]
        public void DevuelvePrecioPorVolumen()
        {
            // Volume tiers for ART1 in PZA start at minimum quantities 5, 10 and 20, each with a
            // price without and with tax.
            BaseDatos.Ejecuta("INSERT INTO tblPrecVolum VALUES ('ART1', 'PZA', 5, 8, 9.28), ('ART1', 'PZA', 10, 7, 8.12), ('ART1', 'PZA', 20, 7.5, 8.7);");

            // Six units reach only the tier of 5, whose threshold CantidadPorVolumen reports.
            // Twelve units reach the tier of 10.
            Assert.Equal(0, Precio("", "ART1", 6, "PZA", 1, false));
            Assert.Equal(9.28m, precios.PrecioConImpuestos);
            Assert.Equal(5m, precios.CantidadPorVolumen);

            Assert.Equal(0, Precio("", "ART1", 12, "PZA", 1, false));
            Assert.Equal(8.12m, precios.PrecioConImpuestos);
            // El escalón de 20 es más caro que el de 10: se queda el de 10
            Assert.Equal(0, Precio("", "ART1", 25, "PZA", 1, false));
            Assert.Equal(8.12m, precios.PrecioConImpuestos);
        }

        [Fact]
        public void DevuelvePrecioDevuelveCodigosDeError()
        {
            // The result codes are 1 for an unknown article, 3 for an article with no unit rows, 4
            // for a unit the article lacks and 5 when the offer formula cannot be evaluated. The
            // messages go to the static MensajeDevuelto.
            Assert.Equal(1, Precio("", "NOEXISTE", 1, "", 1, false));
            Assert.Equal("Artículo no Encontrado: NOEXISTE", DevuelvePrecios.MensajeDevuelto);
            Assert.Equal(3, Precio("", "SINU", 1, "", 1, false));
            Assert.Equal("Unidad base no definida", DevuelvePrecios.MensajeDevuelto);
            Assert.Equal(4, Precio("", "ART1", 1, "CAJ", 1, false));
            Assert.Equal("Unidad inventariable no definida", DevuelvePrecios.MensajeDevuelto);
            OfertaDel10PorCiento("PL * * 0.9");
            Assert.Equal(5, Precio("", "ART1", 1, "PZA", 1, true));
        }

        [Fact]
        public void DevuelvePrecioAplicaLaOfertaConSuFormula()
        {
            OfertaDel10PorCiento("(PL - CP) * 0.9 + CP");

            // The formula yields 9 without tax, which is 9 * 1.16 = 10.44 with tax. The discount
            // is reported as a percentage of the price with tax, (11.6 - 10.44) / 11.6 = 10 %, and
            // PrecioAntesDeOferta keeps 11.6.
            Assert.Equal(0, Precio("", "ART1", 1, "PZA", 1, true));
            Assert.True(precios.ArticuloEstaOfertado);
            Assert.Equal("OF1", DevuelvePrecios.OfertaAplicada);
            Assert.Equal(9m, precios.PrecioSinImpuestos);
            Assert.Equal(10.44m, precios.PrecioConImpuestos);
            Assert.Equal(10m, precios.DescuentoAplicadoAlPrecio);
            Assert.Equal(11.6m, precios.PrecioAntesDeOferta);
        }

        [Fact]
        public void OfertasParaElPublicoYParaElGrupoDelCliente()
        {
            OfertaDel10PorCiento("PL * 0.9");

            // PL * 0.9 on list price 10 gives 9, so 10.44 with tax. An empty unit and the PUBLIC
            // client still find the offer.
            Assert.True(precios.DevuelvePrecioDeOferta(cadena, "ART1", "", "PUBLIC"));
            Assert.Equal(10.44m, precios.PrecioConImpuestos);

            // Ties OF1 to client group VIP, which holds only C1. C2, outside the group, gets no
            // offer and pays list price 11.6, and OfertaAplicada is reset to empty for it.
            BaseDatos.Ejecuta("INSERT INTO tblOfertasAgr VALUES ('OF1', 'VIP', 1); INSERT INTO tblGpoClientes VALUES ('VIP', 'C1');" +
                "INSERT INTO tblCatClientes (COD_CLI) VALUES ('C1'), ('C2');");
            Assert.True(precios.ValidarOfertaParaCliente(cadena, "C1", "OF1"));
            Assert.False(precios.ValidarOfertaParaCliente(cadena, "C2", "OF1"));
            Assert.Equal(0, Precio("C1", "ART1", 1, "PZA", 1, true));
            Assert.Equal("OF1", DevuelvePrecios.OfertaAplicada);
            Assert.Equal(0, Precio("C2", "ART1", 1, "PZA", 1, true));
            Assert.Equal("", DevuelvePrecios.OfertaAplicada);
            Assert.Equal(11.6m, precios.PrecioConImpuestos);

            // Ending the offer yesterday makes it inactive.
            BaseDatos.Ejecuta("UPDATE tblOfertas SET FEC_FIN = CURDATE() - INTERVAL 1 DAY;");
            Assert.False(precios.DevuelvePrecioDeOferta(cadena, "ART1", "", "PUBLIC"));
        }

        [Fact]
        public void DevuelvePrecioDeOfertaConElPrecioConImpuestoYUnidadSinPrecio()
        {
            OfertaDel10PorCiento("PI * 0.9 / 1.16");

            // PI * 0.9 / 1.16 on 11.6 gives 9 without tax, so 10.44 with tax again.
            Assert.True(precios.DevuelvePrecioDeOferta(cadena, "ART1", "", "PUBLIC"));
            Assert.Equal(10.44m, precios.PrecioConImpuestos);
            // La caja no tiene renglón de precios: sin equivalencia no hay oferta para ella
            Assert.False(precios.DevuelvePrecioDeOferta(cadena, "ART1", "", "PUBLIC", "CAJ"));
        }

        [Fact]
        public void DevuelvePrecioDeListaGrabadoYCalcularPrecioDeLista()
        {
            // Reads the stored list 2 row, which holds 9 and 10.44.
            Assert.True(precios.DevuelvePrecioDeListaGrabado(cadena, "ART1", 2, "PZA", 0));
            Assert.Equal(9m, precios.PrecioSinImpuestos);
            Assert.Equal(10.44m, precios.PrecioConImpuestos);
            // When a price is passed in, it yields 12.76 / 1.16 = 11 without tax, even with an
            // empty unit.
            Assert.True(precios.DevuelvePrecioDeListaGrabado(cadena, "ART1", 1, "", 12.76m));
            Assert.Equal(11m, precios.PrecioSinImpuestos);
            Assert.False(precios.DevuelvePrecioDeListaGrabado(cadena, "NOEXISTE", 1, "", 0));

            // Fórmula de la lista MAY: PL * 1.2 sobre el precio sin impuesto
            Assert.Equal(13.92m, precios.CalcularPrecioDeLista(cadena, "ART1", "PZA", "MAY", 10, 11.6m));
            // List ESP has an empty formula, so the method returns -1.
            Assert.Equal(-1m, precios.CalcularPrecioDeLista(cadena, "ART1", "PZA", "ESP", 10, 11.6m));
        }

        [Fact]
        public void CalculaPreciosImpuestosConImpuestoGravadoYCodigosRecibidos()
        {
            // Runs a lookup of ART1 first, so the values checked below must come from the LIC call
            // and not from leftovers of an earlier call.
            Precio("", "ART1", 1, "PZA", 1, false);

            // Starting from 127.6 with tax at 16 % and 10 % (the first taxed), 127.6 / 1.276 = 100
            // without tax. The registered taxes are 100 * 0.16 = 16 and 116 * 0.1 = 11.6.
            Assert.True(precios.CalculaPrecios_Impuestos(cadena, "LIC", 127.6m, 0, 16, 10, true, false, false, 2, 3));
            Assert.Equal(100m, precios.PrecioSinImpuestos);
            Assert.Equal(127.6m, precios.PrecioConImpuestos);
            Assert.Equal(16m, precios.ImpuestoRegistrado1);
            Assert.Equal(11.6m, precios.ImpuestoRegistrado2);
        }

        [Fact]
        public void ActualizarPreciosDesdeRecepcionAgregaLasOtrasListas()
        {
            BaseDatos.Ejecuta("UPDATE tblParametrosGenerales SET ACT_PRECOM = 1;");
            var renglones = new[] { new[] { "ART1", "80" }, new[] { "LIC", "60" } };
            // The first index is the field and the second is the line. Field 0 holds the article,
            // field 1 the unit, and fields 3 and 11 the cost. On return, fields 7 to 10 hold the
            // list, the price code and the prices without and with tax.
            var arreglo = new string[12, renglones.Length];
            for (int i = 0; i < renglones.Length; i++)
            {
                arreglo[0, i] = renglones[i][0];
                arreglo[1, i] = "PZA";
                arreglo[2, i] = "5";
                arreglo[3, i] = renglones[i][1];
                arreglo[11, i] = renglones[i][1];
            }

            // The array is passed by ref because the call replaces it with a larger one: two input
            // lines become four, one per price list of each article.
            new ControlPrecios().ActualizarPreciosDesdeRecepcion(cadena, ref arreglo);

            Assert.Equal(4, arreglo.GetLength(1));
            // ART1, margen 20 %: 80 / (1 - 0.20) = 100 sin impuesto
            Assert.Equal("ART1|1||100.00|116.0000", Renglon(arreglo, 0));
            // ART1 also has rows for lists 2 and 3 in tblPrecios, so each of its lists gets a
            // line, all at the new 100 and 100 * 1.16 = 116. LIC has no tblPrecios row and gets
            // list 1 only.
            Assert.Equal("ART1|2|MAY|100.00|116.0000", Renglon(arreglo, 1));
            Assert.Equal("ART1|3|ESP|100.00|116.0000", Renglon(arreglo, 2));
            // LIC sin margen conserva su precio
            Assert.Equal("LIC|1||100.00|127.6000", Renglon(arreglo, 3));
        }

        /// <summary>
        /// Joins the article, list, price code and both prices of line i, so one assertion compares
        /// a whole line.
        /// </summary>
        private static string Renglon(string[,] arreglo, int i)
        {
            return string.Join("|", arreglo[0, i], arreglo[7, i], arreglo[8, i], arreglo[9, i], arreglo[10, i]);
        }

        [Fact]
        public void ConexionesRegistranLosErroresDeLasConsultas()
        {
            // Conexiones is reached by reflection through its full name. Conexion sets the
            // connection used by the static helpers called next.
            var conexiones = typeof(DevuelvePrecios).Assembly.GetType("JaldaRex.Conexiones");
            conexiones.GetMethod("Conexion").Invoke(null, new object[] { cadena });

            // datatableBD and the parameterized DevuelveDataTable let the MySqlException escape.
            // Reflection wraps it in TargetInvocationException, so the test checks the inner
            // exception.
            var error = Assert.Throws<TargetInvocationException>(() => conexiones.GetMethod("datatableBD").Invoke(null, new object[] { "SELECT * FROM tblNoExiste;" }));
            Assert.IsType<MySqlException>(error.InnerException);
            error = Assert.Throws<TargetInvocationException>(() => conexiones.GetMethod("DevuelveDataTable", new[] { typeof(string), typeof(string), typeof(Dictionary<string, object>) })
                .Invoke(null, new object[] { cadena, "SELECT * FROM tblNoExiste WHERE COD1_ART=@articulo;", new Dictionary<string, object> { { "@articulo", "ART1" } } }));
            Assert.IsType<MySqlException>(error.InnerException);
            // stringValor instead swallows the error and returns an empty string. It leaves the
            // server message, which names the missing table, in the static sMensajeDeError.
            Assert.Equal("", conexiones.GetMethod("stringValor").Invoke(null, new object[] { "SELECT COD1_ART FROM tblTampocoExiste;" }));
            Assert.Contains("tblTampocoExiste", (string)conexiones.GetField("sMensajeDeError").GetValue(null));
        }

        [Fact]
        public void DescuentosSegunElMaximoDelUsuario()
        {
            var descuentos = new Descuentos();

            // SUP may give discounts, CAJ has a limit of 0 and NADIE does not exist, and each
            // refusal sets its own message.
            Assert.True(descuentos.PermitirDescuento(cadena, "SUP"));
            Assert.False(descuentos.PermitirDescuento(cadena, "CAJ"));
            Assert.Equal("El usuario no puede otorgar descuentos", descuentos.MensajeDevuelto);
            Assert.False(descuentos.PermitirDescuento(cadena, "NADIE"));
            Assert.Equal("No se encontró el usuario o la contraseña es incorrecta", descuentos.MensajeDevuelto);

            // The percentage check accepts SUP's full 10 and refuses 15, and CAJ is refused even
            // 1.
            Assert.True(descuentos.PermitirPorcentajeDescuento(cadena, "SUP", 10));
            Assert.False(descuentos.PermitirPorcentajeDescuento(cadena, "SUP", 15));
            Assert.Equal("El descuento es mayor al permitido", descuentos.MensajeDevuelto);
            Assert.False(descuentos.PermitirPorcentajeDescuento(cadena, "CAJ", 1));
        }
    }
}
