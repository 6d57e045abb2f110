/*
 * Looks up one article by code and holds its catalog data for reading through COM-visible,
 * read-only properties. DefinicionArticulo resets the dates, resolves the main code through
 * ValidacionArticulo and calls Conexiones.Conexion to pick the database backend. It then runs six
 * queries in order: the article row, its base unit, the unit tied to the code as given, the first
 * tax, the second tax and the currency rate. The order matters because the tax and currency
 * lookups use codes read from the article row, and the per-code unit falls back to the base unit.
 * A lookup that finds nothing leaves a default such as zero, "PZA", the base unit or a rate of 1.
 */
using System.Data.Common;
using System;
using System.Data.OleDb;
using System.Data;
using System.Runtime.InteropServices;
using JaldaRex;
using System.Data.SqlClient;

namespace PS_Articulos
{
	/// <summary>
	/// AutoDual exposes a dual interface generated from the public members, so COM callers can bind
	/// to the read-only properties and to DefinicionArticulo.
	/// </summary>
	[ComVisible(true), ClassInterfaceAttribute(ClassInterfaceType.AutoDual)]
	public class Articulo
	{
		/// <summary>
		/// These fields back the properties below. A DefinicionArticulo call that runs to the end
		/// reassigns every one of them, so no value carries over from a previously looked-up
		/// article.
		/// </summary>
		internal bool bEsTiempoAire = false;


		internal bool bImp1Gravable = false;


		internal bool bImp1Integrado = false;


		internal bool bImp2Integrado = false;


		internal bool bGeneraPuntos = false;


		internal bool bArtCaduca = false;


		internal int iCodImpuesto1 = 0;


		internal int iCodImpuesto2 = 0;


		internal int iCodMoneda = 0;


		internal decimal cMargenUtil = 0;


		internal decimal cPorImpuesto1 = 0;


		internal decimal cPorImpuesto2 = 0;


		internal decimal cTipoCambio = 0;


		internal string sCodigoArtic = "";


		internal string sDescripcion1 = "";


		internal string sDescripcion2 = "";


		internal string sUnidadBaseArt = "";


		internal string sUnidadPorCodigo = "";


		internal string sMensajeDevuelto = "";


		/// <summary>
		/// The three dates start as today, and they stay today when the article is missing or its
		/// date column is null.
		/// </summary>
		internal System.DateTime dFechaUltCom = new System.DateTime();


		internal System.DateTime dFechaAlta = new System.DateTime();


		internal System.DateTime dFechaCamPre = new System.DateTime();

		/// <summary>
		/// This is empty after an article is found. Otherwise it holds "Artículo no encontrado: "
		/// followed by the code as the caller passed it, not the resolved main code.
		/// </summary>
		public string MensajeDevuelto
		{
			get
			{
				return sMensajeDevuelto;
			}
		}

		public bool Impuesto1Gravable
		{
			get
			{
				return bImp1Gravable;
			}
		}

		public bool Impuesto1Integrado
		{
			get
			{
				return bImp1Integrado;
			}
		}

		public bool Impuesto2Integrado
		{
			get
			{
				return bImp2Integrado;
			}
		}
		/// <summary>
		/// This is true when REST_PTOS is 0, so the column acts as a restriction flag: any nonzero
		/// value turns point generation off.
		/// </summary>
		public bool ArticuloGeneraPuntos
		{
			get
			{
				return bGeneraPuntos;
			}
		}

		public bool EsRecargaDeTiempoAire
		{
			get
			{
				return bEsTiempoAire;
			}
		}

		public bool ArticuloConCaducidadActiva
		{
			get
			{
				return bArtCaduca;
			}
		}

		public string CodigoPrincipalArticulo
		{
			get
			{
				return sCodigoArtic;
			}
		}

		public string Descripcion1Articulo
		{
			get
			{
				return sDescripcion1;
			}
		}

		public string Descripcion2Articulo
		{
			get
			{
				return sDescripcion2;
			}
		}

		public string UnidadBaseArticulo
		{
			get
			{
				return sUnidadBaseArt;
			}
		}

		public string UnidadCodigoArticulo
		{
			get
			{
				return sUnidadPorCodigo;
			}
		}

		public int CodigoImpuesto1
		{
			get
			{
				return iCodImpuesto1;
			}
		}

		public int CodigoImpuesto2
		{
			get
			{
				return iCodImpuesto2;
			}
		}
		/// <summary>
		/// After DefinicionArticulo runs, a code of 0 reads as 1, including the 0 left when the
		/// article is missing.
		/// </summary>
		public int CodigoDeMoneda
		{
			get
			{
				return iCodMoneda;
			}
		}

		public decimal PorcentajeImpuesto1
		{
			get
			{
				return cPorImpuesto1;
			}
		}

