/*
 * Works out the sale price of an article in a given unit. It starts from the unit's stored price,
 * then applies list prices, customer discounts, volume tiers and time-windowed offers. Finally it
 * splits the chosen tax-inclusive price into a base price and taxes. Each public entry point loads
 * the article through PS_Articulos.Articulo and reads price tables through Conexiones. It binds
 * article and customer values as named symbols in a PacificSoft formula evaluator, which then
 * evaluates the stored list or offer formulas. Results are written to static fields and read back
 * through the properties, so all instances share one result set and each call overwrites the
 * previous one. The private helpers read tax percentages, the per-amount tax and the taxable flag
 * from those same fields, so the article must be loaded before they run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using PS_Formatos;
using PS_Articulos;
using JaldaRex;
using PacificSoftDLL;

namespace PS_ControlPrecios
{
	/// <summary>
	/// Exposed to COM through an automatically generated dual interface, so COM clients can call
	/// the methods and read the instance properties. UnidadActual, OfertaAplicada and
	/// MensajeDevuelto are static, and COM interop does not expose static members, so only .NET
	/// callers can read them.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class DevuelvePrecios
	{
        #region "Variables compartidas de la clase DevuelvePrecios"

        /// <summary>
        /// Result state shared by every instance and every call: the public methods write these
        /// fields and the properties read them back. A caller has to read the properties right
        /// after the call whose result it wants, before any other pricing call replaces them.
        /// </summary>
        private static bool bImpuestoGravable;
        private static bool bImpuesto1EsIntegrado;
        private static bool bImpuesto2EsIntegrado;
        private static bool bArticuloGeneraPuntos;
        private static bool bArticuloEstaOfertado;
        private static int iCodigoMonedaArticulo;
        private static int iCodigoImpuesto1;
        private static int iCodigoImpuesto2;
        private static int iPrecioEnPuntos;
        /// <summary>
        /// Holds the quantity given to the full DevuelvePrecio overload; that method writes it both
        /// at its start and after the final tax split.
        /// </summary>
        private static decimal cCantidadArticulo;
        /// <summary>
        /// Tax-inclusive stored unit price, captured before lists, customer discounts or offers are
        /// applied. It is reset to zero at the start of DevuelvePrecio and DevuelvePrecioDeOferta
        /// and is the reference for the discount depth in DevuelvePrecio.
        /// </summary>
        private static decimal cPrecioAntesOferta;
        private static decimal cPrecioConImpuesto;
        private static decimal cPrecioSinImpuesto;
        /// <summary>
        /// Per-amount tax: IMPTO_IMP times the exchange rate in the entry points, but the raw
        /// stored value in CalcularPrecioDeLista. Every price split subtracts it before removing
        /// percentage taxes and adds it back afterwards. CalculaPrecioDelCliente and
        /// CalcularPrecioDeOferta read it from here, not from a parameter.
        /// </summary>
        private static decimal cImpuestoPorImporte;
        /// <summary>
        /// Depth of the final discount as a percentage of the price before offers; both entry
        /// points that compute it raise negative results to zero.
        /// </summary>
        private static decimal cDescuentoAplicado;
        private static decimal cDescuentoDelCliente;
        /// <summary>
        /// Tax percentages are kept as whole numbers and divided by 100 where used, so 16 means
        /// 16%.
        /// </summary>
        private static decimal cPorcentajeImpuesto1;
        private static decimal cPorcentajeImpuesto2;
        private static decimal cTipoDeCambioArticulo;
        private static decimal cCostoPromedio;
        /// <summary>
        /// Tax 1 and tax 2 amounts as split by CalculaPrecios_Impuestos and rounded to four
        /// decimals. That method and DevuelvePrecioDeListaGrabado reset them to zero first.
        /// </summary>
        private static decimal cImpuestoRegistrado1;
        private static decimal cImpuestoRegistrado2;
        /// <summary>
        /// Quantity threshold of the volume tier that set the price. It is set to zero when the
        /// customer price wins, and otherwise keeps the value from the last call that set it.
        /// </summary>
        private static decimal cCantidadPorVolumen;        
        /// <summary>
        /// Text explaining the last failure or limit condition. Only the full DevuelvePrecio
        /// overload clears it at the start.
        /// </summary>
        private static string sMensajeDevuelto;
        private static string sCodigo1Articulo;        
        private static string sDescripcion1Articulo;
        private static string sUnidadActual;
        /// <summary>
        /// Code of the offer that priced the article. CalcularPrecioDeOferta clears it at its
        /// start, and DevuelvePrecio clears it whenever the customer or volume price wins.
        /// </summary>
        private static string sCodigoOferta;

        #endregion


        #region "Propiedades de la clase DevuelvePrecios"
        /// <summary>
        /// Reads bImpuestoGravable. When it is true and tax 2 is non-zero, every split in this
        /// class computes tax 2 on the base price plus tax 1 instead of on the base alone.
        /// </summary>
        public bool Impuesto1Gravable
        {
            get
            {
                return DevuelvePrecios.bImpuestoGravable;

            }
        }
        /// <summary>
        /// Set by CalcularPrecioDeOferta to whether at least one offer formula evaluated;
        /// DevuelvePrecio may clear or set it again after comparing offers with volume and customer
        /// prices.
        /// </summary>
        public bool ArticuloEstaOfertado
        {
            get
            {
                return DevuelvePrecios.bArticuloEstaOfertado;

            }
        }
        public bool ArticuloGeneraPuntos
        {
            get
            {
                return DevuelvePrecios.bArticuloGeneraPuntos;

            }
        }
        /// <summary>
        /// Copied from the article and stored again by CalculaPrecios_Impuestos; none of the price
        /// arithmetic in this class branches on it.
        /// </summary>
        public bool Impuesto1EsIntegrado
        {
            get
            {
                return DevuelvePrecios.bImpuesto1EsIntegrado;

            }
        }
        public bool Impuesto2EsIntegrado
        {
            get
            {
                return DevuelvePrecios.bImpuesto2EsIntegrado;

            }
        }	
		/// <summary>
		/// Also bound to the evaluator symbol MB, so list and offer formulas can depend on the
		/// article's currency.
		/// </summary>
		public int CodigoMonedaArticulo
		{
			get
			{
				return DevuelvePrecios.iCodigoMonedaArticulo;

			}
		}
        /// <summary>
        /// Read from PCIO_PUNTOS only by the full DevuelvePrecio overload; the other entry points
        /// leave the value from an earlier call.
        /// </summary>
        public int PrecioEnPuntos
        {
            get
            {
                return DevuelvePrecios.iPrecioEnPuntos;

            }
        }	    
		/// <summary>
		/// Tax codes loaded from the article. Only DevuelvePrecio passes them on to the tax split,
		/// which selects the PoliticasPrecios overload that takes tax codes.
		/// </summary>
		public int CodigoDeImpuesto1
		{
			get
			{
				return DevuelvePrecios.iCodigoImpuesto1;

			}
		}
		public int CodigoDeImpuesto2
		{
			get
			{
				return DevuelvePrecios.iCodigoImpuesto2;

			}
		}		
		public decimal CantidadDelArticulo
		{
			get
			{
				return DevuelvePrecios.cCantidadArticulo;

			}
		}
		/// <summary>
		/// Tax-inclusive price before any offer; callers can compare it with PrecioConImpuestos to
		/// show the saving.
		/// </summary>
		public decimal PrecioAntesDeOferta
		{
			get
			{
				return DevuelvePrecios.cPrecioAntesOferta;

			}
		}
		/// <summary>
		/// Final tax-inclusive price. It comes from PoliticasPrecios at the end of
		/// CalculaPrecios_Impuestos, or from the formula result in CalcularPrecioDeLista.
		/// </summary>
		public decimal PrecioConImpuestos
		{
			get
			{
				return DevuelvePrecios.cPrecioConImpuesto;

			}
		}
		public decimal PrecioSinImpuestos
		{
			get
			{
				return DevuelvePrecios.cPrecioSinImpuesto;

			}
		}
		public decimal CantidadPorVolumen
		{
			get
			{
				return DevuelvePrecios.cCantidadPorVolumen;

			}
		}	
		/// <summary>
		/// COS_PRO times the exchange rate of the article's currency.
		/// </summary>
		public decimal CostoPromedio
		{
			get
			{
				return DevuelvePrecios.cCostoPromedio;

			}
		}
		/// <summary>
		/// Per-amount tax in the article's converted currency, as loaded by the last entry point.
		/// </summary>
		public decimal ImpuestoEnImporte
		{
			get
			{
				return DevuelvePrecios.cImpuestoPorImporte;

			}
		}
		/// <summary>
		/// Percentage depth of the discount. For example, a price before offers of 200 that ends at
		/// 150 gives (200 - 150) * 100 / 200 = 25.
		/// </summary>
		public decimal DescuentoAplicadoAlPrecio
		{
			get
			{
				return DevuelvePrecios.cDescuentoAplicado;

			}
		}
		/// <summary>
		/// Customer discount percentage (POR_DES). DevuelvePrecio sets it when the customer price
		/// wins and zero when the offer price is taken.
		/// </summary>
		public decimal DescuentoDelCliente
		{
			get
			{
				return DevuelvePrecios.cDescuentoDelCliente;

			}
		}
		public decimal PorcentajeImpuesto1
		{
			get
			{
				return DevuelvePrecios.cPorcentajeImpuesto1;

			}
		}
		public decimal PorcentajeImpuesto2
		{
			get
			{
				return DevuelvePrecios.cPorcentajeImpuesto2;

			}
		}		        
		/// <summary>
		/// Multiplier applied to every stored price and cost read from tblUndCosPreArt, tblPrecios
		/// and tblPrecVolum.
		/// </summary>
		public decimal TipoDeCambioArticulo
		{
			get
			{
				return DevuelvePrecios.cTipoDeCambioArticulo;

			}
		}
        /// <summary>
        /// Tax 1 amount from the last run of CalculaPrecios_Impuestos.
        /// </summary>
        public decimal ImpuestoRegistrado1
        {
            get
            {
                return DevuelvePrecios.cImpuestoRegistrado1;
            }
        }
        public decimal ImpuestoRegistrado2
        {
            get
            {
                return DevuelvePrecios.cImpuestoRegistrado2;
            }
        }	    
		/// <summary>
		/// Principal code resolved by Articulo; it can differ from the code the caller passed in.
		/// </summary>
		public string Codigo1Articulo
		{
			get
			{
				return DevuelvePrecios.sCodigo1Articulo;

			}
		}
		public string Descripcion1Articulo
		{
			get
			{
				return DevuelvePrecios.sDescripcion1Articulo;

			}
		}
        /// <summary>
        /// Static, unlike most properties above, but backed by the same shared field: the unit the
        /// last pricing call actually used.
        /// </summary>
        public static string UnidadActual
        {
            get
            {
                return DevuelvePrecios.sUnidadActual;
            }
        }	
        /// <summary>
        /// Code of the offer that set the price, or empty when none applied.
        /// </summary>
        public static string OfertaAplicada
        {
            get
            {
                return DevuelvePrecios.sCodigoOferta;
            }
        }
		public static string MensajeDevuelto
		{
			get
			{
				return DevuelvePrecios.sMensajeDevuelto;

			}
		}
        #endregion


        /// <summary>
        /// Prices an article from its stored unit row, optionally replacing the tax-inclusive price
        /// and switching to a list above 1, then splits taxes. It returns false only when the
        /// article cannot be defined. No customer discount, volume tier or offer is considered.
        /// </summary>
        public bool DevuelvePrecioDeListaGrabado(string CadenaDeConexion, string CodigoDeArticulo, int CodigoDeLista, string UnidadDeSalida, decimal PrecioModificadoConImpuesto)
        {
            
            bool bRegresaResultado = false;
            bool bEsRecargaTiempoAire = false;
            decimal cPrecioArticuloModificadoSinImpuesto;
            decimal cPrecioArticuloModificadoConImpuesto;
            string sCodigoPrincipal = "";
            string sUnidadBase = "";
            string sUnidadCapturada = "";

            cPrecioArticuloModificadoSinImpuesto = 0;
            cPrecioArticuloModificadoConImpuesto = 0;
            // Registered taxes are cleared before the article lookup, so a failed lookup reports
            // zero taxes rather than those of the previous article.
            cImpuestoRegistrado1 = 0;
            cImpuestoRegistrado2 = 0;
            
            PS_Articulos.Articulo clsArticulo = new PS_Articulos.Articulo();
            // DefinicionArticulo takes the code by reference. On failure its message is copied,
            // and the method returns before any shared price field is touched.
            if (!(clsArticulo.DefinicionArticulo(CadenaDeConexion, ref CodigoDeArticulo) ))
            {
                sMensajeDevuelto = clsArticulo.MensajeDevuelto;
                return bRegresaResultado;
            }
            bEsRecargaTiempoAire = clsArticulo.EsRecargaDeTiempoAire;
            sCodigoPrincipal = clsArticulo.CodigoPrincipalArticulo;
            sCodigo1Articulo = sCodigoPrincipal;
            sDescripcion1Articulo = clsArticulo.Descripcion1Articulo;            
            sUnidadBase = clsArticulo.UnidadBaseArticulo;
            sUnidadCapturada = clsArticulo.UnidadCodigoArticulo;
            cTipoDeCambioArticulo = clsArticulo.TipoDeCambio;
            iCodigoMonedaArticulo = clsArticulo.CodigoDeMoneda;
            iCodigoImpuesto1 = clsArticulo.CodigoImpuesto1;
            iCodigoImpuesto2 = clsArticulo.CodigoImpuesto2;            
            cPorcentajeImpuesto1 = clsArticulo.PorcentajeImpuesto1;
            cPorcentajeImpuesto2 = clsArticulo.PorcentajeImpuesto2;
            bImpuestoGravable = clsArticulo.Impuesto1Gravable;
            bImpuesto1EsIntegrado = clsArticulo.Impuesto1Integrado;
            bImpuesto2EsIntegrado = clsArticulo.Impuesto2Integrado;
            bArticuloGeneraPuntos = clsArticulo.ArticuloGeneraPuntos;
            clsArticulo = null;

			
            Conexiones.Conexion(CadenaDeConexion);	

            // Unit fallback: the caller's unit first, then the unit attached to the captured code,
            // then the article's base unit, stopping at the first non-empty one.
            string sLaUnidad = UnidadDeSalida;
			if (sLaUnidad.Length == 0)
			{
				sLaUnidad = sUnidadCapturada;
				if(sLaUnidad.Length ==0)
				{
					sLaUnidad = sUnidadBase;
				}
			}

            string sSqlUndCosPre = "SELECT PRE_UND,PRE_IVA,COD_UND,EQV_UND,COS_PRO,COS_UCO,COS_REP,IMPTO_IMP FROM tblUndCosPreArt WHERE ((COD1_ART=@articulo) AND COD_UND=@unidad)";
            // When no row matches, both local prices stay zero, while cImpuestoPorImporte and
            // cCostoPromedio keep whatever an earlier call left. Every amount read is multiplied
            // by the exchange rate; for example, PRE_IVA 10 at rate 17.5 gives 175.
            DataTable tblUndCosPre = Conexiones.DevuelveDataTable(CadenaDeConexion, sSqlUndCosPre,
                new Dictionary<string, object> { { "@articulo", sCodigoPrincipal }, { "@unidad", sLaUnidad } });
            if (tblUndCosPre.Rows.Count != 0)
            {
                cPrecioArticuloModificadoSinImpuesto = Convert.ToDecimal(tblUndCosPre.Rows[0]["PRE_UND"].ToString()) *
                cTipoDeCambioArticulo;
                cPrecioArticuloModificadoConImpuesto = Convert.ToDecimal(tblUndCosPre.Rows[0]["PRE_IVA"].ToString()) *
                cTipoDeCambioArticulo;
                cImpuestoPorImporte = Convert.ToDecimal(tblUndCosPre.Rows[0]["IMPTO_IMP"].ToString()) * cTipoDeCambioArticulo;
                cCostoPromedio = Convert.ToDecimal(tblUndCosPre.Rows[0]["COS_PRO"].ToString()) * cTipoDeCambioArticulo;
                // The row's unit is reported only when the caller gave none. A unit the caller did
                // give stays as it was, and the query already filtered on the chosen unit.
                if (UnidadDeSalida.Length == 0)
                {
                    UnidadDeSalida = tblUndCosPre.Rows[0]["COD_UND"].ToString();
                }
            }
            tblUndCosPre.Dispose();
            

            // A positive caller price replaces the stored tax-inclusive price; zero or a negative
            // value keeps the stored one.
            if (PrecioModificadoConImpuesto > 0)
            {
                cPrecioArticuloModificadoConImpuesto = PrecioModificadoConImpuesto;
            }

            sUnidadActual = UnidadDeSalida;

            // Air-time recharges skip list pricing. The taxes are split from the stored or
            // overridden price and the method returns true whatever the split reports.
            if (bEsRecargaTiempoAire)
            {
                this.CalculaPrecios_Impuestos(CadenaDeConexion, sCodigoPrincipal, cPrecioArticuloModificadoConImpuesto, cImpuestoPorImporte, 
                cPorcentajeImpuesto1, cPorcentajeImpuesto2, bImpuestoGravable, bImpuesto1EsIntegrado, bImpuesto2EsIntegrado);
                return true;
            }

			// Lists above 1 replace both prices with the list row whenever the list has one, which
			// also overrides the caller's price from above. Lists 0 and 1 are not consulted here.
			if (CodigoDeLista > 1)
            {
                Conexiones.Conexion(CadenaDeConexion);
				DevuelvePrecioDeLista(CadenaDeConexion, sCodigoPrincipal, UnidadDeSalida, CodigoDeLista, ref cPrecioArticuloModificadoSinImpuesto, 
					ref cPrecioArticuloModificadoConImpuesto, cTipoDeCambioArticulo);
            }

            // The result of the tax split is not checked, so once the article is found the method
            // always returns true.
            this.CalculaPrecios_Impuestos(CadenaDeConexion, sCodigoPrincipal, cPrecioArticuloModificadoConImpuesto, cImpuestoPorImporte, 
                cPorcentajeImpuesto1, cPorcentajeImpuesto2, bImpuestoGravable, bImpuesto1EsIntegrado, bImpuesto2EsIntegrado);  
            
            bRegresaResultado = true;
            return bRegresaResultado;
            
        }
        /// <summary>
        /// Calcula los precios de un artículo a partir del precio con impuesto fijo
        /// No modifica porcentajes de impuesto, únicamente los calcula
        /// </summary>
        /// <param name="CadenaDeConexion">Cadena de conexión</param>
        /// <param name="CodigoDeArticulo">Código de Artículo</param>
        /// <param name="PrecioFijoConImpuesto">Precio fijo con impuesto</param>
        /// <param name="ImpuestoPorImporte">Impuesto por Importe</param>
        /// <param name="PorcentajeImpto1">Porcentaje de Impuesto1</param>
        /// <param name="PorcentajeImpto2">Porcentaje de Impuesto2</param>
        /// <param name="Impto1Gravable">Impuesto 1 es gravable?</param>
        /// <param name="Impto1Integrado">Impuesto 1 es integrado?</param>
        /// <param name="Impto2Integrado">Impuesto 2 es integrado?</param>
        /// <returns>True si regresa correctamente</returns>
        public bool CalculaPrecios_Impuestos(string CadenaDeConexion, string
            CodigoDeArticulo, decimal PrecioFijoConImpuesto, decimal ImpuestoPorImporte, decimal PorcentajeImpto1, decimal PorcentajeImpto2,
            bool Impto1Gravable, bool Impto1Integrado, bool Impto2Integrado)
        {
            // Passes -1 for both tax codes, which makes the split call the PoliticasPrecios
            // overload that takes the article code instead of tax codes.
            return this.CalculaPrecios_Impuestos(CadenaDeConexion, CodigoDeArticulo, PrecioFijoConImpuesto, ImpuestoPorImporte,
                PorcentajeImpto1, 
                PorcentajeImpto2, 
                Impto1Gravable, 
                Impto1Integrado, 
                Impto2Integrado, -1, -1);      
        }
		/// <summary>
        /// Calcula los precios de un artículo a partir del precio con impuesto fijo
        /// No modifica porcentajes de impuesto, únicamente los calcula
		/// </summary>
		/// <param name="CadenaDeConexion">Cadena de Conexión</param>
		/// <param name="CodigoDeArticulo">Código de artículo</param>
		/// <param name="PrecioFijoConImpuesto">Precio fijo con impuesto</param>
		/// <param name="ImpuestoPorImporte">Impuesto por Importe</param>
		/// <param name="PorcentajeImpto1">Porcentaje de Impuesto1</param>
		/// <param name="PorcentajeImpto2">Porcentaje de Impuesto2</param>
        /// <param name="Impto1Gravable">Impuesto 1 gravable?</param>
        /// <param name="Impto1Integrado">Impuesto 1 integrado?</param>
        /// <param name="Impto2Integrado">Impuesto 2 integrado?</param>
        /// <param name="CodImpuesto1">Código de Impuesto 1</param>
        /// <param name="CodImpuesto2">Código de Impuesto 2</param>
		/// <returns></returns>		
		public bool CalculaPrecios_Impuestos(string CadenaDeConexion, string
			CodigoDeArticulo, decimal PrecioFijoConImpuesto, decimal ImpuestoPorImporte, decimal PorcentajeImpto1, decimal PorcentajeImpto2,
            bool Impto1Gravable, bool Impto1Integrado, bool Impto2Integrado, int CodImpuesto1, int CodImpuesto2)
		{
			bool bRegresaResultado = false;

            decimal Impuesto1_TEMP;
            decimal Impuesto2_TEMP;
            decimal PrecioFijo_TEMP;
            decimal PrecioBase_TEMP;
            decimal PorcImp1_TEMP;
            decimal PorcImp2_TEMP;


            // The inputs are copied into the shared fields first, so the properties report the
            // percentages and flags this split actually used, even if the caller passed values
            // other than the article's own.
            cImpuestoRegistrado1 = 0;
            cImpuestoRegistrado2 = 0;

            cPorcentajeImpuesto1 = PorcentajeImpto1;
            cPorcentajeImpuesto2 = PorcentajeImpto2;
            bImpuestoGravable = Impto1Gravable;
            bImpuesto1EsIntegrado = Impto1Integrado;
            bImpuesto2EsIntegrado = Impto2Integrado;
            

            // inicializar variables
            Impuesto1_TEMP = 0;
            Impuesto2_TEMP = 0;
            PrecioFijo_TEMP = 0;
            PrecioBase_TEMP = 0;
            PorcImp1_TEMP = 0;
            PorcImp2_TEMP = 0;

			//definir precio fijo
			PrecioFijo_TEMP = PrecioFijoConImpuesto;
            // Whole-number percentages become fractions; 16 becomes 0.16.
            PorcImp1_TEMP = cPorcentajeImpuesto1 / 100m;
            PorcImp2_TEMP = cPorcentajeImpuesto2 / 100m;

			// En este caso esta función asume que el precio tiene el impuesto incluido
			// De otra forma el cálculo no es correcto
            PrecioFijo_TEMP = PrecioFijo_TEMP - ImpuestoPorImporte;



            // Simple case, where both taxes apply to the base alone. For example, with 116 as the
            // price, no per-amount tax and 16% tax 1: base = 116 / 1.16 = 100, tax 1 = 16, tax 2 =
            // 0. Each step is rounded to four decimals with Math.Round's default midpoint-to-even
            // rule.
            if ((bImpuestoGravable == false) || (PorcImp2_TEMP == 0))
            {
                PrecioBase_TEMP = Math.Round((PrecioFijo_TEMP / (1 + PorcImp1_TEMP + PorcImp2_TEMP)), 4); // precio base
                Impuesto1_TEMP = Math.Round((PrecioBase_TEMP * PorcImp1_TEMP), 4); // impuesto 1
                Impuesto2_TEMP = Math.Round((PrecioBase_TEMP * PorcImp2_TEMP), 4); // impuesto 2
            }
            else
            {
                // Compound case, where tax 2 applies on top of tax 1, so the divisions are peeled
                // off in reverse order. For example, 125.28 with tax 1 at 16% and tax 2 at 8%:
                // 125.28 / 1.08 = 116, 116 / 1.16 = 100, tax 1 = 16, tax 2 = (100 + 16) * 0.08 =
                // 9.28.
                PrecioBase_TEMP = Math.Round((PrecioFijo_TEMP / (1 + PorcImp2_TEMP)), 4); // precio base
                PrecioBase_TEMP = Math.Round((PrecioBase_TEMP / (1 + PorcImp1_TEMP)), 4); // precio base
                Impuesto1_TEMP = Math.Round((PrecioBase_TEMP * PorcImp1_TEMP), 4); // impuesto 1
                Impuesto2_TEMP = Math.Round(((PrecioBase_TEMP + Impuesto1_TEMP) * PorcImp2_TEMP), 4); // impuesto 2
            }

            // Only the percentage taxes are recorded here; the per-amount tax is kept separately
            // in cImpuestoPorImporte.
            cImpuestoRegistrado1 = Impuesto1_TEMP;
            cImpuestoRegistrado2 = Impuesto2_TEMP;

			// si existe impuesto por importe debe sumarse a todos los cálculos anteriores
            PrecioFijo_TEMP = PrecioFijo_TEMP + ImpuestoPorImporte;
            // Both totals carry the per-amount tax back. With 121, a per-amount tax of 5 and 16%
            // tax 1, the split works on 116, gets base 100, and ends with base 105 and full price
            // 121.
            PrecioBase_TEMP = PrecioBase_TEMP + ImpuestoPorImporte;

            PoliticasPrecios clsPolPreciosImpuestos = new PoliticasPrecios();

            // The four-parameter overload passes -1 here, so it resolves taxes by article code.
            // DevuelvePrecio passes the article's real tax codes.
            if (CodImpuesto1 == -1 || CodImpuesto2 == -1)
            {
                bRegresaResultado = clsPolPreciosImpuestos.RecalcularPrecioPorParametros(CadenaDeConexion, CodigoDeArticulo,
                    PrecioBase_TEMP, PrecioFijo_TEMP, ImpuestoPorImporte);
            }
            else
            {
                bRegresaResultado = clsPolPreciosImpuestos.RecalcularPrecioPorParametros(CadenaDeConexion, PrecioBase_TEMP,
                    PrecioFijo_TEMP, ImpuestoPorImporte, CodImpuesto1, CodImpuesto2);
            }

            // The final prices come from PoliticasPrecios, not from the local split, and its
            // boolean becomes this method's result.
            cPrecioSinImpuesto = clsPolPreciosImpuestos.PrecioSinImpuesto;
            cPrecioConImpuesto = clsPolPreciosImpuestos.PrecioConImpuesto;
            ImpuestoPorImporte = clsPolPreciosImpuestos.ImpuestoEnImporte;
            clsPolPreciosImpuestos = null;

            return bRegresaResultado;
		}
        
        /// <summary>
        /// Método para recalcular precios de oferta
        /// </summary>
        /// <param name="CadenaDeConexion">Cadena de conexión</param>
        /// <param name="CodigoDeArticulo">Código de Artículo</param>
        /// <param name="OfertaActiva">Oferta activa</param>
        /// <param name="CodigoDeCliente">Código de Cliente</param>
        /// <returns>True si regresó sin error</returns>
        public bool DevuelvePrecioDeOferta(string CadenaDeConexion, string 
            CodigoDeArticulo, string OfertaActiva, string CodigoDeCliente)
        {
            // An empty unit makes the full overload read the unit row whose EQV_UND is 1.
            return this.DevuelvePrecioDeOferta(CadenaDeConexion, CodigoDeArticulo, OfertaActiva, CodigoDeCliente, "");
        }

        /// <summary>
        /// Método para recalcular precios de oferta
        /// </summary>
        /// <param name="CadenaDeConexion">Cadena de Conexion</param>
        /// <param name="CodigoDeArticulo">Código de Artículo</param>
        /// <param name="OfertaActiva">Oferta activa</param>
        /// <param name="CodigoDeCliente">Código de Cliente</param>
        /// <param name="UnidadDeSalida">Unidad de Salida</param>
        /// <returns>Si el método regresó sin error.
        /// Este método no carga la lista de precios
        /// </returns>
		public bool DevuelvePrecioDeOferta(string CadenaDeConexion, string 
            CodigoDeArticulo, string OfertaActiva, string CodigoDeCliente, string UnidadDeSalida)
		{
            // Returns true only when the article is an air-time recharge or an offer priced it. It
            // returns false when the article is unknown, an offer formula reported an error, or no
            // offer applied. It prices quantity 1 with no prior quantity and does not apply lists,
            // customer discounts or volume tiers.
            string EquivalenciaDeUnidad = "";
            bool bEsRecargaTiempoAire;
            bool bRegresaResultado = false;
            byte iManejadorBaseDeDatos = 0;

            string sPorcentajeImp1;
            string sPorcentajeImp2;
            string sMargenArt;
            string sCodigoMoneda;
            string sFechaBase;
            string sCostoPromedioEvaluador = "";
            string sCostoUltCompraEvaluador = "";
            string sCostoReposicion = "";
            
            string sPrecioSinImpEvaluador;
            string sPrecioConImpEvaluador;

            decimal cPrecioBDD = 0;
            decimal cMargenDeUtilidad;
            decimal cPrecioConImpuesto = 0;
            decimal cPrecioConImpuestoRegistrado;
            decimal cPrecioSinImpuestoOferta;
            decimal cPrecioConImpuestoOferta;

            System.DateTime dFechaDeUltimaCompra;
            System.DateTime dFechaDeAlta;
            System.DateTime dFechaDeCambioDePrecio;

            // Cleared first so a false result never leaves the offered flag or the previous
            // reference price from an earlier call.
            cPrecioAntesOferta = 0;
            bArticuloEstaOfertado = false;

			// definir artículo
            PS_Articulos.Articulo clsArticulo = new PS_Articulos.Articulo();
            // The not-found message is stored here, but the early return waits until after the
            // article's values are copied below.
            bool blnArticuloEncontrado = clsArticulo.DefinicionArticulo(CadenaDeConexion, ref CodigoDeArticulo);
            if (!blnArticuloEncontrado)
            {
                sMensajeDevuelto = clsArticulo.MensajeDevuelto;
            }


            bEsRecargaTiempoAire = clsArticulo.EsRecargaDeTiempoAire;
            sCodigo1Articulo = clsArticulo.CodigoPrincipalArticulo;
            sDescripcion1Articulo = clsArticulo.Descripcion1Articulo;
            cTipoDeCambioArticulo = clsArticulo.TipoDeCambio;
            iCodigoMonedaArticulo = clsArticulo.CodigoDeMoneda;
            cMargenDeUtilidad = clsArticulo.MargenDeUtilidad;
            cPorcentajeImpuesto1 = clsArticulo.PorcentajeImpuesto1;
            cPorcentajeImpuesto2 = clsArticulo.PorcentajeImpuesto2;
            bImpuestoGravable = clsArticulo.Impuesto1Gravable;
            bImpuesto1EsIntegrado = clsArticulo.Impuesto1Integrado;
            bImpuesto2EsIntegrado = clsArticulo.Impuesto2Integrado;
            bArticuloGeneraPuntos = clsArticulo.ArticuloGeneraPuntos;
            dFechaDeUltimaCompra = clsArticulo.FechaDeUltimaCompra;
            dFechaDeAlta = clsArticulo.FechaDeAlta;
            dFechaDeCambioDePrecio = clsArticulo.FechaDeCambioDePrecio;
            clsArticulo = null;

            if (!blnArticuloEncontrado)
            {
                return bRegresaResultado;
            }

            /*
                * CARGA LOS PRECIOS Y COSTOS DE LA UNIDAD DEL ARTÍCULO
            */

										
            Conexiones.Conexion(CadenaDeConexion);

            string sSqlUndCosPre = "";
            // With no unit the query picks the row with equivalence 1. The @unidad parameter is
            // still supplied but is not referenced by that statement.
            if (UnidadDeSalida.Length == 0)
            {
                sSqlUndCosPre = "SELECT PRE_UND,PRE_IVA,COD_UND,EQV_UND,COS_PRO,COS_UCO,COS_REP,IMPTO_IMP FROM tblUndCosPreArt WHERE ((COD1_ART=@articulo) AND EQV_UND=1);";
            }
            else
            {
                sSqlUndCosPre = "SELECT PRE_UND,PRE_IVA,COD_UND,EQV_UND,COS_PRO,COS_UCO,COS_REP,IMPTO_IMP FROM tblUndCosPreArt WHERE ((COD1_ART=@articulo) AND COD_UND=@unidad);";
            }
            DataTable tblUndCosPre = Conexiones.DevuelveDataTable(CadenaDeConexion, sSqlUndCosPre,
                new Dictionary<string, object> { { "@articulo", sCodigo1Articulo }, { "@unidad", UnidadDeSalida } });
            // When no row matches, every price stays zero and EquivalenciaDeUnidad stays empty.
            // That empty value then becomes 0 when offers match units.
            if (tblUndCosPre.Rows.Count != 0)
            {
                cPrecioBDD = Convert.ToDecimal(tblUndCosPre.Rows[0]["PRE_UND"].ToString()) *
                cTipoDeCambioArticulo;
                cPrecioConImpuesto = Convert.ToDecimal(tblUndCosPre.Rows[0]["PRE_IVA"].ToString()) *
                cTipoDeCambioArticulo;
                cImpuestoPorImporte = Convert.ToDecimal(tblUndCosPre.Rows[0]["IMPTO_IMP"].ToString()) * cTipoDeCambioArticulo;
                cCostoPromedio = Convert.ToDecimal(tblUndCosPre.Rows[0]["COS_PRO"].ToString()) * cTipoDeCambioArticulo;
                // Null replacement and last-purchase costs are bound as "0", so formulas that
                // reference CR or CUC still evaluate.
                if (tblUndCosPre.Rows[0]["COS_REP"] != DBNull.Value)
                {
                    sCostoReposicion = Convert.ToString(Convert.ToDecimal(tblUndCosPre.Rows[0]["COS_REP"].ToString()) * cTipoDeCambioArticulo);
                }
                else
                {
                    sCostoReposicion = "0";
                }

                if (tblUndCosPre.Rows[0]["COS_UCO"] != DBNull.Value)
                {
                    sCostoUltCompraEvaluador = Convert.ToString(Convert.ToDecimal(tblUndCosPre.Rows[0]["COS_UCO"].ToString()) * cTipoDeCambioArticulo);
                }
                else
                {
                    sCostoUltCompraEvaluador = "0";
                }
                if (UnidadDeSalida.Length == 0)
                {
                    UnidadDeSalida = tblUndCosPre.Rows[0]["COD_UND"].ToString();
                }
                EquivalenciaDeUnidad = tblUndCosPre.Rows[0]["EQV_UND"].ToString();
            }
            tblUndCosPre.Dispose();
            // Keeps the stored tax-inclusive price as the reference for the discount depth, before
            // any offer replaces cPrecioConImpuesto.
            cPrecioConImpuestoRegistrado = cPrecioConImpuesto;	
            cPrecioAntesOferta = cPrecioConImpuesto;
            sUnidadActual = UnidadDeSalida;

			//métodos para el calculo
            PacificSoftDLL.PacificSoft DelfinDLL1 = new PacificSoftDLL.PacificSoft();
            // A new evaluator is created for each call, and EvalInicia must run before any symbol
            // is defined on it.
            DelfinDLL1.EvalInicia();
            	
			// símbolos para evaluador estándar
			string sImp1Simbolo = "I1";
			// Symbol names that list and offer formulas can reference; each is bound below to the
			// article's value as text.
			string sImp2Simbolo = "I2";
			string sMargenUtilidad = "MU";
			string sMoneda = "MB";
			string sFechUltCompra = "FUCA";
			string sFechUltCamPrecio = "FUCP";
			string sFechAlta = "FAA";            
			string sPrecioArticulo = "PL";
			string sPrecioConImpuesto = "PI";
            string sCostoPromedio = "CP";
            string sCostoRepo = "CR";
            string sCostoUContCompra = "CUC";


			// obtención de variables a enviar al evaluador estándar
            sPorcentajeImp1 = Convert.ToString(cPorcentajeImpuesto1);
            sPorcentajeImp2 = Convert.ToString(cPorcentajeImpuesto2);
            sMargenArt = Convert.ToString(cMargenDeUtilidad);
            sCodigoMoneda = Convert.ToString(iCodigoMonedaArticulo);
            // Despite its name, this variable holds the tax-inclusive price and is bound to the
            // symbol PI below.
            sPrecioSinImpEvaluador = cPrecioConImpuesto.ToString();
            sPrecioConImpEvaluador = "";

			//definir símbolos para el cálculo del evaluador estándar
			DelfinDLL1.EvalModificarSimbolo(ref sImp1Simbolo, ref sPorcentajeImp1);
			DelfinDLL1.EvalModificarSimbolo(ref sImp2Simbolo, ref sPorcentajeImp2);
			DelfinDLL1.EvalModificarSimbolo(ref sMargenUtilidad, ref sMargenArt);
			DelfinDLL1.EvalModificarSimbolo(ref sMoneda, ref sCodigoMoneda);
            // Dates are bound as OLE Automation day numbers, so formulas compare them as plain
            // numbers; ConvFecha turns dates written inside formulas into the same kind of number.
            sFechaBase = Convert.ToString(dFechaDeUltimaCompra.ToOADate());
			DelfinDLL1.EvalModificarSimbolo(ref sFechUltCompra, ref sFechaBase);
            sFechaBase = Convert.ToString(dFechaDeCambioDePrecio.ToOADate());
			DelfinDLL1.EvalModificarSimbolo(ref sFechUltCamPrecio, ref sFechaBase);
            sFechaBase = Convert.ToString(dFechaDeAlta.ToOADate());
			DelfinDLL1.EvalModificarSimbolo(ref sFechAlta, ref sFechaBase);
            // PL takes the tax-inclusive price when there is a per-amount tax and the pre-tax
            // price otherwise, so formulas build on the value from which taxes can be split back
            // out.
            if (cImpuestoPorImporte > 0)
            {
                sPrecioConImpEvaluador = cPrecioConImpuesto.ToString();
            }
            else
            {
                sPrecioConImpEvaluador = cPrecioBDD.ToString();
            }
            sCostoPromedioEvaluador = cCostoPromedio.ToString();
            DelfinDLL1.EvalModificarSimbolo(ref sPrecioArticulo, ref sPrecioConImpEvaluador);
            DelfinDLL1.EvalModificarSimbolo(ref sPrecioConImpuesto, ref sPrecioSinImpEvaluador);
            DelfinDLL1.EvalModificarSimbolo(ref sCostoPromedio, ref sCostoPromedioEvaluador);
            DelfinDLL1.EvalModificarSimbolo(ref sCostoRepo, ref sCostoReposicion);
            DelfinDLL1.EvalModificarSimbolo(ref sCostoUContCompra, ref sCostoUltCompraEvaluador);

            // Air-time recharges never take offers: taxes are split from the stored price and the
            // method returns true.
            if (bEsRecargaTiempoAire)
            {
                this.CalculaPrecios_Impuestos(CadenaDeConexion, sCodigo1Articulo, cPrecioConImpuesto, cImpuestoPorImporte,
                    cPorcentajeImpuesto1, cPorcentajeImpuesto2, bImpuestoGravable, bImpuesto1EsIntegrado, bImpuesto2EsIntegrado);
                return true;
            }

            // These seeds are overwritten: CalcularPrecioDeOferta zeroes both prices before
            // searching, so they end as zero unless an offer evaluates.
            cPrecioSinImpuestoOferta = cPrecioBDD;
            cPrecioConImpuestoOferta = cPrecioBDD;
            // proceso del precio por volumen --> No se hace por oferta


            /***********OFERTA******************/
            // proceso de precio de oferta
            iManejadorBaseDeDatos = Conexiones.DevuelveManejadorBaseDeDatos(CadenaDeConexion);
            // Quantity 1 and a prior quantity of 0 mean only a unit limit below 1 can block an
            // offer here. A non-empty OfertaActiva restricts the search to that one offer code.
            bool blnOfCal = CalcularPrecioDeOferta(CadenaDeConexion, iManejadorBaseDeDatos, DelfinDLL1, CodigoDeCliente, sCodigo1Articulo, 1,
                UnidadDeSalida, EquivalenciaDeUnidad, 0, ref cPrecioSinImpuestoOferta, ref cPrecioConImpuestoOferta, OfertaActiva);
            DelfinDLL1 = null;
            if (!blnOfCal)
            {
                return false;                
            }

            // comprobación final del precio de oferta
            if (!bArticuloEstaOfertado)
            {
                // Reached when every offer was filtered out or no formula produced a value; the
                // shared price fields are left as they were.
                return false;
            }

            /***********END OFERTA**************/

            if (cPrecioSinImpuestoOferta > 0)
            {
                // Only a positive offer price replaces the registered prices.
                cPrecioBDD = cPrecioSinImpuestoOferta;
                cPrecioConImpuesto = cPrecioConImpuestoOferta;
            }
            
			// Descuento Aplicado = (Precio Registrado - Oferta Aplicada) * 100 / Precio Registrado
            if (cPrecioConImpuestoRegistrado != 0)
            {
                // Example: a registered price of 200 and an offer price of 150 give (200 - 150) *
                // 100 / 200 = 25. With a registered price of zero the division is skipped.
                cDescuentoAplicado = (cPrecioConImpuestoRegistrado - cPrecioConImpuesto) * 100 / cPrecioConImpuestoRegistrado;
            }
			if (cDescuentoAplicado < 0)
				cDescuentoAplicado = 0;

            // Passes the caller's article code, updated by DefinicionArticulo through its
            // reference parameter, and no tax codes.
            this.CalculaPrecios_Impuestos(CadenaDeConexion, CodigoDeArticulo, cPrecioConImpuesto, cImpuestoPorImporte, cPorcentajeImpuesto1,
                cPorcentajeImpuesto2, bImpuestoGravable, bImpuesto1EsIntegrado, bImpuesto2EsIntegrado);


            bRegresaResultado = true;
			return bRegresaResultado;

		}
		
		
		/// <summary>
        /// Método para revisar listas de precios, 
        /// check precios, aplicar ofertas, aplicar descuentos de cliente 
		/// Procesa checador y aplica ofertas
        /// en este caso el precio no tiene que calcularse solo es la suma de artículos capturados en diferentes partidas
			/// </summary>
			/// <param name="CadenaDeConexion">Cadena de conexión</param>
			/// <param name="CodigoDeCliente">Código de Cliente</param>
			/// <param name="CodigoDeArticulo">Código de Artículo</param>
			/// <param name="UnidadSalida">Unidad de salida</param>
			/// <param name="CodListaPrecios">Código de lista de precios</param>
			/// <returns>Precios procesados; PrecioC y PrecioS y profundidad del descuento
			/// El método regresa cero si no hubo errores 
			/// en caso de errores el método regresa uno de los siguientes códigos
			/// Code	Notes
			///	1	No se encuentra el artículo
			///	3	No se le ha asignado unidad al Artículo
			///  4: Unidad inventariable no definida
			///	5	Error al evaluar la formula de oferta
			///  </returns>
        public byte DevuelvePrecio(string CadenaDeConexion, ref string CodigoDeCliente, string CodigoDeArticulo,
            string UnidadSalida, int CodListaPrecios)
		{
            // Defaults to quantity 1, no prior quantity and AplicarOfertas false, so this overload
            // never consults offers.
            return this.DevuelvePrecio(CadenaDeConexion, ref CodigoDeCliente, CodigoDeArticulo, 1, UnidadSalida,
                CodListaPrecios, 0, true, false);
        }

        /// <summary>
        /// Procesa checador y aplica ofertas
        /// en este caso el precio no tiene que calcularse solo es la suma de artículos capturados en diferentes partidas
        /// </summary>
        /// <param name="CadenaDeConexion">Cadena de conexión</param>
        /// <param name="CodigoDeCliente">Código de Cliente</param>
        /// <param name="CodigoDeArticulo">Código de Artículo</param>
        /// <param name="CantidadDeArticulo">Cantidad de artículo</param>
        /// <param name="UnidadSalida">Unidad de salida</param>
        /// <param name="CodListaPrecios">Código de lista de precios</param>
        /// <param name="SumaArticuloEnOtrasPartidas">Suma de artículos en otras partidas de la factura</param>
        /// <param name="LlamadoDesdeChecador">La función se llamó desde el checador?, falso = se consultó el precio desde un addin</param>
        /// <returns></returns>
        public byte DevuelvePrecio(string CadenaDeConexion, ref string CodigoDeCliente, string CodigoDeArticulo, decimal CantidadDeArticulo,
            string UnidadSalida, int CodListaPrecios, decimal SumaArticuloEnOtrasPartidas, bool LlamadoDesdeChecador)
        {
            // Also passes AplicarOfertas false; only the nine-parameter overload can apply offers.
            return this.DevuelvePrecio(CadenaDeConexion, ref CodigoDeCliente, CodigoDeArticulo, CantidadDeArticulo, UnidadSalida,
                CodListaPrecios, SumaArticuloEnOtrasPartidas, LlamadoDesdeChecador, false);
        }

        /// <summary>
        /// Procesa checador y aplica ofertas
        /// en este caso el precio no tiene que calcularse solo es la suma de artículos capturados en diferentes partidas
        /// </summary>
        /// <param name="CadenaDeConexion">Cadena de conexión</param>
        /// <param name="CodigoDeCliente">Código de Cliente</param>
        /// <param name="CodigoDeArticulo">Código de Artículo</param>
        /// <param name="CantidadDeArticulo">Cantidad de artículo</param>
        /// <param name="UnidadSalida">Unidad de salida</param>
        /// <param name="CodListaPrecios">Código de lista de precios</param>
        /// <param name="SumaArticuloEnOtrasPartidas">Suma de artículos en otras partidas de la factura</param>
        /// <param name="LlamadoDesdeChecador">La función se llamó desde el checador?, falso = se consultó el precio desde un addin</param>
        /// <param name="AplicarOfertas">El método consultará las ofertas en caso de ser verdadero, y usará el parámetro SumaArticuloEnOtrasPartidas</param>
        /// <returns></returns>
        public byte DevuelvePrecio(string CadenaDeConexion, ref string CodigoDeCliente, string CodigoDeArticulo, decimal CantidadDeArticulo,
            string UnidadSalida, int CodListaPrecios, decimal SumaArticuloEnOtrasPartidas, bool LlamadoDesdeChecador, bool AplicarOfertas)
		{
			// Pipeline: stored unit price, then list price, customer discount, volume tier, offer,
			// choice of the lowest valid price, and the tax split. Return codes follow the summary
			// above: 0 for success, or 1, 3, 4 or 5 on failure. Code 5 is the only failure reached
			// after offers are evaluated.
			byte byRegresaResultado = 0;
			bool bEsRecargaTiempoAire = false;
            byte iManejadorBaseDeDatos = 4;
			string sEquivalenciaDeUnidad = "";
			string sCodigoPrincipal = "";

						
            decimal cMargenDeUtilidad;
            decimal cPrecioSinImpuesto;
            decimal cPrecioConImpuesto;
            decimal cPrecioSinImpuestoLista;
            decimal cPrecioConImpuestoLista;
            decimal cPrecioSinImpuestoConMas;
            decimal cPrecioConImpuestoConMas;
            decimal cDescuentoCalculado;
            decimal cPrecioSinImpuestoOferta;
            decimal cPrecioConImpuestoOferta;
            decimal cPrecioSinImpuestoElegido;
            decimal cPrecioConImpuestoElegido;
            decimal cPrecioVolumen;
            decimal cPrecioVolumenConImpuesto;
            decimal cCantidadVolumen = 0;
            

            string sPorcentajeImp1;
            string sPorcentajeImp2;
            string sMargenArt;
            string sCodigoMoneda;
            string sFechaBase;
            string sFechaUltimaCompraEvaluador;
            string sFechaUltimaPagoEvaluador;
            string sFechaAltaEvaluador;
            string sCostoPromedioEvaluador;
            string sCostoUltCompraEvaluador;
            string sCostoReposicion;
            
            string sPrecioConImpEvaluador;
            string sDescuentoCliente;
            string sSaldoCliente;

            System.DateTime dFechaDeUltimaCompra;
            System.DateTime dFechaDeAlta;
            System.DateTime dFechaDeCambioDePrecio;
            DataTable tblFormulaPrecios = new DataTable();
            DataTable tblPreVol = new DataTable();


            cPrecioAntesOferta = 0;
            bArticuloEstaOfertado = false;

			// The quantity is published before any lookup, so it is set even when the method fails
			// early.
			cCantidadArticulo = CantidadDeArticulo;
			sMensajeDevuelto = "";

			// Since the customer code is passed by reference, the caller sees "PUBLIC" afterwards.
			// CalculaPrecioDelCliente and the offer checks treat that value as no specific
			// customer.
			if (CodigoDeCliente.Length == 0)
				CodigoDeCliente = "PUBLIC";

			// proceso del código de artículo
			sCodigoPrincipal = CodigoDeArticulo;
            PS_Articulos.Articulo clsArticulo = new PS_Articulos.Articulo();
            // An unknown article yields code 1 and skips straight to the table disposal at the
            // end, leaving every other shared field unchanged.
            if (!(clsArticulo.DefinicionArticulo(CadenaDeConexion, ref sCodigoPrincipal)))
            {                    
                sMensajeDevuelto = "Artículo no Encontrado: " + CodigoDeArticulo;
                byRegresaResultado = 1;
            }
            else
            {
                bEsRecargaTiempoAire = clsArticulo.EsRecargaDeTiempoAire;            
                sCodigoPrincipal = clsArticulo.CodigoPrincipalArticulo;
                sCodigo1Articulo = clsArticulo.CodigoPrincipalArticulo;
                sDescripcion1Articulo = clsArticulo.Descripcion1Articulo;
                cTipoDeCambioArticulo = clsArticulo.TipoDeCambio;
                cMargenDeUtilidad = clsArticulo.MargenDeUtilidad;
                iCodigoMonedaArticulo = clsArticulo.CodigoDeMoneda;
                iCodigoImpuesto1 = clsArticulo.CodigoImpuesto1;
                iCodigoImpuesto2 = clsArticulo.CodigoImpuesto2;
                cPorcentajeImpuesto1 = clsArticulo.PorcentajeImpuesto1;
                cPorcentajeImpuesto2 = clsArticulo.PorcentajeImpuesto2;
                bImpuestoGravable = clsArticulo.Impuesto1Gravable;
                bImpuesto1EsIntegrado = clsArticulo.Impuesto1Integrado;
                bImpuesto2EsIntegrado = clsArticulo.Impuesto2Integrado;
                bArticuloGeneraPuntos = clsArticulo.ArticuloGeneraPuntos;
                dFechaDeUltimaCompra = clsArticulo.FechaDeUltimaCompra;
                dFechaDeAlta = clsArticulo.FechaDeAlta;
                dFechaDeCambioDePrecio = clsArticulo.FechaDeCambioDePrecio;
                clsArticulo = null;
			

                /*
                 * CARGA LOS PRECIOS DE LA UNIDAD DEL ARTÍCULO
                 * CALCULA EL PRECIO SIN IMPUESTO Y CON IMPUESTO
                */

                if (UnidadSalida.Trim().Length == 0)
                {
                    // The base unit is looked up with the code exactly as the caller passed it,
                    // not the resolved principal code. A blank result returns code 3 at once.
                    PS_Articulos.ValidacionArticulo Validando = new PS_Articulos.ValidacionArticulo();
                    UnidadSalida = Validando.UnidadBaseDelArticuloCapturado(CadenaDeConexion, CodigoDeArticulo);
                    if(UnidadSalida.Trim().Length ==0)
					{
						sMensajeDevuelto = Validando.MensajeDevuelto;
                        byRegresaResultado = 3;
                        tblFormulaPrecios.Dispose();
                        tblPreVol.Dispose();
                        return byRegresaResultado;
                    }
                }

                // The handler code is read here because the offer query later builds different SQL
                // for different handlers.
                iManejadorBaseDeDatos = Conexiones.DevuelveManejadorBaseDeDatos(CadenaDeConexion);					
                Conexiones.Conexion(CadenaDeConexion);	
            	
				// símbolos para evaluador estándar
				string sImp1Simbolo = "I1";
				// Symbols bound in this method are visible to every formula evaluated on this
				// evaluator, including the offer formulas run by CalcularPrecioDeOferta.
				string sImp2Simbolo = "I2";
				string sMargenUtilidad = "MU";
				string sMoneda = "MB";
				string sFechUltCompra = "FUCA";
				string sFechUltCamPrecio = "FUCP";
				string sFechAlta = "FAA";
                string sDescuentoEnCliente = "DC";
                string sSaldoClienteParaEvaluador = "SA";
                string sFechaAltaParaEvaluador = "FAC";
                string sFechaUltVentaParaEvaluador = "FUCC";
                string sFechaUltPagoParaEvaluador = "FUPC";


				string sPrecioArticulo = "PL";
				string sPrecioConImpuesto = "PI";
                string sCostoPromedio = "CP";
                string sCostoRepo = "CR";
                string sCostoUContCompra = "CUC";

            			
				// obtención de variables a enviar al evaluador estándar
                sPorcentajeImp1 = Convert.ToString(cPorcentajeImpuesto1);
                // The customer symbols start empty and are filled only by CalculaPrecioDelCliente
                // for a real customer. For "PUBLIC" they are bound as empty text.
                sPorcentajeImp2 = Convert.ToString(cPorcentajeImpuesto2);
                sMargenArt = Convert.ToString(cMargenDeUtilidad);
                sCodigoMoneda = Convert.ToString(iCodigoMonedaArticulo);
                sSaldoCliente = "";
                sFechaAltaEvaluador = "";
                sFechaUltimaCompraEvaluador = "";
                sFechaUltimaPagoEvaluador = "";

				//definir símbolos para el cálculo del evaluador estándar				                
                PacificSoftDLL.PacificSoft DelfinDLL1 = new PacificSoftDLL.PacificSoft();
                DelfinDLL1.EvalInicia();
				DelfinDLL1.EvalModificarSimbolo(ref sImp1Simbolo, ref sPorcentajeImp1);
				DelfinDLL1.EvalModificarSimbolo(ref sImp2Simbolo, ref sPorcentajeImp2);
				DelfinDLL1.EvalModificarSimbolo(ref sMargenUtilidad, ref sMargenArt);
				DelfinDLL1.EvalModificarSimbolo(ref sMoneda, ref sCodigoMoneda);
                sFechaBase = Convert.ToString(dFechaDeUltimaCompra.ToOADate());
				DelfinDLL1.EvalModificarSimbolo(ref sFechUltCompra, ref sFechaBase);
                sFechaBase = Convert.ToString(dFechaDeCambioDePrecio.ToOADate());
				DelfinDLL1.EvalModificarSimbolo(ref sFechUltCamPrecio, ref sFechaBase);
                sFechaBase = Convert.ToString(dFechaDeAlta.ToOADate());
				DelfinDLL1.EvalModificarSimbolo(ref sFechAlta, ref sFechaBase);			

                // el precio del artículo se obtiene a partir del campo Precio e Impuesto este precio es el unico que se almacena en la BDD
				            
                tblFormulaPrecios = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT PRE_UND,PRE_IVA,COD_UND,EQV_UND,COS_PRO,COS_UCO,COS_REP,IMPTO_IMP,PCIO_PUNTOS FROM tblUndCosPreArt WHERE ((COD1_ART=@articulo) AND COD_UND=@unidad);",
					new Dictionary<string, object> { { "@articulo", sCodigoPrincipal }, { "@unidad", UnidadSalida } });
                // No row for the unit gives code 4, and every price step, including the final tax
                // split, is skipped.
                if (tblFormulaPrecios.Rows.Count == 0)
                {
                    // "Unidad Base no Existe"
                    sMensajeDevuelto = "Unidad inventariable no definida";
                    byRegresaResultado = 4;
                    tblFormulaPrecios.Clear();
                }
                else
                {
                    // The equivalence is kept as text; CalcularPrecioDeOferta truncates it to an
                    // integer to match offer units.
                    sEquivalenciaDeUnidad = tblFormulaPrecios.Rows[0]["EQV_UND"].ToString().Trim();
                	UnidadSalida = tblFormulaPrecios.Rows[0]["COD_UND"].ToString();
                    cPrecioSinImpuesto = Convert.ToDecimal(tblFormulaPrecios.Rows[0]["PRE_UND"].ToString()) *
                    cTipoDeCambioArticulo;
                    cPrecioConImpuesto = Convert.ToDecimal(tblFormulaPrecios.Rows[0]["PRE_IVA"].ToString()) *
                    cTipoDeCambioArticulo;
                    cImpuestoPorImporte = Convert.ToDecimal(tblFormulaPrecios.Rows[0]["IMPTO_IMP"].ToString()) * cTipoDeCambioArticulo;
                    cCostoPromedio = Convert.ToDecimal(tblFormulaPrecios.Rows[0]["COS_PRO"].ToString()) * cTipoDeCambioArticulo;
                    iPrecioEnPuntos = Convert.ToInt32(tblFormulaPrecios.Rows[0]["PCIO_PUNTOS"].ToString());

				    // cPrecioAntesOferta almacena el precio para compararlo al final
                    cPrecioAntesOferta = cPrecioConImpuesto;


                    // Same rule as in DevuelvePrecioDeOferta: PL takes the tax-inclusive price
                    // when there is a per-amount tax, otherwise the pre-tax price.
                    if (cImpuestoPorImporte > 0)
                    {     
                        sPrecioConImpEvaluador = Convert.ToString(cPrecioConImpuesto);
                    }
                    else
                    {
                        sPrecioConImpEvaluador = Convert.ToString(cPrecioSinImpuesto);
                    }
                    DelfinDLL1.EvalModificarSimbolo(ref sPrecioArticulo, ref sPrecioConImpEvaluador);
                    // sFechaBase is reused here only as a buffer for the tax-inclusive price bound
                    // to PI.
                    sFechaBase = Convert.ToString(cPrecioConImpuesto);
                    DelfinDLL1.EvalModificarSimbolo(ref sPrecioConImpuesto, ref sFechaBase);

				    // The costs are bound as stored in the row, without the exchange rate applied
				    // to cCostoPromedio above.
				    if ( (tblFormulaPrecios.Rows[0]["COS_PRO"].ToString () != "") || (tblFormulaPrecios.Rows[0]["COS_PRO"] != null))
                    {
                        sCostoPromedioEvaluador = tblFormulaPrecios.Rows[0]["COS_PRO"].ToString();
                        DelfinDLL1.EvalModificarSimbolo(ref sCostoPromedio, ref sCostoPromedioEvaluador);
                    }
                    if ((tblFormulaPrecios.Rows[0]["COS_REP"].ToString() != "") || (tblFormulaPrecios.Rows[0]["COS_REP"] != null))
                    {
                        sCostoReposicion = tblFormulaPrecios.Rows[0]["COS_REP"].ToString();
                        DelfinDLL1.EvalModificarSimbolo(ref sCostoRepo, ref sCostoReposicion);
                    }
                    if ((tblFormulaPrecios.Rows[0]["COS_UCO"].ToString() != "") || (tblFormulaPrecios.Rows[0]["COS_UCO"] != null))
                    {
                        sCostoUltCompraEvaluador = tblFormulaPrecios.Rows[0]["COS_UCO"].ToString();
                        DelfinDLL1.EvalModificarSimbolo(ref sCostoUContCompra, ref sCostoUltCompraEvaluador);
                    }
                    tblFormulaPrecios.Clear();
                    sUnidadActual = UnidadSalida;


                    // Air-time recharges skip lists, customer discounts, volume tiers and offers,
                    // and go straight to the tax split with the stored price.
                    if (!(bEsRecargaTiempoAire == true))
                    {
                        // proceso del precio de lista y descuentos
                        cPrecioSinImpuestoLista = cPrecioSinImpuesto;
                        cPrecioConImpuestoLista = cPrecioConImpuesto;
                        // For lists 0 and 1, DevuelvePrecioDeLista only lowers the price; for
                        // higher lists it replaces the price whenever the list has a row.
                        DevuelvePrecioDeLista(CadenaDeConexion, sCodigoPrincipal, UnidadSalida, CodListaPrecios,
                            ref cPrecioSinImpuestoLista, ref cPrecioConImpuestoLista, cTipoDeCambioArticulo);
                        cPrecioSinImpuestoConMas = cPrecioSinImpuestoLista;
                        cPrecioConImpuestoConMas = cPrecioConImpuestoLista;

                        cDescuentoCalculado = 0;

                        // The customer discount is applied to copies of the list price, so the
                        // list price stays available for comparison. cDescuentoCalculado receives
                        // POR_DES, or zero for "PUBLIC".
                        CalculaPrecioDelCliente(CadenaDeConexion, CodigoDeCliente, ref cPrecioSinImpuestoConMas, ref cPrecioConImpuestoConMas, ref cDescuentoCalculado, 
                            ref sSaldoCliente, ref sFechaAltaEvaluador, ref sFechaUltimaCompraEvaluador, ref sFechaUltimaPagoEvaluador);

                        // depósitos a enviar al evaluador
                        sDescuentoCliente = Convert.ToString(cDescuentoCalculado);
                        // DC, SA, FAC, FUCC and FUPC are bound before offers are evaluated, so
                        // offer formulas can use the customer's discount, balance and dates.
                        DelfinDLL1.EvalModificarSimbolo(ref sDescuentoEnCliente, ref sDescuentoCliente);
                        DelfinDLL1.EvalModificarSimbolo(ref sSaldoClienteParaEvaluador, ref sSaldoCliente);
                        DelfinDLL1.EvalModificarSimbolo(ref sFechaAltaParaEvaluador, ref sFechaAltaEvaluador);
                        DelfinDLL1.EvalModificarSimbolo(ref sFechaUltVentaParaEvaluador, ref sFechaUltimaCompraEvaluador);
                        DelfinDLL1.EvalModificarSimbolo(ref sFechaUltPagoParaEvaluador, ref sFechaUltimaPagoEvaluador);

                        // proceso del precio por volumen
                        cPrecioVolumen = 0;
                        cPrecioVolumenConImpuesto = 0;
                        // Volume tiers are checked only for quantities above 1, and only if the
                        // smallest threshold, the first row under ORDER BY CAN_VOL, is reached.
                        // Example: quantity 12 with tiers 5 at 9, 10 at 8 and 20 at 7 starts at 9,
                        // moves to 8 at threshold 10, and skips 20. The result is 8 with volume
                        // quantity 10.
                        if (CantidadDeArticulo > 1)
                        {                        
                            tblPreVol = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT PRE_ART,PRE_IVA,CAN_VOL FROM tblPrecVolum WHERE COD1_ART=@articulo AND COD_UND=@unidad ORDER BY CAN_VOL;",
                                new Dictionary<string, object> { { "@articulo", sCodigoPrincipal }, { "@unidad", UnidadSalida } });
                            if ((tblPreVol.Rows.Count != 0) && (CantidadDeArticulo >= Convert.ToDecimal(tblPreVol.Rows[0]["CAN_VOL"].ToString())))
                            {
                                cPrecioVolumen = Convert.ToDecimal(tblPreVol.Rows[0]["PRE_ART"].ToString()) *
                                cTipoDeCambioArticulo;
                                cPrecioVolumenConImpuesto = Convert.ToDecimal(tblPreVol.Rows[0]["PRE_IVA"].ToString()) *
                                cTipoDeCambioArticulo;
                                cCantidadVolumen = Convert.ToDecimal(tblPreVol.Rows[0]["CAN_VOL"].ToString());
                                for (int i = 0; i < tblPreVol.Rows.Count; i++)
                                {
                                    if ((CantidadDeArticulo >= Convert.ToDecimal(tblPreVol.Rows[i]["CAN_VOL"].ToString())) && (cPrecioVolumen > Convert.ToDecimal(tblPreVol.Rows[i]["PRE_ART"].ToString()) * cTipoDeCambioArticulo))
                                    {
                                        cPrecioVolumen = Convert.ToDecimal(tblPreVol.Rows[i]["PRE_ART"].ToString()) *
                                        cTipoDeCambioArticulo;
                                        cPrecioVolumenConImpuesto = Convert.ToDecimal(tblPreVol.Rows[i]["PRE_IVA"].ToString()) *
                                        cTipoDeCambioArticulo;
                                        cCantidadVolumen = Convert.ToDecimal(tblPreVol.Rows[i]["CAN_VOL"].ToString());
                                    }
                                }
                            }
                        }
            	
                        /***********OFERTA******************/
                        // proceso de precio de oferta
                        cPrecioSinImpuestoOferta = cPrecioSinImpuesto;
                        // The offer prices start at the stored prices. With AplicarOfertas true,
                        // CalcularPrecioDeOferta zeroes them before searching.
                        cPrecioConImpuestoOferta = cPrecioConImpuesto;

                        if (AplicarOfertas)
                        {
                            // False here means an offer formula reported an evaluator error. The
                            // method returns code 5 without splitting taxes, so the price
                            // properties keep earlier values.
                            if (!(CalcularPrecioDeOferta(CadenaDeConexion, iManejadorBaseDeDatos, DelfinDLL1, CodigoDeCliente, sCodigoPrincipal,
                                CantidadDeArticulo, UnidadSalida, sEquivalenciaDeUnidad, SumaArticuloEnOtrasPartidas, ref cPrecioSinImpuestoOferta,
                                ref cPrecioConImpuestoOferta) ) )
                            {
                                byRegresaResultado = 5;
                                tblFormulaPrecios.Dispose();
                                tblPreVol.Dispose();
                                return byRegresaResultado;
                            }  
                        }
                   

                        // comparar el precio de oferta con el precio de volumen
                        if (cPrecioSinImpuestoOferta > 0)
                        {
                            // A positive volume price below a positive offer price wins and clears
                            // the offered flag. With no offer price, the volume price is used as
                            // it is, even when it is zero.
                            if ((cPrecioVolumen < cPrecioSinImpuestoOferta) && (cPrecioVolumen > 0))
                            {
                                cPrecioSinImpuestoOferta = cPrecioVolumen;
                                cPrecioConImpuestoOferta = cPrecioVolumenConImpuesto;
                                bArticuloEstaOfertado = false;
                                cCantidadPorVolumen = cCantidadVolumen;
                            }
                        }
                        else
                        {
                            cPrecioSinImpuestoOferta = cPrecioVolumen;
                            cPrecioConImpuestoOferta = cPrecioVolumenConImpuesto;
                            bArticuloEstaOfertado = false;
                            cCantidadPorVolumen = cCantidadVolumen;
                        }

                        // el precio de oferta debe ser mayor a cero y menor al precio del cliente
                        if ((cPrecioSinImpuestoOferta > 0) && (cPrecioSinImpuestoOferta < cPrecioSinImpuestoConMas))
                        {
                            // The candidate is compared with the customer-discounted list price.
                            // For example, an offer at 90 against a customer price of 85 keeps 85,
                            // records the customer discount, and clears the offered flag.
                            cPrecioSinImpuestoElegido = cPrecioSinImpuestoOferta;
                            cPrecioConImpuestoElegido = cPrecioConImpuestoOferta;
                        }
                        else
                        {
                            cPrecioSinImpuestoElegido = cPrecioSinImpuestoConMas;
                            cPrecioConImpuestoElegido = cPrecioConImpuestoConMas;
                            cDescuentoDelCliente = cDescuentoCalculado;
                            bArticuloEstaOfertado = false;
                            cCantidadPorVolumen = 0;
                        }
                        /***********END OFERTA**************/

                        // comprobación final del precio de oferta
                        if (cPrecioSinImpuestoOferta == 0)
                        {
                            // With neither an offer nor a volume price, the customer-discounted
                            // list price stands and no discount or offer code is reported.
                            cPrecioSinImpuesto = cPrecioSinImpuestoConMas;
                            cPrecioConImpuesto = cPrecioConImpuestoConMas;
                            cDescuentoDelCliente = 0;
                            bArticuloEstaOfertado = false;
                            sCodigoOferta = "";
                        }
                        else
                        {
                            // la comparación de la profundidad del descuento aplicado
                            // se realiza contra el precio SIN descuentos
                            if ((CodListaPrecios <= 1) && (cDescuentoCalculado == 0))
                            {
                                // With list 0 or 1 and no customer discount, the offer or volume
                                // price is taken directly, whatever the comparison above chose,
                                // and the article is marked as offered.
                                cPrecioSinImpuesto = cPrecioSinImpuestoOferta;
                                cPrecioConImpuesto = cPrecioConImpuestoOferta;
                                cDescuentoDelCliente = 0;
                                bArticuloEstaOfertado = true;
                            }
                            else
                            {
                                // Otherwise the price chosen above stands. The offer code is
                                // cleared whenever the offered flag is false by this point.
                                cPrecioSinImpuesto = cPrecioSinImpuestoElegido;
                                cPrecioConImpuesto = cPrecioConImpuestoElegido;
                                if (bArticuloEstaOfertado == false)
                                {
                                    sCodigoOferta = "";
                                }
                            }
                        }

                        // Descuento Aplicado = (Precio Registrado Menos Oferta Aplicada) / Precio Registrado
                        if (cPrecioAntesOferta != 0)
                        {
                            // This is measured against the stored price before lists and
                            // discounts. For example, 116 stored and 87 final gives (116 - 87) *
                            // 100 / 116 = 25.
                            cDescuentoAplicado = (cPrecioAntesOferta - cPrecioConImpuesto) * 100 / cPrecioAntesOferta;
                        }
                    
                        if (cDescuentoAplicado < 0)
					    {
						    cDescuentoAplicado = 0;
					    }
                    }

                    // A second instance is used, but its results land in the same static fields.
                    // This is the only split that passes the article's tax codes to
                    // PoliticasPrecios.
                    DevuelvePrecios clsArtCalPrecios = new DevuelvePrecios();
                    clsArtCalPrecios.CalculaPrecios_Impuestos(CadenaDeConexion, sCodigoPrincipal, cPrecioConImpuesto, cImpuestoPorImporte, cPorcentajeImpuesto1, cPorcentajeImpuesto2,
                        bImpuestoGravable, bImpuesto1EsIntegrado, bImpuesto2EsIntegrado, iCodigoImpuesto1, iCodigoImpuesto2);

                    cCantidadArticulo = CantidadDeArticulo;
                }
            }

            // Every path that reaches here disposes both tables, including codes 1 and 4.
            tblFormulaPrecios.Dispose();
            tblPreVol.Dispose();
			return byRegresaResultado;
		}


        /// <summary>
        /// Valida ofertas
        /// </summary>
        /// <param name="CadenaDeConexion">Cadena de Conexión</param>
        /// <param name="CodigoDeCliente">Código de Cliente</param>
        /// <param name="OfertaConsultada">OFerta a consultar</param>
        /// <returns>Resultado de la búsqueda</returns>
        public bool ValidarOfertaParaCliente(string CadenaDeConexion,
            string CodigoDeCliente, string OfertaConsultada)
        {
            // Returns true when the offer has no customer groups or the customer belongs to one;
            // see VerificarOfertaParaCliente.
            Conexiones.Conexion(CadenaDeConexion);
            return VerificarOfertaParaCliente(CadenaDeConexion, OfertaConsultada, CodigoDeCliente);
        }

        /// <summary>
        /// Calcula el precio del artículo en lista de precios
        /// </summary>
        /// <param name="CadenaDeConexion">Cadena de conexión</param>
        /// <param name="CodigoDeArticulo">Código de artículo</param>
        /// <param name="UnidadDelArticulo">Unidad del artículo</param>
        /// <param name="ListaDePrecios">Código de lista de precios</param>
        /// <param name="PrecioSinImpuestoModificado">Precio del artículo sin impuesto modificado</param>
        /// <param name="PrecioConImpuestoModificado">Precio del artículo con impuesto modificado</param>
        /// <returns>Precio del articulo modificado con impuesto</returns>
        public decimal CalcularPrecioDeLista(string CadenaDeConexion, string CodigoDeArticulo, string UnidadDelArticulo, string ListaDePrecios,
            decimal PrecioSinImpuestoModificado, decimal PrecioConImpuestoModificado)
        {
            // Evaluates a list's stored price formula against the caller's modified prices and
            // returns the tax-inclusive result. It returns -1 for air-time recharges and for lists
            // with no formula. It sets only the shared price and tax fields; no customer discount,
            // volume tier or offer is involved.
            decimal cRegresaResultado = -1;
            decimal cMargenDeUtilidadArticulo;
            decimal cPrecioConImpuesto;
            decimal cPrecioSinImpuesto = 0;
            decimal cPorcImpuesto1;
            decimal cPorcImpuesto2;
            string sPrecioArticulo;

            System.DateTime dFechaDeUltimaCompra;
            System.DateTime dFechaDeAlta;
            System.DateTime dFechaDeCambioDePrecio;

            string sClaveEncontrada;
            string sPrecioConImpuesto = "";


            string sMargenUtilidad;
            string sPorcentajeImpuesto1;
            string sPorcentajeImpuesto2;
            string sCodigoMoneda;
            string sFechaUltCamPreEvaluador;
            string sFechaUltComprEvaluador;
            string sFechaAltaEvaluador;
            string sCostoPromedioEvaluador = "";
            string sCostoUltCompraEvaluador = "";
            string sCostoReposicionEvaluador = "";

            string sRespuestaEvaluador = "";

            short iPosError = 0;
            short iProducto = 0;
            string sCodigoDeError = "";

            string sImp1Simbolo = "I1";
            string sImp2Simbolo = "I2";
            string sMargenUtilidad1 = "MU";
            string sMoneda = "MB";
            string sPrecioArticuloEvaluador = "PL";
            string sPrecioConImpuestoEvaluador = "PI";
            string sCostoPromedio = "CP";
            string sCostoRepo = "CR";
            string sCostoUContCompra = "CUC";
            string sFechUltCompra = "FUCA";
            string sFechUltCamPrecio = "FUCP";
            string sFechAlta = "FAA";
		
            PS_Articulos.Articulo clsArticulo = new PS_Articulos.Articulo();
            clsArticulo.DefinicionArticulo(CadenaDeConexion, ref CodigoDeArticulo);
            if (clsArticulo.EsRecargaDeTiempoAire)
            {
                return cRegresaResultado;
            }
            CodigoDeArticulo = clsArticulo.CodigoPrincipalArticulo;
            iCodigoMonedaArticulo = clsArticulo.CodigoDeMoneda;
            cMargenDeUtilidadArticulo = clsArticulo.MargenDeUtilidad;
            cPorcentajeImpuesto1 = clsArticulo.PorcentajeImpuesto1;
            cPorcentajeImpuesto2 = clsArticulo.PorcentajeImpuesto2;
            bImpuestoGravable = clsArticulo.Impuesto1Gravable;
            dFechaDeUltimaCompra = clsArticulo.FechaDeUltimaCompra;
            dFechaDeAlta = clsArticulo.FechaDeAlta;
            dFechaDeCambioDePrecio = clsArticulo.FechaDeCambioDePrecio;

            sPorcentajeImpuesto1 = Convert.ToString(cPorcentajeImpuesto1);
            sPorcentajeImpuesto2 = Convert.ToString(cPorcentajeImpuesto2);
            sMargenUtilidad = Convert.ToString(cMargenDeUtilidadArticulo);
            sCodigoMoneda = Convert.ToString(iCodigoMonedaArticulo);

            Conexiones.Conexion(CadenaDeConexion);
            // A single dictionary serves both queries; the catalog query does not reference
            // @lista.
            Dictionary<string, object> parametrosLista = new Dictionary<string, object> { { "@articulo", CodigoDeArticulo }, { "@unidad", UnidadDelArticulo }, { "@lista", ListaDePrecios } };
            // FOR_PRECIO holds the list's formula text, which is later evaluated with the symbols
            // bound below.
            sClaveEncontrada = Conexiones.DevuelveValorConSentencia(CadenaDeConexion, "SELECT FOR_PRECIO FROM tblPrecios " +
                "WHERE (COD1_ART=@articulo) AND (COD_UND=@unidad) AND (COD_PRECIO=@lista);", parametrosLista);

            // The per-amount tax and costs come from this joined row without the exchange rate.
            // With no row they keep earlier values, and the costs stay empty text.
            DataTable tblRegresaDatos = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT COD_IMP,IMP2_ART,IMPTO_IMP,COS_UCO,EQV_UND," + 
                "tblCatArticulos.COD1_ART,DES1_ART,COD_UND,PTO_MAR,COD_MON,FEC_UCO,FEC_UCP,FEC_ING,PRE_UND,PRE_IVA,COS_PRO,COS_REP FROM " +
                "tblCatArticulos INNER JOIN tblUndCosPreArt ON tblCatArticulos.COD1_ART=tblUndCosPreArt.COD1_ART WHERE "+
                "tblCatArticulos.COD1_ART=@articulo AND COD_UND=@unidad;", parametrosLista);
            if (tblRegresaDatos.Rows.Count != 0)
            {
                cImpuestoPorImporte = Convert.ToDecimal(tblRegresaDatos.Rows[0]["IMPTO_IMP"].ToString());
                Convert.ToDecimal(tblRegresaDatos.Rows[0]["EQV_UND"].ToString());
                sPrecioConImpuesto = tblRegresaDatos.Rows[0]["PRE_IVA"].ToString();
                if (tblRegresaDatos.Rows[0]["COS_PRO"] != null)
                {
                    sCostoPromedioEvaluador  = tblRegresaDatos.Rows[0]["COS_PRO"].ToString();
                }
                else
                {
                    sCostoPromedioEvaluador = "0";
                }
                if (tblRegresaDatos.Rows[0]["COS_REP"] != null)
                {
                    sCostoReposicionEvaluador  = tblRegresaDatos.Rows[0]["COS_REP"].ToString();
                }
                else
                {
                    sCostoReposicionEvaluador = "0";
                }
                if (tblRegresaDatos.Rows[0]["COS_UCO"] != null)
                {
                    sCostoUltCompraEvaluador  = tblRegresaDatos.Rows[0]["COS_UCO"].ToString();
                }
                else
                {
                    sCostoUltCompraEvaluador = "0";
                }
            }
            tblRegresaDatos.Dispose();
            // A null or empty formula returns -1, after cImpuestoPorImporte and the tax fields
            // have already been updated.
            if (sClaveEncontrada == null)
            {
                return cRegresaResultado;
            }
            if (sClaveEncontrada == "")
            {
                return cRegresaResultado;
            }

            cPrecioConImpuesto = 0;	
            cPorcImpuesto1 = cPorcentajeImpuesto1 / 100;
            cPorcImpuesto2 = cPorcentajeImpuesto2 / 100;

            // PL takes the caller's tax-inclusive price when there is a per-amount tax and the
            // pre-tax price otherwise. PI always gets the stored PRE_IVA.
            if (cImpuestoPorImporte > 0)
            {
                sPrecioArticulo = PrecioConImpuestoModificado.ToString();
            }
            else
            {
                sPrecioArticulo = PrecioSinImpuestoModificado.ToString();
            }
	
			
			// métodos para el calculo
            PacificSoftDLL.PacificSoft DelfinDLL1 = new PacificSoftDLL.PacificSoft();
            DelfinDLL1.EvalInicia();
			
            // añadir símbolos para evaluador estándar
            DelfinDLL1.EvalModificarSimbolo(ref sImp1Simbolo, ref sPorcentajeImpuesto1);
            DelfinDLL1.EvalModificarSimbolo(ref sImp2Simbolo, ref sPorcentajeImpuesto2);
            DelfinDLL1.EvalModificarSimbolo(ref sMargenUtilidad1, ref sMargenUtilidad);
            DelfinDLL1.EvalModificarSimbolo(ref sMoneda, ref sCodigoMoneda);
            DelfinDLL1.EvalModificarSimbolo(ref sPrecioArticuloEvaluador, ref sPrecioArticulo);
            DelfinDLL1.EvalModificarSimbolo(ref sPrecioConImpuestoEvaluador, ref sPrecioConImpuesto);
            DelfinDLL1.EvalModificarSimbolo(ref sCostoPromedio, ref sCostoPromedioEvaluador);
            DelfinDLL1.EvalModificarSimbolo(ref sCostoRepo, ref sCostoReposicionEvaluador);
            DelfinDLL1.EvalModificarSimbolo(ref sCostoUContCompra, ref sCostoUltCompraEvaluador);
            sFechaUltComprEvaluador = Convert.ToString(dFechaDeUltimaCompra.ToOADate());
            DelfinDLL1.EvalModificarSimbolo(ref sFechUltCompra, ref sFechaUltComprEvaluador);
            sFechaUltCamPreEvaluador = Convert.ToString(dFechaDeCambioDePrecio.ToOADate());
            DelfinDLL1.EvalModificarSimbolo(ref sFechUltCamPrecio, ref sFechaUltCamPreEvaluador);
            sFechaAltaEvaluador = Convert.ToString(dFechaDeAlta.ToOADate());
            DelfinDLL1.EvalModificarSimbolo(ref sFechAlta, ref sFechaAltaEvaluador);
            
			// convertir las fechas de la fórmula a un numero para que sean evaluadas correctamente
			string sFormulaDelSistema = ConvFecha(sClaveEncontrada, DelfinDLL1);
				
            // Success means an empty error code and a product type other than C_NULO. On failure
            // the shared prices are not updated, and the value returned below is whatever the
            // field held before.
            sRespuestaEvaluador = DelfinDLL1.EvalEvaluar(ref sFormulaDelSistema, ref iPosError, ref iProducto, ref sCodigoDeError);
            
            if ((sCodigoDeError == "") && (iProducto != DelfinDLL1.C_NULO))
            {
                // The result is read as the tax-inclusive price when there is a per-amount tax,
                // and as the pre-tax price otherwise.
                if (Convert.ToDecimal(sRespuestaEvaluador) != 0)
                {
                    decimal cPrecioOferta = Convert.ToDecimal(sRespuestaEvaluador);
                    cPrecioOferta = Math.Round(cPrecioOferta, 4);
                    cPrecioSinImpuesto = cPrecioOferta;
                    cPrecioSinImpuesto = cPrecioSinImpuesto - cImpuestoPorImporte;
                    // For example, a result of 121 with a per-amount tax of 5 and 16% tax 1 gives
                    // 121 - 5 = 116, then 116 / 1.16 = 100, plus 5 = 105 as the pre-tax price. The
                    // variable then holds the tax amount, 121 - 105 = 16.
                    if (cImpuestoPorImporte > 0)
                    {
                        cPrecioConImpuesto = cPrecioOferta;
                        if ((cPorcImpuesto1 + cPorcImpuesto2) > 0)
                        {
                            if (bImpuestoGravable == false || cPorcImpuesto2 == 0)
                            {
                                cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + cPorcImpuesto1 + cPorcImpuesto2);
                            }
                            else
                            {
                                cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + cPorcImpuesto2);
                                cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + cPorcImpuesto1);
                            }
                        }
                        cPrecioSinImpuesto = cPrecioSinImpuesto + cImpuestoPorImporte;
                        cPrecioConImpuesto = cPrecioConImpuesto - cPrecioSinImpuesto;
                    }
                    else
                    {
                        // Here cPrecioConImpuesto holds only the tax amount. For example, 100 at
                        // 16% gives 16, and the shared full price below becomes 100 + 16 = 116.
                        if (bImpuestoGravable == false || cPorcImpuesto2 == 0)
                        {
                            cPrecioConImpuesto = cPrecioSinImpuesto * (cPorcImpuesto1 + cPorcImpuesto2);
                        }
                        else
                        {
                            cPrecioConImpuesto = cPrecioSinImpuesto * cPorcImpuesto1;
                            cPrecioConImpuesto = cPrecioConImpuesto + ((cPrecioSinImpuesto + cPrecioConImpuesto) * cPorcImpuesto2);
                        }
                        cPrecioSinImpuesto = cPrecioSinImpuesto + cImpuestoPorImporte;
                    }
                }
                else
                {
                    // A result of zero clears both prices, so the method returns zero.
                    cPrecioConImpuesto = 0;
                    cPrecioSinImpuesto = 0;
                }			
                // The full price is the pre-tax price plus the tax amount held in
                // cPrecioConImpuesto.
                DevuelvePrecios.cPrecioSinImpuesto = cPrecioSinImpuesto;
                DevuelvePrecios.cPrecioConImpuesto = cPrecioSinImpuesto + cPrecioConImpuesto;
            }
           

            // The boolean from PoliticasPrecios is not read, and the value returned is the price
            // computed here.
            PoliticasPrecios clsPolPreciosImpuestos = new PoliticasPrecios();
            clsPolPreciosImpuestos.RecalcularPrecioPorParametros(CadenaDeConexion, CodigoDeArticulo,
                DevuelvePrecios.cPrecioSinImpuesto, DevuelvePrecios.cPrecioConImpuesto, cImpuestoPorImporte);            
            cRegresaResultado = DevuelvePrecios.cPrecioConImpuesto;
            return cRegresaResultado;

        }


        #region "Rutinas privadas para devolución de precios"
        /// <summary>
        /// Applies the customer's POR_DES percentage to both prices and returns the customer's
        /// balance and dates as evaluator text. It reads the per-amount tax, tax percentages and
        /// taxable flag from the shared fields, so DevuelvePrecio loads the article first. Its
        /// discount parameter hides the static field of the same name, so writes go to the caller's
        /// variable.
        /// </summary>
        private static void CalculaPrecioDelCliente(string conexionDB, string sCodigoDelCliente, ref decimal cPrecioSinImpuesto, 
            ref decimal cPrecioConImpuesto, ref decimal cDescuentoDelCliente, ref string sSaldoClienteParaEvaluador, 
            ref string sFechaAltaParaEvaluador, ref string sFechaUltCompraParaEvaluador, ref string sFechaUltPagoEvaluador)
        {
            // Blank or "PUBLIC" customers return before any reference argument is written, so
            // prices, discount and evaluator text stay as the caller passed them.
            if ((sCodigoDelCliente.Trim().Length == 0) || (sCodigoDelCliente == "PUBLIC"))
                return;
            decimal dPrecioOriginalSinImpuesto;
            dPrecioOriginalSinImpuesto = 0;
            decimal dPrecioOriginalConImpuesto;
            dPrecioOriginalConImpuesto = 0;
            double cFechaDeCliente = 0;

            dPrecioOriginalSinImpuesto = cPrecioSinImpuesto;
            dPrecioOriginalConImpuesto = cPrecioConImpuesto;
            // These defaults hold even when the customer is not found: discount 0 and balance "0".
            cDescuentoDelCliente = 0;
            sSaldoClienteParaEvaluador = "0";
            DataTable tblDatosCliente = Conexiones.DevuelveDataTable(conexionDB, 
                "SELECT POR_DES,SAL_CLI,FEC_ING,FEC_UVEN,FEC_UPAG FROM tblCatClientes WHERE COD_CLI=@cliente;",
                new Dictionary<string, object> { { "@cliente", sCodigoDelCliente } });

             if (tblDatosCliente.Rows.Count != 0)
             {
                 // cálculo del descuento del cliente
                 if ((tblDatosCliente.Rows[0]["POR_DES"] != null) && (tblDatosCliente.Rows[0]["POR_DES"].ToString() != ""))
                 {
                     cDescuentoDelCliente = Convert.ToDecimal(tblDatosCliente.Rows[0]["POR_DES"].ToString());
                     if (cDescuentoDelCliente > 0)
                     {
                         // With a per-amount tax the discount is taken off the tax-inclusive price
                         // and the base is derived from it. For example, 121 at 10% gives 108.9.
                         // Removing the per-amount tax of 5 gives 103.9, dividing by 1.16 gives
                         // about 89.57, and adding 5 back gives about 94.57.
                         if (cImpuestoPorImporte > 0)
                         {
                             cPrecioConImpuesto = dPrecioOriginalConImpuesto - (dPrecioOriginalConImpuesto * (cDescuentoDelCliente / 100));
                             cPrecioSinImpuesto = cPrecioConImpuesto - cImpuestoPorImporte;
                             // eliminando impuestos para mandar Precio SIN IMPUESTO
                             if ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) > 0)
                             {
                                 if (bImpuestoGravable == false || cPorcentajeImpuesto2 == 0)
                                 {
                                     cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) / 100));
                                 }
                                 else
                                 {
                                     cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + (cPorcentajeImpuesto1 / 100));
                                     cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + (cPorcentajeImpuesto2 / 100));
                                 }
                             }
                             cPrecioSinImpuesto = cPrecioSinImpuesto + cImpuestoPorImporte;
                         }
                         else
                         {
                             // Without a per-amount tax the discount is taken off the base and
                             // taxes are rebuilt: 100 at 10% gives 90, and 90 * 1.16 = 104.4 with
                             // 16% tax 1.
                             cPrecioSinImpuesto = dPrecioOriginalSinImpuesto - (dPrecioOriginalSinImpuesto * (cDescuentoDelCliente / 100));
                             // PRECIO CON IMPUESTO
                             if (bImpuestoGravable == false || cPorcentajeImpuesto2 == 0)
                             {
                                 cPrecioConImpuesto = cPrecioSinImpuesto * (1 + ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) / 100));
                             }
                             else
                             {
                                 cPrecioConImpuesto = cPrecioSinImpuesto * (1 + (cPorcentajeImpuesto1 / 100));
                                 cPrecioConImpuesto = cPrecioConImpuesto * (1 + (cPorcentajeImpuesto2 / 100));
                             }
                         }
                     }
                 }
                 // saldo del cliente
                 if ((tblDatosCliente.Rows[0]["SAL_CLI"] != null) && (tblDatosCliente.Rows[0]["SAL_CLI"].ToString() != ""))
                 {
                     // The balance is passed as stored text; an empty value keeps the "0" set
                     // above.
                     sSaldoClienteParaEvaluador = tblDatosCliente.Rows[0]["SAL_CLI"].ToString();
                 }

                 // Each date becomes an OLE Automation day number, with "0" when the field is
                 // empty, matching how the article dates are bound.
                 cFechaDeCliente = 0;
                 if ((tblDatosCliente.Rows[0]["FEC_ING"] != null) && (tblDatosCliente.Rows[0]["FEC_ING"].ToString() != ""))
                 {
                     cFechaDeCliente = Convert.ToDateTime(tblDatosCliente.Rows[0]["FEC_ING"]).ToOADate();
                 }
                 sFechaAltaParaEvaluador = cFechaDeCliente.ToString();

                 cFechaDeCliente = 0;
                 if ((tblDatosCliente.Rows[0]["FEC_UVEN"] != null) && (tblDatosCliente.Rows[0]["FEC_UVEN"].ToString() != ""))
                 {
                     cFechaDeCliente = Convert.ToDateTime(tblDatosCliente.Rows[0]["FEC_UVEN"]).ToOADate();
                 }
                 sFechaUltCompraParaEvaluador = cFechaDeCliente.ToString();

                 cFechaDeCliente = 0;
                 if ((tblDatosCliente.Rows[0]["FEC_UPAG"] != null) && (tblDatosCliente.Rows[0]["FEC_UPAG"].ToString() != ""))
                 {
                     cFechaDeCliente = Convert.ToDateTime(tblDatosCliente.Rows[0]["FEC_UPAG"]).ToOADate();
                 }
                 sFechaUltPagoEvaluador = cFechaDeCliente.ToString();

             }

            tblDatosCliente.Dispose();
            return;
        }

        /// <summary>
        /// Looks up the list's price for the article and unit and converts it with the exchange
        /// rate. For lists 0 and 1 it only lowers the price: a base of 100 with a list price of 90
        /// gives 90, but a list price of 110 keeps 100. For higher lists a list price of 110
        /// replaces 100.
        /// </summary>
        private static void DevuelvePrecioDeLista(string conexionDB, string sCodigoArticuloLista, string sUnidadLista, 
            int iCodigoListaPrecios, ref decimal cPrecioListaSinImpuesto, ref decimal cPrecioListaConImpuesto, decimal cTipoDeCambio)
        {
            DataTable tblLista = Conexiones.DevuelveDataTable(conexionDB, "SELECT PRE_ART,PRE_IVA FROM tblPrecios WHERE COD1_ART=@articulo AND COD_UND=@unidad AND COD_LISTA=" + iCodigoListaPrecios + ";",
				new Dictionary<string, object> { { "@articulo", sCodigoArticuloLista }, { "@unidad", sUnidadLista } });
			if(tblLista.Rows.Count!=0)
            {
				// A list price equal to the current price is also taken, which replaces the
				// tax-inclusive price with the list's PRE_IVA.
				if(cPrecioListaSinImpuesto >=  Convert.ToDecimal(tblLista.Rows[0]["PRE_ART"].ToString()) * cTipoDeCambio)
				{
					cPrecioListaSinImpuesto = Convert.ToDecimal(tblLista.Rows[0]["PRE_ART"].ToString()) * cTipoDeCambio ;
					cPrecioListaConImpuesto = Convert.ToDecimal(tblLista.Rows[0]["PRE_IVA"].ToString()) * cTipoDeCambio ;
				}
				else if (iCodigoListaPrecios > 1)
				{
					cPrecioListaSinImpuesto = Convert.ToDecimal(tblLista.Rows[0]["PRE_ART"].ToString()) * cTipoDeCambio ;
					cPrecioListaConImpuesto = Convert.ToDecimal(tblLista.Rows[0]["PRE_IVA"].ToString()) * cTipoDeCambio;
				}
			}

			tblLista.Dispose();
			return;
        }

        private static bool CalcularPrecioDeOferta(string conexionDB, byte ManejadorBD, PacificSoftDLL.PacificSoft DelfinDll,
            string sCodigoDelCliente, string sCodigoDeArticulo, decimal cCantidadDelArticulo, string sUnidadDelArticulo, string sEquivalenciaDeUnidad,
            decimal cCantidadTotalOferta, ref decimal cPrecioSinImpuestoOferta, ref decimal cPrecioConImpuestoOferta)
        {
            // An empty offer code searches every active offer linked to the article.
            return CalcularPrecioDeOferta(conexionDB, ManejadorBD, DelfinDll, sCodigoDelCliente, sCodigoDeArticulo, cCantidadDelArticulo,
                sUnidadDelArticulo, sEquivalenciaDeUnidad, cCantidadTotalOferta, ref cPrecioSinImpuestoOferta, ref cPrecioConImpuestoOferta, "");
        }

        /// <summary>
        /// Método para calcular el precio de oferta
        /// </summary>
        /// <param name="conexionDB">Cadena de conexión</param>
        /// <param name="ManejadorBD">Manejador de la base de datos</param>
        /// <param name="DelfinDll">Delfin DLL</param>
        /// <param name="sCodigoDelCliente">Código del Cliente</param>
        /// <param name="sCodigoDeArticulo">Código del Artículo</param>
        /// <param name="cCantidadDelArticulo">Cantidad del Artículo</param>
        /// <param name="sUnidadDelArticulo">Unidad del Artículo</param>
        /// <param name="sEquivalenciaDeUnidad">Equivalencia de unidad</param>
        /// <param name="cCantidadTotalOferta">Cantidad total de las ofertas en artículos ya revisados</param>
        /// <param name="cPrecioSinImpuestoOferta">Precio de Oferta sin impuesto</param>
        /// <param name="cPrecioConImpuestoOferta">Precio de Oferta con impuesto</param>
        /// <param name="sCodigoDeOferta">Código de Oferta específico a evaluar</param>
        /// <returns>Verdadero si regresó correctamente, falso de fue error</returns>
        private static bool CalcularPrecioDeOferta(string conexionDB, byte ManejadorBD, PacificSoftDLL.PacificSoft DelfinDll,
            string sCodigoDelCliente, string sCodigoDeArticulo, decimal cCantidadDelArticulo, string sUnidadDelArticulo, string sEquivalenciaDeUnidad,
            decimal cCantidadTotalOferta, ref decimal cPrecioSinImpuestoOferta, ref decimal cPrecioConImpuestoOferta,
            string sCodigoDeOferta)
		{
            // Searches the offers linked to the article that are active now, keeps those allowed
            // for the customer and within unit limits, and evaluates each formula with the
            // caller's evaluator. The lowest pre-tax result wins. The winner is written to the
            // reference prices, sCodigoOferta and bArticuloEstaOfertado. The return value reports
            // only whether every formula evaluated without an error code.
            bool bRegresaResultado = false;
			bool bPrimerPrecioDeOferta = true;
			bool bValidacionDelCliente = false;

            decimal cPrecioSinImpuestoOfertado;
            decimal cPrecioConImpuestoOfertado;
            decimal cNuevaCantidadDeArticulo;            
                     
			short iPosError = 0;
			short iProducto = 0;

			string sCodigoDeErrorOferta = "";
			string sFormulaPrecioOferta = "";
            string sRespuestaEvaluador = "";
            string sCriteriosDeFechayHora ="";
            string sFechaParaEvaluador ="";
            string sHoraParaEvaluador ="";
            string sCadenaFechaYHora = "";
            string sCadenaOfertaAEvaluar = "";
            
			DataTable tblFormulaOferta = new DataTable();
            DataTable tblOferta = new DataTable();

            // Both outputs start at zero, so callers see zero whenever no offer evaluates.
            cPrecioSinImpuestoOferta = 0;
            cPrecioConImpuestoOferta = 0;
            cPrecioSinImpuestoOfertado = 0;
            cPrecioConImpuestoOfertado = 0;
            sCodigoOferta = "";
            // Today's date without the time drives the day-of-week and date-range checks; the
            // current clock time drives the hour window.
            System.DateTime dNow = DateTime.Now.Date;            

            if (sCodigoDelCliente.Length == 0)
                sCodigoDelCliente = "PUBLIC";

            bValidacionDelCliente = true;
            // The dictionary is built before sCodigoDeOferta is reused below, so @oferta carries
            // the offer code while the variable becomes an SQL condition.
            Dictionary<string, object> parametrosOferta = new Dictionary<string, object> { { "@articulo", sCodigoDeArticulo }, { "@oferta", sCodigoDeOferta } };
            
            if (sCodigoDeOferta.Length > 0)
            {
                // The condition is appended inside the JOIN clause, so it narrows the join to that
                // single offer.
                sCodigoDeOferta = " AND (tblOfertas.CVE_OFR=@oferta)";
            }
                
            else
            {
                sCodigoDeOferta = "";
            }

            sFechaParaEvaluador = PS_Formatos.Formatos.GenerarFecha(dNow, ManejadorBD);
            sHoraParaEvaluador = PS_Formatos.Formatos.GenerarHora(DateTime.Now, ManejadorBD);
            // Drops the last character of the date text and the first character of the hour text,
            // joining them with a single space into one date-and-hour value for the window
            // comparisons.
            sCadenaFechaYHora = sFechaParaEvaluador.Substring(0, sFechaParaEvaluador.Length - 1) + " " + sHoraParaEvaluador.Substring(1); 
            // DISTINCT removes duplicate offers when an article is listed more than once. Offers
            // must be active and have PROM_CANT1 and PROM_CANT2 equal to zero.
            sCriteriosDeFechayHora = "SELECT DISTINCT tblOfertas.CVE_OFR,ACT_DOM,ACT_LUN,ACT_MAR,ACT_MIE,ACT_JUE,ACT_VIE,ACT_SAB,FOR_OFR,FEC_INI,FEC_FIN,HORA_INI,HORA_FIN,ART_INI,ART_FIN  FROM tblListaDeOfertas INNER JOIN tblOfertas ON tblListaDeOfertas.COD1_ART=@articulo" +
                " AND tblListaDeOfertas.CVE_OFR=tblOfertas.CVE_OFR AND tblOfertas.OFR_ACT<>0 AND (tblOfertas.PROM_CANT1=0 AND tblOfertas.PROM_CANT2=0)" +
                sCodigoDeOferta;
            // Handler 4 gets a query using DAYOFWEEK, CONCAT and DATE_ADD; any other handler gets
            // DATEPART, CONVERT and DATEADD. Both test the same rules.
            if (ManejadorBD == 4)
            {
                // Day-of-week values 1 to 7 are tied to ACT_DOM through ACT_SAB, and today must
                // fall between FEC_INI and FEC_FIN. When HORA_FIN is after HORA_INI the window
                // lies within today. Otherwise it crosses midnight: a 22:00 to 02:00 offer at
                // 23:00 runs from today 22:00 to tomorrow 02:00, and at 01:00 from yesterday 22:00
                // to today 02:00.
                sCriteriosDeFechayHora = sCriteriosDeFechayHora +
                    " WHERE ((DAYOFWEEK(" + sFechaParaEvaluador + ") = 1 AND ACT_DOM <> 0) OR (DAYOFWEEK(" + sFechaParaEvaluador + ") = 2 AND ACT_LUN <> 0) OR (DAYOFWEEK(" +
                    sFechaParaEvaluador + ") = 3 AND ACT_MAR <> 0) OR (DAYOFWEEK(" + sFechaParaEvaluador + ") = 4 AND ACT_MIE <> 0) OR (DAYOFWEEK(" + sFechaParaEvaluador +
                    ") = 5 AND ACT_JUE <> 0) OR (DAYOFWEEK(" + sFechaParaEvaluador + ") = 6 AND ACT_VIE <> 0) OR (DAYOFWEEK(" + sFechaParaEvaluador +
                    ") = 7 AND ACT_SAB <> 0)) AND (" + sFechaParaEvaluador + " BETWEEN FEC_INI AND FEC_FIN) " +
                    " AND ((HORA_FIN > HORA_INI AND (" + sCadenaFechaYHora + " BETWEEN CONCAT(" + sFechaParaEvaluador + ",' ', HORA_INI) AND CONCAT(" +
                    sFechaParaEvaluador + ",' ',HORA_FIN) ) ) OR (HORA_FIN <= HORA_INI AND ((" + sHoraParaEvaluador + " >= HORA_INI AND (" + sCadenaFechaYHora + " BETWEEN CONCAT(" +
                    sFechaParaEvaluador + ", ' ', HORA_INI) AND CONCAT( DATE_ADD(" + sFechaParaEvaluador + ", INTERVAL 1 DAY),' ', HORA_FIN ))) OR (" + sHoraParaEvaluador + " < HORA_FIN AND (" +
                    sCadenaFechaYHora + " BETWEEN CONCAT(DATE_ADD(" + sFechaParaEvaluador + ", INTERVAL -1 DAY),' ', HORA_INI) AND CONCAT(" + sFechaParaEvaluador + ",' ', HORA_FIN ))))))";
            }
            else
            {
                sCriteriosDeFechayHora = sCriteriosDeFechayHora +
                    " WHERE ((DATEPART(dw," + sFechaParaEvaluador + ") = 1 AND ACT_DOM <> 0) OR (DATEPART(dw," + sFechaParaEvaluador + ") = 2 AND ACT_LUN <> 0) OR (DATEPART(dw," +
                    sFechaParaEvaluador + ") = 3 AND ACT_MAR <> 0) OR (DATEPART(dw," + sFechaParaEvaluador + ") = 4 AND ACT_MIE <> 0) OR (DATEPART(dw," + sFechaParaEvaluador +
                    ") = 5 AND ACT_JUE <> 0) OR (DATEPART(dw," + sFechaParaEvaluador + ") = 6 AND ACT_VIE <> 0) OR (DATEPART(dw," + sFechaParaEvaluador +
                    ") = 7 AND ACT_SAB <> 0)) AND (" + sFechaParaEvaluador + " BETWEEN FEC_INI AND FEC_FIN) " +
                    " AND ((HORA_FIN > HORA_INI AND (" + sCadenaFechaYHora + " BETWEEN ( CAST(" + sFechaParaEvaluador + " AS VARCHAR) + CAST(' ' AS VARCHAR) + CONVERT(VARCHAR,HORA_INI,108) ) AND ( CAST(" +
                    sFechaParaEvaluador + " AS VARCHAR) +  CAST(' ' AS VARCHAR) + CONVERT(VARCHAR,HORA_FIN,108) ))) OR (HORA_FIN <= HORA_INI AND ((" + sHoraParaEvaluador +
                    " >= HORA_INI AND (" + sCadenaFechaYHora + " BETWEEN ( CAST(" + sFechaParaEvaluador + " AS VARCHAR) + CAST(' ' AS VARCHAR) + CONVERT(VARCHAR,HORA_INI,108) ) AND ( CAST( CONVERT(DATE, DATEADD(d,1," +
                    sFechaParaEvaluador + ")) AS VARCHAR) + CAST(' ' AS VARCHAR) + CONVERT(VARCHAR,HORA_FIN,108) ))) OR (" + sHoraParaEvaluador + " < HORA_FIN AND (" + sCadenaFechaYHora +
                    " BETWEEN ( CAST( CONVERT(DATE, DATEADD(d,-1," + sFechaParaEvaluador + ")) AS VARCHAR) +  CAST(' ' AS VARCHAR) + CONVERT(VARCHAR,HORA_INI,108) ) AND ( CAST(" +
                    sFechaParaEvaluador + " AS VARCHAR) + CAST(' ' AS VARCHAR) + CONVERT(VARCHAR,HORA_FIN,108) ))))))";
            }

            tblOferta = Conexiones.DevuelveDataTable(conexionDB, sCriteriosDeFechayHora, parametrosOferta);
            if(tblOferta.Rows.Count!=0)
            {
				for(int i=0;i<tblOferta.Rows.Count;i++)
				{
					// la consulta ya filtra las ofertas válidas para los días y horas en los que están disponibles
					sFormulaPrecioOferta = tblOferta.Rows[i]["FOR_OFR"].ToString();
                    // Offer codes are kept in this variable after the loop, so the last code read
                    // is still available at the end.
                    sCadenaOfertaAEvaluar = tblOferta.Rows[i]["CVE_OFR"].ToString();
            	
					if(sCodigoDelCliente != "PUBLIC")
					{
                        // Offers that fail the customer check are skipped without evaluation and
                        // do not affect the return value.
                        if (!VerificarOfertaParaCliente(conexionDB, sCadenaOfertaAEvaluar, sCodigoDelCliente))
						{
                            continue;
						}
					}

					// si el límite de separaduras es mayor a cero y agrega más cantidad de productos que no pueden ofertarse
					// entonces se invalida la oferta y  se aplica el precio normal
					int iEquivalenciaClave;
					// Prefixing "0" turns an empty equivalence into 0 and, for example, "12.5"
					// into 12.
					iEquivalenciaClave = Convert.ToInt32(Math.Truncate(Convert.ToDecimal("0" + sEquivalenciaDeUnidad)));
                    // Offer units can match either the truncated equivalence number or the unit
                    // code. Only the first matching row's CANT_LIM is used.
                    tblFormulaOferta = Conexiones.DevuelveDataTable(conexionDB, "SELECT CANT_LIM FROM tblOfertasUni WHERE (CVE_OFR=@oferta) AND (COD_UND=@equivalencia OR COD_UND=@unidad);",
                        new Dictionary<string, object> { { "@oferta", sCadenaOfertaAEvaluar }, { "@equivalencia", iEquivalenciaClave.ToString() }, { "@unidad", sUnidadDelArticulo } });
					// Offers with no matching unit row are skipped entirely; their formula is
					// never evaluated.
					if(tblFormulaOferta.Rows.Count!=0)
					{
						int iCantidadDeArticulosEnOferta;
						iCantidadDeArticulosEnOferta = Convert.ToInt32(tblFormulaOferta.Rows[0]["CANT_LIM"].ToString());
                        if (iCantidadDeArticulosEnOferta > 0)
                        {
                            // For example, with CANT_LIM 10, a prior total of 8 and quantity 3,
                            // the new total of 11 exceeds 10, so the offer is skipped. Because the
                            // quantity is above 1, a message is also left. A prior total of 10 or
                            // more skips the offer at once, and a limit of 0 means no limit.
                            cNuevaCantidadDeArticulo = cCantidadTotalOferta + cCantidadDelArticulo;
                            // Si la cantidad total de la oferta alcanza el límite no se puede aplicar la oferta
                            if (cCantidadTotalOferta >= iCantidadDeArticulosEnOferta)
                            {
                                continue;
                            }
                            // si la cantidad de artículos capturados más la cantidad total de ofertas es mayor al límite
                            // no se puede aplicar la oferta
                            if (cNuevaCantidadDeArticulo > iCantidadDeArticulosEnOferta)
                            {
                                if (cCantidadDelArticulo > 1)
                                {
                                    sMensajeDevuelto = "Se ha excedido el número de artículos permitidos para la oferta " + sCadenaOfertaAEvaluar;
                                }
                                continue;
                            }
                        }						
				
				        // realizar el cálculo de la oferta
					    iPosError = 0;
                     
                        // Dates written as strings in the formula become day numbers. If any
                        // string fails to parse, ConvFecha returns empty text, which is then
                        // evaluated.
                        sFormulaPrecioOferta = ConvFecha(sFormulaPrecioOferta, DelfinDll);

                        // The formula is evaluated with whatever symbols the caller bound on this
                        // evaluator. An error code sets the return value to false but the loop
                        // continues. A C_NULO product with no error code skips the offer silently.
                        sRespuestaEvaluador = DelfinDll.EvalEvaluar(ref sFormulaPrecioOferta, ref iPosError, ref iProducto,
                            ref sCodigoDeErrorOferta);
                        if ((sCodigoDeErrorOferta == "") && (iProducto != DelfinDll.C_NULO))
					    {
						    // aplicar la oferta
                            cPrecioSinImpuestoOfertado = Convert.ToDecimal(string.Format("{0:##0.0000}", sRespuestaEvaluador));

                            // Taxes are rebuilt on the pre-tax result without the per-amount tax,
                            // which is then added back. For example, 105 with a per-amount tax of
                            // 5 and 16% gives 100 * 1.16 + 5 = 121.
                            if (bImpuestoGravable == false || cPorcentajeImpuesto2 == 0)
                            {
                                cPrecioConImpuestoOfertado = (cPrecioSinImpuestoOfertado - cImpuestoPorImporte) * (1 + ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) / 100));
                            }
                            else
                            {
                                cPrecioConImpuestoOfertado = (cPrecioSinImpuestoOfertado - cImpuestoPorImporte) * (1 + (cPorcentajeImpuesto1 / 100));
                                cPrecioConImpuestoOfertado = cPrecioConImpuestoOfertado * (1 + (cPorcentajeImpuesto2 / 100));
                            }
                            cPrecioConImpuestoOfertado = cPrecioConImpuestoOfertado + cImpuestoPorImporte;

                            bRegresaResultado = true;


                            // The first evaluated offer sets the price and later ones replace it
                            // only when strictly cheaper before tax, so ties keep the earlier
                            // offer.
                            if (bPrimerPrecioDeOferta == true)
                            {
                                cPrecioSinImpuestoOferta = cPrecioSinImpuestoOfertado;
                                cPrecioConImpuestoOferta = cPrecioConImpuestoOfertado;
                                bPrimerPrecioDeOferta = false;
                                sCodigoOferta = sCadenaOfertaAEvaluar;
                            }
                            else if (cPrecioSinImpuestoOfertado < cPrecioSinImpuestoOferta)
						    {
							    // si la oferta es más pequeña a la aplicada entonces seleccionarla
                                cPrecioSinImpuestoOferta = cPrecioSinImpuestoOfertado;
                                cPrecioConImpuestoOferta = cPrecioConImpuestoOfertado;
                            
							    // y almacenar el ID de la oferta
							    sCodigoOferta = sCadenaOfertaAEvaluar;
						    }
					    }
					    else if (sCodigoDeErrorOferta != "")
					    {
						    // la fórmula de la oferta no se pudo evaluar
						    bValidacionDelCliente = false;
					    }
					}
				}
			}
            tblOferta.Dispose();
			// regresar valores al procedimiento recibido anterior
            if (bRegresaResultado)
            {
                // When an offer won, the shared offer code is already set by the loop. When none
                // evaluated, both prices and the code are cleared.
                if (sCodigoOferta.Length == 0)
                    sCodigoOferta = sCadenaOfertaAEvaluar;
            }
			else
			{
				cPrecioSinImpuestoOferta = 0;
                cPrecioConImpuestoOferta = 0;
                sCodigoOferta = "";
			}
            // The offered flag records whether any formula produced a price, which can be true
            // even when the return value is false because another offer's formula failed.
            bArticuloEstaOfertado = bRegresaResultado;
            return bValidacionDelCliente;
		}

        /// <summary>
        /// Método para verificar las ofertas recibidas para un cliente
        /// </summary>
        /// <param name="conexionDB">Cadena de conexión</param>
        /// <param name="sOferta">Código de Oferta</param>
        /// <param name="sCliente">Código de Cliente</param>
        /// <returns>Verdadero si regresó correctamente, falso de fue error</returns>
        private static bool VerificarOfertaParaCliente(string conexionDB, string sOferta, string sCliente)
        {
            // Returns true unless the offer has customer groups of category 1 and a count over
            // them finds the customer in none. A null, empty or "0" group count means the offer is
            // open to everyone. A null customer count also returns true.
            bool bRegresaResultado = false;
            string sEncontradoClienteParaOferta;
            string sTotalAgruposEnOferta = Conexiones.DevuelveValorConSentencia(
                conexionDB, "SELECT COUNT(COD_AGR) AS TOTAGR FROM tblOfertasAgr WHERE CVE_OFR=@oferta AND CAT_AGR=1;",
                new Dictionary<string, object> { { "@oferta", sOferta } });
            if (sTotalAgruposEnOferta != null)
            {
                if (sTotalAgruposEnOferta != "0" && sTotalAgruposEnOferta != "")
                {
                    // existe información dentro de la tabla tblOfertasAgr?
                    // ingresa los grupos de clientes
                    sEncontradoClienteParaOferta = Conexiones.DevuelveValorConSentencia(conexionDB, "SELECT COUNT(COD_CLI) AS TOTCLI FROM tblOfertasAgr INNER JOIN tblGpoClientes ON tblOfertasAgr.COD_AGR=tblGpoClientes.COD_AGR AND CVE_OFR=@oferta" +
                        " AND tblOfertasAgr.CAT_AGR=1 AND tblGpoClientes.COD_CLI=@cliente;", new Dictionary<string, object> { { "@oferta", sOferta }, { "@cliente", sCliente } });
                    if (sEncontradoClienteParaOferta != null)
                    {
                        // A count of "0" or empty means the customer is outside every group of the
                        // offer, so the result stays false.
                        if (sEncontradoClienteParaOferta != "0" && sEncontradoClienteParaOferta != "")//pertenece a la oferta
                        {
                            bRegresaResultado = true;
                        }
                    }
                    else
                    {
                        bRegresaResultado = true;
                    }
                }
                else
                {
                    bRegresaResultado = true;
                }
            }
            else
            {
                bRegresaResultado = true;
            }
            return bRegresaResultado;
        }

        /// <summary>
        /// Rebuilds a formula token by token, replacing every string token with its date as an OLE
        /// Automation day number, so formulas compare dates as plain numbers. Each token is
        /// appended with a leading space. If any string token does not parse as a date, the whole
        /// result is empty text.
        /// </summary>
        private static string ConvFecha(string sFormu, PacificSoftDLL.PacificSoft DelfinDll)
        {
            string sRegresaResultado = "";
            System.DateTime xFecha;
            double nFecha = 0;

			DelfinDll.EvalInitLex(ref sFormu);
			// Carriage return (character 13) is the token the evaluator's lexer returns at the end
			// of the formula, and it ends the loop.
			char iFin = Convert.ToChar(13);
			
			do
			{
				DelfinDll.EvalGetToken();
				if (DelfinDll.EvalToken != iFin)
				{
					if (DelfinDll.EvalToken == DelfinDll.C_STRING)
					{
						try
						{
							xFecha = Convert.ToDateTime(DelfinDll.EvalContenido);
						}
						catch (Exception)
						{
							return "";
						}
						nFecha = xFecha.ToOADate();

						sRegresaResultado = sRegresaResultado + " " + nFecha.ToString();
					}
					else
					{
						// Tokens other than strings are copied as the lexer returns them, so
						// operators, numbers and symbol names stay unchanged.
						sRegresaResultado = sRegresaResultado + " " + DelfinDll.EvalContenido;
					}
				}
			}while(DelfinDll.EvalToken != iFin);

            return sRegresaResultado;
        }

        #endregion
    }
}
