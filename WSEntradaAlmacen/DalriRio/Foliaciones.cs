/*
 * Hands out and advances folios (sequential codes) that are stored as text in MySQL tables:
 * per-module concept tables, per-company series in tblEmpresa, and route tables. Each public
 * method first sets the static Conexiones.cxnBD to the given connection string. It then reads the
 * current folio and, when asked, increments it with SumaFolio and writes it back. The concept
 * methods prefix the branch code and concept code. SumaFolio and ParteNumericaDelFolio split a
 * folio into a text prefix and a zero-padded numeric tail, and a series counts as exhausted when
 * incrementing would make that tail longer. The concept methods return an empty string on failure
 * and leave the reason in MensajeDevuelto.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using MySql.Data.MySqlClient;
using JaldaRex;

namespace DalriRio
{
    /// <summary>
    /// AutoDual with ComVisible exposes the class and a dual interface to COM clients, so its
    /// public members can be called from outside .NET.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

	public class Foliaciones
    {
        #region "ENUMERADORES"

        /// <summary>
        /// Chooses which table and column names a concept folio is read from and written to.
        /// </summary>
        public enum TipoDeFoliacion
        {
            Modulo_PuntoDeVenta = 1,
            Modulo_ComprasPresupuestos = 2,
            Modulo_GastosTesoreria = 3,
            /// <summary>
            /// Concept has the same value 1 as Modulo_PuntoDeVenta, so it falls into the same
            /// switch case and uses the point-of-sale tables.
            /// </summary>
            Concepto = Modulo_PuntoDeVenta
        }

        /// <summary>
        /// Chooses which folio column of tblRutas FolioRuta reads and advances.
        /// </summary>
        public enum TipoDeFolioRutas
        {
            Venta = 0,
            Pedido = 1,
            Pago = 2,
            Devolucion = 3,
            Intercambio = 4
        }

        #endregion

        #region "PROPIEDADES"

        /// <summary>
        /// Backing field for MensajeDevuelto. Both concept methods clear it at entry and set it
        /// only when they return an empty folio, so read it right after the call it belongs to.
        /// FolioRuta never touches it.
        /// </summary>
        internal string sMensajeDevuelto = "";

        public string MensajeDevuelto
        {

            get { return sMensajeDevuelto; }

        }

        #endregion

        #region "METODOS"

        /// <summary>
        /// Returns a concept's folio from the module's general folio table, prefixed with branch
        /// and concept code: branch "PS1", concept "TK" and stored "000041" give "PS1TK000041".
        /// With Incrementar false it only reads. With Incrementar true it first stores and returns
        /// the next value, or the FOL_EXTRA value when the series is full.
        /// </summary>
        public string DevuelveFolioGeneral(
                        string CadenaDeConexion,
                        TipoDeFoliacion TipoDeFoliacion,
                        bool Incrementar,
                        string CodigoDeConcepto)
        {
            var FolioDeConcepto = "";
            var Operacion = "";
            string FolioConcepto = "";
            var CodigoDeSucursal = "";
            var TablaDeConceptos = "";
            var CampoDeCodigoConcepto = "";
            var CampoDeFolioConcepto = "";
            var FolioTemporal = "";
            sMensajeDevuelto = "";

            // The point-of-sale table uses COD_TIP/FOL_TIP, while the other two modules share the
            // COD_FOL/FOL_FOL column names.
            switch ( TipoDeFoliacion )
            {
                case TipoDeFoliacion.Modulo_PuntoDeVenta:
                    TablaDeConceptos = "tblTipoConcepto";
                    CampoDeCodigoConcepto = "COD_TIP";
                    CampoDeFolioConcepto = "FOL_TIP";
                    break;
                case TipoDeFoliacion.Modulo_ComprasPresupuestos:
                    TablaDeConceptos = "tblFolioGralesCom";
                    CampoDeCodigoConcepto = "COD_FOL";
                    CampoDeFolioConcepto = "FOL_FOL";
                    break;
                case TipoDeFoliacion.Modulo_GastosTesoreria:
                    TablaDeConceptos = "tblFolioGralesGyT";
                    CampoDeCodigoConcepto = "COD_FOL";
                    CampoDeFolioConcepto = "FOL_FOL";
                    break;
            }


            // cxnBD is static, so it is shared by every Conexiones user. It is assigned before the
            // instance is created, and concurrent callers with different strings share that one
            // field.
            Conexiones.cxnBD = CadenaDeConexion;
            var DatosConexion = new Conexiones();

            // The branch code becomes the first part of every returned folio; an empty result
            // falls back to "PS1".
            CodigoDeSucursal = DatosConexion.stringValor("SELECT COD_SUCU FROM tblParametrosGenerales;");
            bool ok = CodigoDeSucursal.Length != 0;
            if ( !ok ) CodigoDeSucursal = "PS1";

            // The concept code is escaped because it is spliced into a single-quoted literal.
            // Table and column names come from the switch, not from the caller.
            Operacion = "SELECT " + CampoDeFolioConcepto + " FROM " + TablaDeConceptos 
                                + " WHERE " + CampoDeCodigoConcepto + "='" + Escapar(CodigoDeConcepto) + "';";
            FolioTemporal = DatosConexion.stringValor(Operacion);
            ok = FolioTemporal.Length > 0;
            if (ok) FolioConcepto = FolioTemporal;

            // Only an existing folio can be advanced. With no stored folio the increment step is
            // skipped, and the empty value leads to the message below.
            ok = Incrementar && FolioConcepto.Length > 0;
            if (ok)
            {
                // RevisarConsecutivo is true when adding 1 keeps the folio's length: "0998" to
                // "0999" passes, but "9999" would become "10000". In that case FOL_EXTRA is taken
                // as the folio without being incremented.
                ok = RevisarConsecutivo(CadenaDeConexion, CodigoDeConcepto, CampoDeCodigoConcepto, 
                            CampoDeFolioConcepto, TablaDeConceptos);
                if (ok) FolioConcepto = SumaFolio(FolioConcepto, 1);
                else
                {
                    Operacion = "SELECT FOL_EXTRA FROM " + TablaDeConceptos 
                                + " WHERE " + CampoDeCodigoConcepto + "='" + Escapar(CodigoDeConcepto) + "';";
                    FolioTemporal = DatosConexion.stringValor(Operacion);
                    ok = FolioTemporal.Length > 0;
                    if (ok) FolioConcepto = FolioTemporal;
                    else FolioConcepto = "";
                }
                // A usable folio is written back as the new current value; when none was found the
                // concept row is flagged AGOTADO=1.
                ok = FolioConcepto.Length > 0;
                if ( ok ) DatosConexion.ejecuta("UPDATE " + TablaDeConceptos 
                            + " SET " + CampoDeFolioConcepto + "='" + Escapar(FolioConcepto) 
                            + "' WHERE " + CampoDeCodigoConcepto + "='" + Escapar(CodigoDeConcepto) + "';");
                else DatosConexion.ejecuta("UPDATE " + TablaDeConceptos + " SET AGOTADO=1 WHERE " 
                            + CampoDeCodigoConcepto + "='" + Escapar(CodigoDeConcepto) + "';");
            }

            // The prefix is added only to a non-empty folio, so an empty result stays empty and
            // the check below catches it.
            FolioDeConcepto = FolioConcepto;
            ok = FolioDeConcepto.Length > 0;
            if ( ok ) FolioDeConcepto = CodigoDeSucursal + CodigoDeConcepto + FolioDeConcepto;

            ok = FolioDeConcepto.Length == 0;
            // An empty folio means nothing usable was stored or the series ran out. The caller
            // gets an empty string and the text in MensajeDevuelto.
            if (ok)
            {
                DatosConexion.ejecuta("UPDATE " + TablaDeConceptos + " SET AGOTADO=0 WHERE " 
                            + CampoDeCodigoConcepto + "='" + Escapar(CodigoDeConcepto) + "';");
                FolioDeConcepto = "";
                sMensajeDevuelto = "Folio inválido para el concepto " + CodigoDeConcepto + ". Favor de avisar al supervisor";
            }

            return FolioDeConcepto;
        }

        /// <summary>
        /// Calls the full overload with company 1 and FacturarPorEmpresa false. FACT then uses only
        /// the concept table's consecutive, while NVEN in point of sale still goes through company
        /// 1's series first.
        /// </summary>
        public string DevuelveFolioConcepto(
                        string CadenaDeConexion,
                        TipoDeFoliacion TipoDeFoliacion, 
                        bool Incrementar, 
                        string CodigoDeConcepto)
        {
            return DevuelveFolioConcepto(CadenaDeConexion, TipoDeFoliacion, Incrementar,
                                                        CodigoDeConcepto, 1, false);
        }

        /// <summary>
        /// Works in two phases. First it reads the company series in tblEmpresa, which applies only
        /// in point of sale, always for NVEN and for FACT when FacturarPorEmpresa is set. If that
        /// yields nothing and is allowed, it then uses the concept table's FOL_CON consecutive.
        /// IncCom is what stops the second phase.
        /// </summary>
        public string DevuelveFolioConcepto(
                        string CadenaDeConexion,
                        TipoDeFoliacion TipoDeFoliacion, 
                        bool Incrementar, 
                        string CodigoDeConcepto,
                        int CodigoDeEmpresa, 
                        bool FacturarPorEmpresa = false)
        {
            var FolioDeConcepto = "";
            bool IncCom = true;
            var Operacion = "";
            var FolioConcepto = "";
            var CodigoDeSucursal = "";
            var TablaDeConceptos = "";
            var CampoDeFolioExtra = "";

            var FolioEmpresa = "";
            var FolioTemporal = "";
            bool ok;

            sMensajeDevuelto = "";
            // Company 0 is treated as company 1.
            ok = CodigoDeEmpresa == 0;
            if (ok) CodigoDeEmpresa = 1;

            // The concept tables differ per module but all share the COD_CON/FOL_CON column names
            // used below.
            switch ( TipoDeFoliacion )
            {
                case TipoDeFoliacion.Modulo_PuntoDeVenta: 
                    TablaDeConceptos = "tblConceptos"; break;
                case TipoDeFoliacion.Modulo_ComprasPresupuestos: 
                    TablaDeConceptos = "tblConceptosCom"; break;
                case TipoDeFoliacion.Modulo_GastosTesoreria: 
                    TablaDeConceptos = "tblConceptosGyT"; break;
            }

            Conexiones.cxnBD = CadenaDeConexion;
            Conexiones DatosConexion = new Conexiones();
            CodigoDeSucursal = DatosConexion.stringValor("SELECT COD_SUCU FROM tblParametrosGenerales;");

            ok = CodigoDeSucursal.Length == 0;
            if (ok) CodigoDeSucursal = "PS1";

            //PRIMERO SE USAN EL CONSECUTIVO DE LA EMPRESA CUANDO SOLO SON FACTURAS
            FolioEmpresa = "";
            // FOLIO_NV and FOLIO_FACT are the company-level columns for NVEN and FACT. Any other
            // concept leaves this empty, but then it never reaches a query using it, because both
            // company branches require one of those two codes.
            CampoDeFolioExtra = "";
            ok = CodigoDeConcepto == "NVEN";
            if (ok) CampoDeFolioExtra = "FOLIO_NV";

            ok = CodigoDeConcepto == "FACT";
            if (ok) CampoDeFolioExtra = "FOLIO_FACT";

            ok = TipoDeFoliacion == TipoDeFoliacion.Modulo_PuntoDeVenta &&
                    (CodigoDeConcepto == "NVEN" || (CodigoDeConcepto == "FACT" && FacturarPorEmpresa));
            if ( ok )
            {
                bool EmpresaDef = false;
                Operacion = "SELECT " + CampoDeFolioExtra + " FROM tblEmpresa WHERE COD_EMPRESA=" 
                            + CodigoDeEmpresa + ";";
                FolioTemporal = DatosConexion.stringValor(Operacion);

                // When the requested company has no value, company 1's series is read instead.
                // EmpresaDef records this so the update below writes the default rows rather than
                // the empty company row.
                ok = FolioTemporal.Length == 0;
                if (ok)
                {
                    EmpresaDef = true;
                    FolioTemporal = DatosConexion.stringValor("SELECT " + CampoDeFolioExtra 
                                    + " FROM tblEmpresa WHERE COD_EMPRESA=1;");
                }

                ok = FolioTemporal.Length > 0;
                if (ok)
                {
                    ok = Incrementar;
                    if (ok)
                    {
                        // Comparing lengths detects overflow of the padded counter: "00999"
                        // becomes "01000" (same length, accepted), but "99999" becomes "100000",
                        // which empties the folio.
                        int LikeActual = FolioTemporal.Length;
                        string FolioSiguiente = SumaFolio(FolioTemporal, 1);
                        ok = LikeActual < FolioSiguiente.Length;
                        if (ok)
                        {
                            FolioTemporal = "";
                            // For companies above 1 an exhausted series is final: IncCom false
                            // skips the concept-table phase and selects the company-exhausted
                            // message. Company 1 keeps IncCom true and falls through to FOL_CON.
                            ok = CodigoDeEmpresa > 1;
                            if ( ok ) IncCom = false;
                        }
                        else
                        {
                            FolioTemporal = FolioSiguiente;

                            // Company 1, or a company read through the company-1 fallback, keeps
                            // tblConceptos.FOL_CON and every tblEmpresa row with COD_EMPRESA at
                            // most 1 in step. tblConceptos is named directly because this branch
                            // only runs in point of sale.
                            ok = CodigoDeEmpresa == 1 || EmpresaDef;
                            if ( ok )
                            {
                                DatosConexion.ejecuta("UPDATE tblConceptos SET FOL_CON='" + Escapar(FolioTemporal) 
                                        + "' WHERE COD_CON='" + Escapar(CodigoDeConcepto) + "';");

                                DatosConexion.ejecuta("UPDATE tblEmpresa SET " + CampoDeFolioExtra 
                                                        + "='" + Escapar(FolioTemporal) + "' WHERE COD_EMPRESA <=1;");
                            }
                            else
                            {
                                // Any other company advances only its own row.
                                DatosConexion.ejecuta("UPDATE tblEmpresa SET " + CampoDeFolioExtra 
                                        + "='" + Escapar(FolioTemporal) + "' WHERE COD_EMPRESA=" + CodigoDeEmpresa + ";");
                            }
                        }
                    }
                }
                
                // Without Incrementar the current company value is returned unchanged. An emptied
                // value leaves FolioEmpresa empty, so the second phase can run.
                ok = FolioTemporal.Length > 0;
                if ( ok ) FolioEmpresa = CodigoDeSucursal + CodigoDeConcepto + FolioTemporal;
                FolioDeConcepto = FolioEmpresa;
            }

            //SEGUNDO, SE TOMA EL CONSECUTIVO GENERAL DE LA TABLA DE CONCEPTOS
            ok = FolioEmpresa.Length == 0 && IncCom;
            // The concept-table phase runs when phase one was skipped, found nothing, or ran out
            // for company 1.
            if (ok)
            {
                FolioTemporal = "";
                Operacion = "SELECT FOL_CON FROM " + TablaDeConceptos + " WHERE COD_CON='" 
                            + Escapar(CodigoDeConcepto) + "';";

                FolioTemporal = DatosConexion.stringValor(Operacion);
                ok = FolioTemporal.Length > 0;
                if (ok) FolioConcepto = FolioTemporal;

                FolioTemporal = "";
                ok = Incrementar && FolioConcepto.Length > 0;
                if (ok)
                {
                    // Same length check as in DevuelveFolioGeneral: when the next number would
                    // outgrow its padding, FOL_EXTRA is taken as the folio instead.
                    ok = RevisarConsecutivo(CadenaDeConexion, CodigoDeConcepto, "COD_CON", 
                                            "FOL_CON", TablaDeConceptos);
                    if (ok) FolioConcepto = SumaFolio(FolioConcepto, 1);
                    else
                    {
                        Operacion = "SELECT FOL_EXTRA FROM " + TablaDeConceptos + " WHERE COD_CON='" 
                                        + Escapar(CodigoDeConcepto) + "';";
                        FolioTemporal = DatosConexion.stringValor(Operacion);

                        ok = FolioTemporal.Length > 0;
                        if (ok) FolioConcepto = FolioTemporal;
                        else FolioConcepto = "";
                    }

                    ok = FolioConcepto.Length > 0;
                    if (ok)
                    {
                        DatosConexion.ejecuta("UPDATE " + TablaDeConceptos + " SET FOL_CON='" + Escapar(FolioConcepto) 
                                                + "' WHERE COD_CON='" + Escapar(CodigoDeConcepto) + "';");

                        // A FACT or NVEN folio issued from the general consecutive in point of
                        // sale is copied into the company column as well, so both hold the same
                        // value. For company 1, row 0 is updated too.
                        ok = TipoDeFoliacion == TipoDeFoliacion.Modulo_PuntoDeVenta &&
                                (CodigoDeConcepto == "FACT" || CodigoDeConcepto == "NVEN");

                        if (ok)
                        {

                            ok = CodigoDeEmpresa == 1;
                            if (ok) DatosConexion.ejecuta("UPDATE tblEmpresa SET " + CampoDeFolioExtra + "='" 
                                                            + Escapar(FolioConcepto) + "' WHERE COD_EMPRESA=0;");

                            DatosConexion.ejecuta("UPDATE tblEmpresa SET " + CampoDeFolioExtra + "='" 
                                                    + Escapar(FolioConcepto) + "' WHERE COD_EMPRESA=" + CodigoDeEmpresa + ";");
                        }
                    }
                    else DatosConexion.ejecuta("UPDATE " + TablaDeConceptos + " SET AGOTADO=1 WHERE COD_CON='" 
                                                + Escapar(CodigoDeConcepto) + "';");
                }

                // The prefix is applied only to a non-empty folio, matching phase one's format.
                FolioDeConcepto = FolioConcepto;
                ok = FolioDeConcepto.Length > 0;
                if ( ok ) FolioDeConcepto = CodigoDeSucursal + CodigoDeConcepto + FolioDeConcepto;
            }

            ok = FolioDeConcepto.Length == 0;
            if (ok)
            {
                // IncCom is set false only when a company above 1 runs out in phase one, so that
                // case gets the company-specific message. Otherwise FACT in point of sale reports
                // an exhausted series and everything else an invalid folio.
                ok = IncCom;
                if (ok)
                {
                    DatosConexion.ejecuta("UPDATE " + TablaDeConceptos + " SET AGOTADO=0 WHERE COD_CON='" 
                                            + Escapar(CodigoDeConcepto) + "';");

                    ok = TipoDeFoliacion == TipoDeFoliacion.Modulo_PuntoDeVenta && CodigoDeConcepto == "FACT";
                    if (ok) sMensajeDevuelto = "Agotada serie de facturas " + CodigoDeConcepto 
                                                + ". Favor de avisar al supervisor.";
                    else sMensajeDevuelto = "Inválido folio para el concepto " + CodigoDeConcepto 
                                                + ". Favor de avisar al supervisor.";
                    
                }
                else
                {
                    sMensajeDevuelto = "Agotada foliación del concepto " + CodigoDeConcepto + " para la empresa "
                                            + CodigoDeEmpresa + ". Favor de avisar al supervisor.";
                }
            }
            return FolioDeConcepto;
        }

        /// <summary>
        /// Returns a route's raw folio for the chosen document type, without branch or concept
        /// prefix. With Incrementar the folio is advanced by 1 through SumaFolio and written back
        /// before it is returned. A route with no stored value returns that value and writes
        /// nothing.
        /// </summary>
        public string FolioRuta(
                        string CadenaDeConexion, 
                        TipoDeFolioRutas TipoFolioRuta,
                        string CodigoRuta, 
                        bool Incrementar)
        {
            var CampoDeFolio = "";
            var Operacion = "";
            var FolioDeRuta = "";
            bool ok;

            switch ( TipoFolioRuta )
            {
                case TipoDeFolioRutas.Venta:
                    CampoDeFolio = "FOL_VTA"; break;
                case TipoDeFolioRutas.Pedido: 
                    CampoDeFolio ="FOL_PED"; break;
                case TipoDeFolioRutas.Pago: 
                    CampoDeFolio = "FOL_PAG"; break;
                case TipoDeFolioRutas.Devolucion: 
                    CampoDeFolio = "FOL_DEV"; break;
                case TipoDeFolioRutas.Intercambio: 
                    CampoDeFolio = "FOL_CAM"; break;
            }

            Conexiones.cxnBD = CadenaDeConexion;
            Conexiones DatosConexion = new Conexiones();
            Operacion = "SELECT " + CampoDeFolio + " FROM tblRutas WHERE COD_RUTA='" + Escapar(CodigoRuta) + "';";
            FolioDeRuta = DatosConexion.stringValor(Operacion);

            ok = FolioDeRuta.Length > 0;
            if (ok)
            {
                ok = Incrementar;
                if (ok)
                {
                    FolioDeRuta = SumaFolio(FolioDeRuta, 1);
                    DatosConexion.ejecuta("UPDATE tblRutas SET " + CampoDeFolio + "='" + Escapar(FolioDeRuta)
                                            + "' WHERE COD_RUTA='" + Escapar(CodigoRuta) + "';");
                }
            }
            
            return FolioDeRuta;
        }

        /// <summary>
        /// Reads the concept's rows, aliasing the caller's columns to COD_FOL/FOL_FOL so one loop
        /// serves every table layout. It reports whether adding 1 keeps the folio's length. With
        /// several rows the last one decides; with no rows the result stays false, which sends
        /// callers to FOL_EXTRA.
        /// </summary>
        private bool RevisarConsecutivo(
                        string CadenaDeConexion, 
                        string CodigoConcepto, 
                        string CampoCodigo,
                        string CampoFolio, 
                        string TablaFolio)
        {  
            bool Ok = false;
            long TamanioLike=0;
            var Operacion = "";
            var UltimoEncontrado = "";
            var FolioEstimado = "";

            Conexiones.cxnBD = CadenaDeConexion;
            Conexiones DatosConexion = new Conexiones();
            Operacion = "SELECT (" + CampoCodigo + ") AS COD_FOL,(" + CampoFolio + ") AS FOL_FOL FROM " 
                        + TablaFolio + " WHERE " + CampoCodigo + "='" + Escapar(CodigoConcepto) + "';";
            DataTable RegistroFolios = DatosConexion.datatableBD(Operacion);

            foreach (DataRow FolioEncontrado in RegistroFolios.Rows)
            {
                //OBTENCION DEL FOLIO ANTERIOR
                UltimoEncontrado = FolioEncontrado["FOL_FOL"].ToString();
                //OBTENCION DEL LIKE DE RETROCESO
                TamanioLike = UltimoEncontrado.Length;

                //OBTENCION DEL PROXIMO FOLIO
                FolioEstimado = SumaFolio(UltimoEncontrado, 1);

                //OBTENCION DEL LIKE DE CONTINUACION
                int LikeSiguiente = FolioEstimado.Length;
                
                //COMPARACION DE LIKES, DE CONTINUACION VS DE RETROCESO, SI SON IGUALES DENTON
                //DE LA REGLA DE VERIFICACION CORRECTA
                if (TamanioLike < LikeSiguiente) Ok = false;
                else Ok = true;
            }

            return Ok;
        }

        /// <summary>
        /// Escapes the value with MySqlHelper.EscapeString so it can sit inside a single-quoted SQL
        /// literal; null or empty input is returned unchanged.
        /// </summary>
        private static string Escapar(string Valor)
        {
            if (string.IsNullOrEmpty(Valor)) return Valor;
            return MySqlHelper.EscapeString(Valor);
        }

        /// <summary>
        /// Adds Incremento to the numeric tail and keeps the prefix and zero padding: "FAC0099"
        /// splits into "FAC" and "0099", 99+1=100, and formatting with "0000" gives "FAC0100". When
        /// the number no longer fits, the result widens: "FAC9999" gives "FAC10000". That growth is
        /// what the callers test for.
        /// </summary>
        public static string SumaFolio(string Folio, int Incremento)
        {
            int PosicionNumeros = 0;
            int LongitudFolio = 0;
            long NumeroFolio = 0;
            var ParteNoNumerica = "";
            var ParteNumerica = "";
            var FolioEspacios = "";
            var FolioNumerico = "";

            FolioNumerico = ParteNumericaDelFolio(Folio, ref PosicionNumeros);
            if ( FolioNumerico.Length == 0 ) PosicionNumeros = 1;

            // LongitudFolio is the digit count of the tail. A string of that many '0' characters,
            // used as a numeric format, pads the result to at least that width.
            LongitudFolio = Folio.Length - PosicionNumeros;
            ParteNoNumerica = Folio.Substring(0, PosicionNumeros);
            ParteNumerica = Folio.Substring(PosicionNumeros);
            NumeroFolio = long.Parse(ParteNumerica);
            NumeroFolio = NumeroFolio + Incremento;
            FolioEspacios = FolioEspacios.PadLeft(LongitudFolio, '0');
            ParteNumerica = NumeroFolio.ToString(FolioEspacios);

            return ParteNoNumerica + ParteNumerica;
        }

        /// <summary>
        /// Scans from the end while characters are digits, returns that trailing run and sets
        /// PosicionNumeros to where it starts. "AB12" gives "12" at position 2, and "0042" gives
        /// "0042" at position 0. A folio not ending in a digit returns empty with position -1.
        /// </summary>
        public static string ParteNumericaDelFolio(string Folio, ref int PosicionNumeros)
        {
            int i = 0;
            int Diferencia = 0;
            var ParteNumerica = "";

            PosicionNumeros = -1;
            i = Folio.Length;
            
            while (i > 0)
            {
                // Subtracting '0' maps digits to 0..9; any other character lands outside that
                // range and ends the scan.
                Diferencia = Folio[i - 1] - '0';
                if (Diferencia < 0 || Diferencia > 9) break;
                PosicionNumeros = i - 1;
                i--;
            }

            if (PosicionNumeros >= 0) ParteNumerica = Folio.Substring(PosicionNumeros);
            else ParteNumerica = "";

            return ParteNumerica;
        }

        #endregion
    }
}