		public decimal PorcentajeImpuesto2
		{
			get
			{
				return cPorImpuesto2;
			}
		}

		/// <summary>
		/// This is 0 before any lookup, and 1 when tblMonedas has no row for the currency code.
		/// </summary>
		public decimal TipoDeCambio
		{
			get
			{
				return cTipoCambio;
			}
		}

		public decimal MargenDeUtilidad
		{
			get
			{
				return cMargenUtil;
			}
		}

		public System.DateTime FechaDeUltimaCompra
		{
			get
			{
				return dFechaUltCom;
			}
		}

		public System.DateTime FechaDeAlta
		{
			get
			{
				return dFechaAlta;
			}
		}
		/// <summary>
		/// Filled from the FEC_UCP column.
		/// </summary>
		public System.DateTime FechaDeCambioDePrecio
		{
			get
			{
				return dFechaCamPre;
			}
		}

		/// <summary>
		/// The dates are set to today here, and again at the start of each lookup.
		/// </summary>
		public Articulo()
		{
			Class_Initialize();
		}

		private void Class_Initialize()
		{
			dFechaUltCom = System.DateTime.Today;
			dFechaAlta = System.DateTime.Today;
			dFechaCamPre = System.DateTime.Today;
		}

		/// <summary>
		/// Doubles each single quote so the text stays inside one SQL string literal; for example,
		/// O'X becomes O''X. A null argument gives an empty string.
		/// </summary>
		private static string EscapaTexto(string sTexto)
		{
			return sTexto == null ? "" : sTexto.Replace("'", "''");
		}

