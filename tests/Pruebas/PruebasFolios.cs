/*
 * Tests the folio counters of Foliaciones. Each call builds a folio from a stored counter; when
 * asked to advance, it writes the next value back and returns that value. DevuelveFolioConcepto
 * and DevuelveFolioGeneral return PS1 followed by the concept code and the folio, while FolioRuta
 * returns the bare folio. Each test resets the database and inserts only the rows it needs.
 */
using DalriRio;
using Xunit;

namespace Pruebas
{
    public class PruebasFolios
    {
        private readonly Foliaciones foliaciones = new Foliaciones();

        public PruebasFolios()
        {
            BaseDatos.Reiniciar();
        }

        [Fact]
        public void DevuelveFolioConceptoLeeYAvanzaElFolio()
        {
            BaseDatos.Ejecuta("INSERT INTO tblConceptos (COD_CON, FOL_CON) VALUES ('DEV', 'D0009');" +
                "INSERT INTO tblConceptosCom (COD_CON, FOL_CON) VALUES ('COMP', '0041');");

            // With false the stored D0009 is read unchanged; with true it becomes D0010, which is
            // returned and stored.
            Assert.Equal("PS1DEVD0009", foliaciones.DevuelveFolioConcepto(BaseDatos.Cadena, Foliaciones.TipoDeFoliacion.Modulo_PuntoDeVenta, false, "DEV"));
            Assert.Equal("PS1DEVD0010", foliaciones.DevuelveFolioConcepto(BaseDatos.Cadena, Foliaciones.TipoDeFoliacion.Modulo_PuntoDeVenta, true, "DEV"));
            Assert.Equal("D0010", BaseDatos.Valor("SELECT FOL_CON FROM tblConceptos WHERE COD_CON = 'DEV';"));
            // The purchases module reads tblConceptosCom, where 0041 advances to 0042.
            Assert.Equal("PS1COMP0042", foliaciones.DevuelveFolioConcepto(BaseDatos.Cadena, Foliaciones.TipoDeFoliacion.Modulo_ComprasPresupuestos, true, "COMP", 1, false));
        }

        [Fact]
        public void DevuelveFolioConceptoDeNotasUsaElFolioDeLaEmpresa()
        {
            BaseDatos.Ejecuta("INSERT INTO tblConceptos (COD_CON, FOL_CON) VALUES ('NVEN', '000100');" +
                "INSERT INTO tblEmpresa (COD_EMPRESA, FOLIO_NV) VALUES (0, '000500'), (1, '000500'), (2, '99');");

            // For NVEN the counter comes from FOLIO_NV of tblEmpresa: 000500 becomes 000501, not
            // the concept's 000100.
            Assert.Equal("PS1NVEN000501", foliaciones.DevuelveFolioConcepto(BaseDatos.Cadena, Foliaciones.TipoDeFoliacion.Modulo_PuntoDeVenta, true, "NVEN"));
            // Companies 0 and 1 are both advanced, company 2 is untouched, and the concept's
            // FOL_CON gets the same value.
            Assert.Equal(new[] { "000501", "000501", "99" }, BaseDatos.Valores("SELECT FOLIO_NV FROM tblEmpresa ORDER BY COD_EMPRESA;"));
            Assert.Equal("000501", BaseDatos.Valor("SELECT FOL_CON FROM tblConceptos WHERE COD_CON = 'NVEN';"));

            // La empresa 2 agotó sus dígitos: no hay folio y no se toma el consecutivo general
            Assert.Equal("", foliaciones.DevuelveFolioConcepto(BaseDatos.Cadena, Foliaciones.TipoDeFoliacion.Modulo_PuntoDeVenta, true, "NVEN", 2, false));
            Assert.StartsWith("Agotada foliación del concepto NVEN para la empresa 2", foliaciones.MensajeDevuelto);
        }

        [Fact]
        public void DevuelveFolioGeneralAvanzaYTomaElFolioExtraAlAgotarseLosDigitos()
        {
            // VTA starts at 9998 with the extra folio B0001; DEV has 99 and no extra folio.
            BaseDatos.Ejecuta("INSERT INTO tblTipoConcepto (COD_TIP, FOL_TIP, FOL_EXTRA) VALUES ('VTA', '9998', 'B0001'), ('DEV', '99', '');");

            Assert.Equal("PS1VTA9999", foliaciones.DevuelveFolioGeneral(BaseDatos.Cadena, Foliaciones.TipoDeFoliacion.Modulo_PuntoDeVenta, true, "VTA"));
            // After 9999 the next value needs a fifth digit, so the extra folio B0001 is used and
            // stored as the new FOL_TIP.
            Assert.Equal("PS1VTAB0001", foliaciones.DevuelveFolioGeneral(BaseDatos.Cadena, Foliaciones.TipoDeFoliacion.Modulo_PuntoDeVenta, true, "VTA"));
            Assert.Equal("B0001", BaseDatos.Valor("SELECT FOL_TIP FROM tblTipoConcepto WHERE COD_TIP = 'VTA';"));

            // DEV's 99 runs out of digits and has no extra folio, so an empty folio is returned.
            Assert.Equal("", foliaciones.DevuelveFolioGeneral(BaseDatos.Cadena, Foliaciones.TipoDeFoliacion.Modulo_PuntoDeVenta, true, "DEV"));
            // El folio que otra llamada pide después no borra el mensaje de esta
            new Foliaciones().DevuelveFolioGeneral(BaseDatos.Cadena, Foliaciones.TipoDeFoliacion.Modulo_PuntoDeVenta, false, "VTA");
            // The message belongs to each instance, so a call on a new Foliaciones leaves it
            // unchanged.
            Assert.StartsWith("Folio inválido para el concepto DEV", foliaciones.MensajeDevuelto);
        }

        [Fact]
        public void FolioRutaLeeYAvanzaElFolioDelTipo()
        {
            BaseDatos.Ejecuta("INSERT INTO tblRutas (COD_RUTA, FOL_VTA, FOL_PAG) VALUES ('R1', 'V0007', 'P0100');");

            // Reading the payment folio does not advance it; advancing the sale folio changes only
            // FOL_VTA.
            Assert.Equal("P0100", foliaciones.FolioRuta(BaseDatos.Cadena, Foliaciones.TipoDeFolioRutas.Pago, "R1", false));
            Assert.Equal("V0008", foliaciones.FolioRuta(BaseDatos.Cadena, Foliaciones.TipoDeFolioRutas.Venta, "R1", true));
            Assert.Equal("V0008|P0100", BaseDatos.Valor("SELECT CONCAT_WS('|', FOL_VTA, FOL_PAG) FROM tblRutas;"));
        }

        [Fact]
        public void SumaFolioConservaPrefijoYCeros()
        {
            // The trailing number is added to while keeping its prefix and zero padding: A0099
            // plus 1 gives A0100, and FAC-005 plus 5 gives FAC-010.
            Assert.Equal("A0100", Foliaciones.SumaFolio("A0099", 1));
            Assert.Equal("FAC-010", Foliaciones.SumaFolio("FAC-005", 5));
            // A bare 99 grows to 100 here, so the digit limits seen above are applied by the
            // callers.
            Assert.Equal("100", Foliaciones.SumaFolio("99", 1));
        }
    }
}
