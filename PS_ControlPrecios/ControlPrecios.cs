/*
 * Expands a set of received purchase lines into a price matrix for the article catalogue.
 * ActualizarPreciosDesdeRecepcion first reads two general parameters. For each line it then looks
 * up the article's margin and its unit's tax and derives new pre-tax and taxed prices. A second
 * pass builds the final matrix, which places after each line one extra row for every other price
 * list of that article and unit when its margin is positive. The connection string set through
 * Conexiones.Conexion is shared state that every later query relies on, so it must be set first;
 * prices travel between the two passes as strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Data;
using JaldaRex;

namespace PS_ControlPrecios
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ControlPrecios
    {
        /// <summary>
        /// Static, so one message slot is shared by every instance in the process; the getter below
        /// just exposes it.
        /// </summary>
        internal static string sMensajeDevuelto = "";

        public string MensajeDevuelto
        {
            get
            {
                return sMensajeDevuelto;
            }
        }

        /// <summary>
        /// The input is indexed [field, record]: field 0 is the article code, 1 the unit code, 2 is
        /// copied through untouched, 3 is the purchase price and 11 the cost, with 3 and 11 parsed
        /// as decimals in the current culture. On return the array has 12 fields per row: 4 margin,
        /// 5 tax, 6 pre-tax base price, 7 list code, 8 price code, 9 and 10 the final prices
        /// without and with tax.
        /// </summary>
        public void ActualizarPreciosDesdeRecepcion(string CadenaDeConexion, ref string[,] ArregloComprasPrecios)
        {
            byte bytActualizarPreciosEnCompras = 0;
            byte bytPCompraCosto = 0;

            long lngRegistros = 0;
            long lngTotregspre = 0;

            decimal decMargenUtilidad;
            decimal decPrecioConIVA;
            decimal decPrecioSinIVA;
            decimal decImpuesto;
            decimal decPrecioSinImpuesto = 0;
            decimal decPrecioConImpuesto = 0;
            decimal decCosto;

            string sCodArt = "";
            string sCodUnd = "";
            string sCodPrecio;

            string[,] matPrecios;

            // Stores the connection string in the shared static connection objects.
            // DevuelveDataTable builds its MySQL connection from this string and runs SQL Server
            // queries on the shared connection, so this call must come before every query below.
            Conexiones.Conexion(CadenaDeConexion);

            // ACT_PRECOM picks the pricing formula further down: 1 or 2 select a formula, any
            // other value leaves the derived price at 0. With no parameter row both bytes stay 0,
            // and a value outside 0 to 255 makes Convert.ToByte throw OverflowException.
            System.Data.DataTable dtDatosParametros = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT ACT_PRECOM,UND_PRECOM FROM tblParametrosGenerales;");
            if (dtDatosParametros.Rows.Count != 0)
            {
                bytActualizarPreciosEnCompras = Convert.ToByte(dtDatosParametros.Rows[0]["ACT_PRECOM"].ToString());
                bytPCompraCosto = Convert.ToByte(dtDatosParametros.Rows[0]["UND_PRECOM"].ToString());
            }
            dtDatosParametros.Clear();
            dtDatosParametros.Dispose();

            // Dimension 1 holds the records, so a 12-by-3 input gives 3; an empty second dimension
            // skips both loops and returns a 12-by-0 array.
            lngRegistros = ArregloComprasPrecios.GetLongLength(1);

            // First-pass matrix with the same shape. Fields 4 to 6, 9 and 10 start as "0" and are
            // overwritten below, while field 7 gets list code "1" and field 8 an empty price code
            // for the base row.
            matPrecios = new string[12, lngRegistros];
            // Starts the output size at one row per record; the count query below adds the extra
            // list rows.
            lngTotregspre = lngRegistros;

            for (long i = 0; i < lngRegistros; i++)
            {
                sCodArt = ArregloComprasPrecios[0, i];
                sCodUnd = ArregloComprasPrecios[1, i];
                decPrecioConIVA = Convert.ToDecimal(ArregloComprasPrecios[3, i]);
                decCosto = Convert.ToDecimal(ArregloComprasPrecios[11, i]);

                matPrecios[0, i] = sCodArt;
                matPrecios[1, i] = sCodUnd;
                matPrecios[2, i] = ArregloComprasPrecios[2, i];
                matPrecios[3, i] = decPrecioConIVA.ToString();
                matPrecios[4, i] = "0";
                matPrecios[5, i] = "0";
                matPrecios[6, i] = "0";
                matPrecios[7, i] = "1";
                matPrecios[8, i] = "";
                matPrecios[9, i] = "0";
                matPrecios[10, i] = "0";
                matPrecios[11, i] = decCosto.ToString();

                // A missing article gives margin 0, which turns off both the pricing formula and
                // the list expansion for this record.
                System.Data.DataTable dtMargen = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT PTO_MAR FROM tblCatArticulos WHERE COD1_ART=@COD1_ART;",
                    new Dictionary<string, object> { { "@COD1_ART", sCodArt } });
                if (dtMargen.Rows.Count != 0)
                {
                    decMargenUtilidad = Convert.ToDecimal(dtMargen.Rows[0]["PTO_MAR"].ToString());
                }
                else
                {
                    decMargenUtilidad = 0;
                }
                dtMargen.Clear();
                dtMargen.Dispose();

                matPrecios[4, i] = decMargenUtilidad.ToString();

                System.Data.DataTable dtListas;
                PoliticasPrecios clPoliticasPrecios;

                // Counts the article-unit's price lists other than list 1, so the final matrix can
                // be allocated before the second pass fills it; the second pass must find the same
                // rows, one output slot per list. Example: 2 records where the first has margin 20
                // and 3 such lists gives 2 + 3 = 5 rows.
                if (decMargenUtilidad > 0)
                {
                    System.Data.DataTable dtTotLis = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT COUNT(COD_LISTA) AS TOTLISTAS FROM tblPrecios WHERE (COD1_ART=@COD1_ART) AND (COD_UND=@COD_UND) AND (COD_LISTA<>1) ORDER BY COD1_ART;",
                        new Dictionary<string, object> { { "@COD1_ART", sCodArt }, { "@COD_UND", sCodUnd } });
                    if (dtTotLis.Rows.Count != 0)
                    {
                        lngTotregspre = lngTotregspre + Convert.ToInt32(dtTotLis.Rows[0]["TOTLISTAS"].ToString());
                    }
                    dtTotLis.Clear();
                    dtTotLis.Dispose();
                }

                //CALCULA PRECIO SIN IVA.
                decPrecioSinIVA = 0;

                // With purchase price 100 and margin 20, mode 1 gives 100 / (1 - 0.2) = 125 and
                // mode 2 gives 100 * 1.2 = 120.
                if (decMargenUtilidad > 0)
                {
                    if (bytActualizarPreciosEnCompras == 1)
                    {
                        decPrecioSinIVA = (decPrecioConIVA) / (1 - (decMargenUtilidad / 100));
                    }
                    else
                    {
                        if (bytActualizarPreciosEnCompras == 2)
                        {
                            decPrecioSinIVA = (decPrecioConIVA) * (1 + (decMargenUtilidad / 100));
                        }
                    }
                }

                //OBTIENE IMPUESTO.
                decImpuesto = 0;
                // Tax of the article in this unit, 0 when no tblUndCosPreArt row exists; it is
                // stored in field 5 and passed to both price-policy calls.
                dtListas = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT IMPTO_IMP FROM tblUndCosPreArt WHERE (COD1_ART=@COD1_ART) AND (COD_UND=@COD_UND);",
                    new Dictionary<string, object> { { "@COD1_ART", sCodArt }, { "@COD_UND", sCodUnd } });
                if (dtListas.Rows.Count != 0)
                {
                    decImpuesto = Convert.ToDecimal(dtListas.Rows[0]["IMPTO_IMP"].ToString());
                }
                dtListas.Clear();
                dtListas.Dispose();

                matPrecios[5, i] = decImpuesto.ToString();

                clPoliticasPrecios = new PoliticasPrecios();

                // A positive derived price is handed to PoliticasPrecios to obtain the pre-tax and
                // taxed prices; otherwise the prices already stored for the article and unit are
                // used as they are.
                if (decPrecioSinIVA > 0)
                {
                    matPrecios[6, i] = decPrecioSinIVA.ToString();
                    clPoliticasPrecios.CalcularPrecioConImpuesto(CadenaDeConexion, sCodArt, decPrecioSinIVA, decImpuesto);
                    decPrecioSinImpuesto = clPoliticasPrecios.PrecioSinImpuesto;
                    decPrecioConImpuesto = clPoliticasPrecios.PrecioConImpuesto;
                }
                else
                {
                    // PRE_UND serves both as the base price in field 6 and as the pre-tax price,
                    // while PRE_IVA is the taxed price.
                    System.Data.DataTable dtUndCosPreArt = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT PRE_UND,PRE_IVA FROM tblUndCosPreArt WHERE (COD1_ART=@COD1_ART) AND (COD_UND=@COD_UND);",
                        new Dictionary<string, object> { { "@COD1_ART", sCodArt }, { "@COD_UND", sCodUnd } });
                    if (dtUndCosPreArt.Rows.Count != 0)
                    {
                        decPrecioSinIVA = Convert.ToDecimal(dtUndCosPreArt.Rows[0]["PRE_UND"].ToString());

                        decPrecioSinImpuesto = Convert.ToDecimal(dtUndCosPreArt.Rows[0]["PRE_UND"].ToString());
                        decPrecioConImpuesto = Convert.ToDecimal(dtUndCosPreArt.Rows[0]["PRE_IVA"].ToString());
                    }
                    dtUndCosPreArt.Clear();
                    dtUndCosPreArt.Dispose();

                    matPrecios[6, i] = decPrecioSinIVA.ToString();
                }

                // Both branches end here, so every record's prices pass through
                // RecalcularPrecioPorParametros, and its two properties become fields 9 and 10.
                clPoliticasPrecios.RecalcularPrecioPorParametros(CadenaDeConexion, sCodArt, decPrecioSinImpuesto, decPrecioConImpuesto, decImpuesto);

                decPrecioSinImpuesto = clPoliticasPrecios.PrecioSinImpuesto;
                decPrecioConImpuesto = clPoliticasPrecios.PrecioConImpuesto;

                matPrecios[9, i] = decPrecioSinImpuesto.ToString();
                matPrecios[10, i] = decPrecioConImpuesto.ToString();
            }

            // Sized with the total from the first pass; the index starts at -1 so that the first
            // increment writes row 0.
            string[,] matPreciosNuevo = new string[12, lngTotregspre];
            lngTotregspre = -1;

            for (long i = 0; i < lngRegistros; i++)
            {
                sCodArt = matPrecios[0, i];
                sCodUnd = matPrecios[1, i];
                decMargenUtilidad = Convert.ToDecimal(matPrecios[4, i]);

                // The base row for each record is copied field by field, keeping the input order
                // of records.
                lngTotregspre++;
                matPreciosNuevo[0, lngTotregspre] = matPrecios[0, i];
                matPreciosNuevo[1, lngTotregspre] = matPrecios[1, i];
                matPreciosNuevo[2, lngTotregspre] = matPrecios[2, i];
                matPreciosNuevo[3, lngTotregspre] = matPrecios[3, i];
                matPreciosNuevo[4, lngTotregspre] = matPrecios[4, i];
                matPreciosNuevo[5, lngTotregspre] = matPrecios[5, i];
                matPreciosNuevo[6, lngTotregspre] = matPrecios[6, i];
                matPreciosNuevo[7, lngTotregspre] = matPrecios[7, i];
                matPreciosNuevo[8, lngTotregspre] = matPrecios[8, i];
                matPreciosNuevo[9, lngTotregspre] = matPrecios[9, i];
                matPreciosNuevo[10, lngTotregspre] = matPrecios[10, i];
                matPreciosNuevo[11, lngTotregspre] = matPrecios[11, i];

                decPrecioSinImpuesto = Convert.ToDecimal(matPrecios[9, i]);
                decPrecioConImpuesto = Convert.ToDecimal(matPrecios[10, i]);

                // Only records with a positive margin gain list rows, matching the count taken in
                // the first pass.
                if (decMargenUtilidad > 0)
                {
                    System.Data.DataTable dtListas = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT COD_PRECIO,COD_LISTA FROM tblPrecios WHERE (COD1_ART=@COD1_ART) AND (COD_UND=@COD_UND) AND (COD_LISTA<>1) ORDER BY COD1_ART;",
                        new Dictionary<string, object> { { "@COD1_ART", sCodArt }, { "@COD_UND", sCodUnd } });
                    if (dtListas.Rows.Count != 0)
                    {
                        for (int j = 0; j < dtListas.Rows.Count; j++)
                        {
                            sCodPrecio = dtListas.Rows[j]["COD_PRECIO"].ToString();

                            lngTotregspre++;
                            matPreciosNuevo[0, lngTotregspre] = matPrecios[0, i];
                            matPreciosNuevo[1, lngTotregspre] = matPrecios[1, i];
                            matPreciosNuevo[2, lngTotregspre] = matPrecios[2, i];
                            matPreciosNuevo[3, lngTotregspre] = matPrecios[3, i];
                            matPreciosNuevo[4, lngTotregspre] = matPrecios[4, i];
                            matPreciosNuevo[5, lngTotregspre] = matPrecios[5, i];
                            // Each list row takes the final pre-tax price in both fields 6 and 9,
                            // its own COD_LISTA in field 7 and COD_PRECIO in field 8; the
                            // remaining fields repeat the base row.
                            matPreciosNuevo[6, lngTotregspre] = decPrecioSinImpuesto.ToString();
                            matPreciosNuevo[7, lngTotregspre] = dtListas.Rows[j]["COD_LISTA"].ToString();
                            matPreciosNuevo[8, lngTotregspre] = sCodPrecio;
                            matPreciosNuevo[9, lngTotregspre] = decPrecioSinImpuesto.ToString();
                            matPreciosNuevo[10, lngTotregspre] = decPrecioConImpuesto.ToString();
                            matPreciosNuevo[11, lngTotregspre] = matPrecios[11, i];
                        }
                    }
                    dtListas.Clear();
                    dtListas.Dispose();
                }
            }

            // Replaces the caller's array reference through ref; the array that was passed in is
            // left as it was.
            ArregloComprasPrecios = matPreciosNuevo;
        }
    }
}