		/// <summary>
		/// Returns true only when tblCatArticulos has a row for the resolved code. The unit, tax
		/// and currency lookups run either way, so a missing article still ends with fallback
		/// units, taxes looked up under code 0 and the rate of currency 1.
		/// </summary>
		public bool DefinicionArticulo(string CadenaDeConexion, ref string CodigoDeArticulo)
		{
			bool bArticuloEncontrado = false;
			Class_Initialize();
			ValidacionArticulo varArtVal = new ValidacionArticulo();
			// The main code and the airtime flag are set before any table is read. Every query
			// below uses sCodigoArtic, except the per-code unit lookup.
			sCodigoArtic = varArtVal.CodigoPrincipalDelArticulo(CadenaDeConexion, CodigoDeArticulo);
			bEsTiempoAire = varArtVal.ValidarArticulo(CadenaDeConexion, CodigoDeArticulo, PS_Articulos.ValidacionArticulo.PSValidacionDeArticulo.EsTiempoAire);
			// This must run before the queries, because Conexiones sends every query through the
			// backend and connection that this call stores in its static fields.
			Conexiones.Conexion(CadenaDeConexion);
			DataTable TABLA = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT COD1_ART,DES1_ART,DES2_ART,COD_IMP,IMP2_ART,COD_MON,FEC_UCO,FEC_UCP,FEC_ING,PTO_MAR,REST_PTOS,ART_CAD FROM tblCatArticulos WHERE COD1_ART='" + EscapaTexto(sCodigoArtic) + "';");
			if (TABLA.Rows.Count != 0) {
				sDescripcion1 = TABLA.Rows[0]["DES1_ART"].ToString();
				sDescripcion2 = TABLA.Rows[0]["DES2_ART"].ToString();
				// The numeric columns are converted through ToString, so each must hold a number.
				// A null becomes an empty string, which Convert rejects with an exception.
				iCodImpuesto1 = System.Convert.ToInt32(TABLA.Rows[0]["COD_IMP"].ToString());
				iCodImpuesto2 = System.Convert.ToInt32(TABLA.Rows[0]["IMP2_ART"].ToString());
				iCodMoneda = System.Convert.ToInt32(TABLA.Rows[0]["COD_MON"].ToString());
				cMargenUtil = System.Convert.ToDecimal(TABLA.Rows[0]["PTO_MAR"].ToString());
				// Null dates are skipped so that the today value set by Class_Initialize remains.
				if (TABLA.Rows[0]["FEC_UCO"] != DBNull.Value)
				{
					dFechaUltCom = System.Convert.ToDateTime(TABLA.Rows[0]["FEC_UCO"]);
				}
				if (TABLA.Rows[0]["FEC_UCP"] != DBNull.Value)
				{
					dFechaCamPre = System.Convert.ToDateTime(TABLA.Rows[0]["FEC_UCP"]);
				}
				if (TABLA.Rows[0]["FEC_ING"] != DBNull.Value)
				{
					dFechaAlta = System.Convert.ToDateTime(TABLA.Rows[0]["FEC_ING"]);
				}
				// Example: REST_PTOS 0 gives bGeneraPuntos true and REST_PTOS 1 gives false.
				// ART_CAD below uses the opposite sense, where nonzero means true.
				if (System.Convert.ToByte(TABLA.Rows[0]["REST_PTOS"].ToString()) == 0)
				{
					bGeneraPuntos = true;
				}
				else
				{
					bGeneraPuntos = false;
				}
				if (System.Convert.ToByte(TABLA.Rows[0]["ART_CAD"].ToString()) != 0)
				{
					bArtCaduca = true;
				}
				else
				{
					bArtCaduca = false;
				}
				bArticuloEncontrado = true;
				sMensajeDevuelto = "";
			}
			else
			{
				sDescripcion1 = "";
				sDescripcion2 = "";
				iCodImpuesto1 = 0;
				iCodImpuesto2 = 0;
				iCodMoneda = 0;
				cMargenUtil = 0;
				bGeneraPuntos = false;
				bArtCaduca = false;
				sMensajeDevuelto = "Artículo no encontrado: " + CodigoDeArticulo;
			}
			TABLA.Clear();
			// The base unit is the one whose equivalence is 1. DevuelveValorConSentencia returns
			// an empty string when no row matches or the query fails, and that falls back to PZA.
			sUnidadBaseArt = Conexiones.DevuelveValorConSentencia(CadenaDeConexion, "SELECT COD_UND FROM tblUndCosPreArt WHERE (COD1_ART='" + EscapaTexto(sCodigoArtic) + "') AND (EQV_UND=1);");
			if (sUnidadBaseArt.Length == 0)
			{
				sUnidadBaseArt = "PZA";
			}
			// This looks up the barcode exactly as the caller passed it, so a barcode registered
			// to another unit returns that unit. A code with no barcode row gets the base unit.
			sUnidadPorCodigo = Conexiones.DevuelveValorConSentencia(CadenaDeConexion, "SELECT COD_UND FROM tblUndCosPreArt WHERE COD_BARRAS='" + EscapaTexto(CodigoDeArticulo) + "';");
			if (sUnidadPorCodigo.Length == 0)
			{
				sUnidadPorCodigo = sUnidadBaseArt;
			}
			// Tax codes are numbers and go into the query unquoted. When the article was not
			// found, iCodImpuesto1 is 0, so this looks up tax code 0.
			TABLA = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT POR_IMP,GRAVA_IMP,INTEGRA_IMP FROM tblImpuestos WHERE COD_IMP=" + iCodImpuesto1.ToString() + ";");
			if (TABLA.Rows.Count != 0)
			{
				cPorImpuesto1 = System.Convert.ToDecimal(TABLA.Rows[0]["POR_IMP"].ToString());
				if (System.Convert.ToByte(TABLA.Rows[0]["GRAVA_IMP"].ToString()) != 0)
				{
					bImp1Gravable = true;
				}
				else
				{
					bImp1Gravable = false;
				}
				if (System.Convert.ToByte(TABLA.Rows[0]["INTEGRA_IMP"].ToString()) != 0)
				{
					bImp1Integrado = true;
				}
				else
				{
					bImp1Integrado = false;
				}
			}
			else
			{
				cPorImpuesto1 = 0;
				bImp1Gravable = false;
				bImp1Integrado = false;
			}
			TABLA.Clear();
			// Only the rate and the integration flag are read for the second tax; no gravable flag
			// is kept for it.
			TABLA = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT POR_IMP,INTEGRA_IMP FROM tblImpuestos WHERE COD_IMP=" + iCodImpuesto2.ToString() + ";");
			if (TABLA.Rows.Count != 0)
			{
				cPorImpuesto2 = System.Convert.ToDecimal(TABLA.Rows[0]["POR_IMP"].ToString());
				if (System.Convert.ToByte(TABLA.Rows[0]["INTEGRA_IMP"].ToString()) != 0)
				{
					bImp2Integrado = true;
				}
				else
				{
					bImp2Integrado = false;
				}
			}
			else
			{
				cPorImpuesto2 = 0;
				bImp2Integrado = false;
			}
			TABLA.Clear();
			// Example: COD_MON 0 or a missing article gives currency 1. If tblMonedas then has no
			// row for that code, the rate is set to 1.
			if (iCodMoneda == 0)
			{
				iCodMoneda = 1;
			}
			TABLA = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT TIP_CAM FROM tblMonedas WHERE COD_MON=" + iCodMoneda.ToString() + ";");
			if (TABLA.Rows.Count != 0)
			{
				cTipoCambio = System.Convert.ToDecimal(TABLA.Rows[0]["TIP_CAM"].ToString());
			}
			else
			{
				cTipoCambio = 1;
			}
			TABLA.Clear();
			TABLA.Dispose();
			return bArticuloEncontrado;
		}
	}

}
