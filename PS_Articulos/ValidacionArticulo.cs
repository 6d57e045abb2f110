/*
 * Validates article codes against a database through the JaldaRex.Conexiones helpers, and the
 * class is exposed to COM clients. Most checks first turn the given code into its principal code
 * with CodigoPrincipalArticulo, which follows tblCodArticuloExtra and then tblCatArticulos. They
 * then build a SQL string whose values pass through EscaparValor. The public methods are thin
 * entry points over two private engines: ValidacionDeArticulo, which runs one COUNT(*) test per
 * option, and ValidacionDeMovimientos, which runs a chain of COUNT(*) tests. Other methods query
 * companies, units, segments and time restrictions directly. Results come back as bool or string,
 * and a readable reason is left in the shared field behind MensajeDevuelto. sCodigoArticulo and
 * sCodigoPpalArticulo are overwritten by nearly every call, so MensajeDevuelto should be read
 * right after the call it explains.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;

namespace PS_Articulos
{
	/// <summary>
	/// AutoDual gives COM clients a class interface with early-bound access to these public
	/// members, including the nested enums' values as parameters.
	/// </summary>
	[ClassInterfaceAttribute(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class ValidacionArticulo
	{
		/// <summary>
		/// Holds the text of the last reason or notice. Only CodigoPrincipalDelArticulo and
		/// ValidarTipoDeCodigo clear it first. The other methods write it only on some outcomes, so
		/// after a call that doesn't touch it, the text from an earlier call is still returned.
		/// </summary>
		public string MensajeDevuelto
		{
			get { return sMensajeDevuelto;} 
		}

		public int CodigoTipoDeArticulo
		{
			get { return iCodigoTipoArticulo;} 
		}
		
		// *****************************************************************************
		// * Inicio de rutinas públicas
		// *****************************************************************************

		public string CodigoPrincipalDelArticulo(string CadenaDeConexion, string CodigoDeArticulo)
		{
			// Cleared first because CodigoPrincipalArticulo never writes a message, so an older
			// message would otherwise remain beside this result.
			sMensajeDevuelto = "";
			// The result is also kept in sCodigoPpalArticulo. An unknown code comes back unchanged
			// rather than empty.
			sCodigoPpalArticulo = CodigoPrincipalArticulo(CadenaDeConexion, CodigoDeArticulo);
			return sCodigoPpalArticulo;
		}

		public PSTipoDeCodigo ValidarTipoDeCodigo(string CadenaDeConexion, string CodigoDeArticulo)
		{
			// Cleared because TipoDeCodigoDelArticulo reports only through its return value, and
			// NoExiste gets no text.
			sMensajeDevuelto = "";
			sCodigoArticulo = CodigoDeArticulo;
			return TipoDeCodigoDelArticulo(CadenaDeConexion, sCodigoArticulo);
		}

		public bool ValidarArticulo(string CadenaDeConexion, string CodigoDeArticulo, 
									PSValidacionDeArticulo OpcionDeValidacion)
		{
			// MensajeDevuelto is not cleared here. The engine writes it only when the check is
			// true, so a false result leaves whatever an earlier call stored.
			sCodigoArticulo = CodigoDeArticulo;
			return ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, OpcionDeValidacion);
		}

		public bool ValidarMovimientos(string CadenaDeConexion, string CodigoDeArticulo, 
										PSValidacionDeMovimientos OpcionDeValidacion)
		{
			// Same pattern as ValidarArticulo: the message is written only when movements are
			// found.
			sCodigoArticulo = CodigoDeArticulo;
			return ValidacionDeMovimientos(CadenaDeConexion, sCodigoArticulo, OpcionDeValidacion);
		}

		public int EmpresaDelArticulo(string CadenaDeConexion, string CodigoDeArticulo)
		{
			// Company 1 is the fallback whenever the query returns an empty string.
			int iCodigoEmpresa = 1;
			
			sCodigoArticulo = CodigoDeArticulo;
			// Alternate codes are mapped to the principal code first, because the query filters
			// tblCatArticulos on COD1_ART.
			sCodigoPpalArticulo = CodigoPrincipalArticulo(CadenaDeConexion, sCodigoArticulo);

			string sCodigo="";
			JaldaRex.Conexiones.Conexion(CadenaDeConexion);
			sCodigo = JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, "SELECT COD_EMPRESA " +
									"FROM tblCatArticulos WHERE COD1_ART='" + EscaparValor(sCodigoPpalArticulo) + "';");
			// A non-empty value goes through Convert.ToInt32, which throws if it is not integer
			// text. For example, "3" gives 3, while "" keeps the default 1.
			if (sCodigo.Length > 0)
				iCodigoEmpresa = Convert.ToInt32(sCodigo);
			else
				iCodigoEmpresa = 1 ;
			return iCodigoEmpresa;
		}

		public string UnidadBaseDelArticuloCapturado(string CadenaDeConexion, string CodigoDeArticulo)
		{
			// Only the shared field is updated here. The raw code, not its principal, is passed
			// on, since UnidadBaseDelArticulo first tries it as a barcode.
			sCodigoArticulo = CodigoDeArticulo;
			return UnidadBaseDelArticulo(CadenaDeConexion, CodigoDeArticulo);
		}

		/// <summary>
		/// Decides whether CodigoNuevo may be added as an extra code of the article
		/// CodigoPrincipal. It is rejected if it equals a catalog COD1_ART, or if another article
		/// already lists it in tblCodArticuloExtra. The second query runs only when the first check
		/// passed.
		/// </summary>
		public bool ValidarCodigoExtraEnBD(string CadenaDeConexion, string CodigoPrincipal, string CodigoNuevo)
		{
			bool bCodigoEsValido = true;
			
			JaldaRex.Conexiones.Conexion(CadenaDeConexion);
			string sCodigoEncontrado = JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, 
								"SELECT COD1_ART FROM tblCatArticulos WHERE COD1_ART='" + EscaparValor(CodigoNuevo) + "';");

			// Exact, case-sensitive comparison with the value returned, so a principal code equal
			// to CodigoNuevo makes it unusable as an extra code.
			if (sCodigoEncontrado==CodigoNuevo)
				bCodigoEsValido = false;

			DataTable dt = new DataTable();
			if (bCodigoEsValido==true)
			{			
				// Rows owned by CodigoPrincipal are excluded, so re-saving an extra code the same
				// article already has stays valid. For example, new "7501" held by "P2" while
				// CodigoPrincipal is "P1" gives false; held only by "P1" it gives true.
				dt = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT CODART_EXTRA FROM tblCodArticuloExtra " +
									   "WHERE (COD_ART<>'" + EscaparValor(CodigoPrincipal) + "') AND (CODART_EXTRA='" + EscaparValor(CodigoNuevo) + "');" );
			
				if (dt.Rows.Count!=0)
					for (int i=0;i<dt.Rows.Count;i++)
						if (dt.Rows[i]["CODART_EXTRA"].ToString()==CodigoNuevo)
						{
							bCodigoEsValido = false;
						}
				dt.Clear();
			}
			// dt is created before the branch so Dispose runs whether or not the second query was
			// made.
			dt.Dispose();

			// Only a failure writes a message; success leaves MensajeDevuelto as it was.
			if (bCodigoEsValido==false)
				sMensajeDevuelto = "El código ya está asignado a un artículo";
			return bCodigoEsValido;
		}

		/// <summary>
		/// Reports whether a row in tblArtRestringe currently blocks sale of the article. A row
		/// blocks when the current time is inside its HORA_INI–HORA_FIN window, the date falls in
		/// its optional FEC_INI–FEC_FIN range, and the weekday flag for the applicable day is set.
		/// </summary>
		public bool ArticuloEstaRestringido(string CadenaDeConexion, string CodigoDeArticulo)
		{
			bool bArticuloEstaRestringido = false;
			JaldaRex.Conexiones.Conexion(CadenaDeConexion);
			
			sCodigoArticulo = CodigoDeArticulo;
			// tblArtRestringe is filtered with the principal code, so an alternate code is mapped
			// first; the parameter itself is reused to hold the result.
			CodigoDeArticulo = CodigoPrincipalArticulo(CadenaDeConexion, CodigoDeArticulo);

			//Validacion los la restricciones segun en Horario de activacion
			DataTable dtRestriccion = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT * FROM tblArtRestringe " +
								"WHERE (COD1_ART='" + EscaparValor(CodigoDeArticulo) + "');" );

			// An empty table skips the loop and the article is reported as not restricted.
			if (dtRestriccion.Rows.Count!=0)
				for (int i=0;i<dtRestriccion.Rows.Count;i++)
				{
					DateTime FechaActual, HoraInicio, HoraFin;
					string strHoraInicio, strHoraFin;

					// Date used for the FEC_INI/FEC_FIN range and the weekday test. It becomes
					// yesterday in the overnight case below.
					FechaActual = DateTime.Today.Date;
					strHoraInicio = dtRestriccion.Rows[i]["HORA_INI"].ToString();
					strHoraFin = dtRestriccion.Rows[i]["HORA_FIN"].ToString();

					// Convert.ToDateTime uses the current culture. A time-only value such as
					// "22:00" parses to that time on today's date, which the comparisons with the
					// current time rely on.
					HoraInicio = Convert.ToDateTime(strHoraInicio);
					HoraFin = Convert.ToDateTime(strHoraFin);
					
					// A start later than the end marks a window that crosses midnight.
					if (HoraInicio > HoraFin)
					{
						// Compares the current time, with seconds dropped through the short time
						// string, on today's date. Example for 22:00–06:00: at 02:00 the window
						// becomes today 00:00–06:00, dated to yesterday, the day it began. At
						// 23:00 the end is moved to 23:59:59, so today 22:00–23:59:59 is checked.
						if (Convert.ToDateTime(DateTime.Now.ToShortTimeString()) < HoraFin)
						{
							FechaActual = DateTime.Today.AddDays(-1);
							HoraInicio = Convert.ToDateTime("00:00:00");
						}
						else
							HoraFin = Convert.ToDateTime("23:59:59");
					}

					// ACT_FEC "0" lets the row apply on any date. Any other value limits it to
					// FEC_INI through FEC_FIN inclusive, compared against FechaActual at midnight.
					if ((dtRestriccion.Rows[i]["ACT_FEC"].ToString()=="0") || 
						((dtRestriccion.Rows[i]["ACT_FEC"].ToString()!="0") && 
						(Convert.ToDateTime(dtRestriccion.Rows[i]["FEC_INI"].ToString()) <= FechaActual) && 
						(Convert.ToDateTime(dtRestriccion.Rows[i]["FEC_FIN"].ToString()) >= FechaActual)))
					{
						// The row restricts only when now lies between HoraInicio and HoraFin and
						// AplicaAlDia accepts FechaActual. Each day flag is parsed with
						// Convert.ToByte, so it must be a number from 0 to 255.
						if (HoraInicio <= DateTime.Now.ToLocalTime())
						{
							if ((HoraFin >= DateTime.Now.ToLocalTime()) &&
								AplicaAlDia( Convert.ToByte(dtRestriccion.Rows[i]["ACT_LUN"].ToString()), 
											 Convert.ToByte(dtRestriccion.Rows[i]["ACT_MAR"].ToString()), 
											 Convert.ToByte(dtRestriccion.Rows[i]["ACT_MIE"].ToString()), 
											 Convert.ToByte(dtRestriccion.Rows[i]["ACT_JUE"].ToString()), 
											 Convert.ToByte(dtRestriccion.Rows[i]["ACT_VIE"].ToString()), 
											 Convert.ToByte(dtRestriccion.Rows[i]["ACT_SAB"].ToString()), 
											 Convert.ToByte(dtRestriccion.Rows[i]["ACT_DOM"].ToString()),
												FechaActual))
							{
								// One matching row is enough, so break skips the remaining rows.
								bArticuloEstaRestringido = true;
								break;
							}
						}
					}
				}
			dtRestriccion.Clear();
			dtRestriccion.Dispose();

			// The message is written only for a restricted article.
			if (bArticuloEstaRestringido==true)
				sMensajeDevuelto = "Restringida la venta del artículo";			
			return bArticuloEstaRestringido;
		}

		/// <summary>
		/// Picks the flag for FechaValidar's weekday and treats any non-zero value as on. For
		/// example, a Wednesday date with DiaMiercoles=1 returns true, and with 0 returns false.
		/// The time of FechaValidar plays no part. The method is public, so COM callers can test a
		/// date against the same seven flags.
		/// </summary>
		public bool AplicaAlDia(byte DiaLunes, byte DiaMartes, byte DiaMiercoles, byte DiaJueves, byte DiaViernes, 
								byte DiaSabado, byte DiaDomingo, DateTime FechaValidar)
		{
			bool AplicaAlDia = false;
			DayOfWeek dEnumDiaSemana = DayOfWeek.Sunday;

			dEnumDiaSemana = FechaValidar.DayOfWeek;
			switch (dEnumDiaSemana)
			{
				case DayOfWeek.Monday:
					if (DiaLunes!=0) AplicaAlDia = true;
					break;
				case DayOfWeek.Tuesday:
					if (DiaMartes!=0) AplicaAlDia = true;
					break;
				case DayOfWeek.Wednesday:
					if (DiaMiercoles!=0) AplicaAlDia = true;
					break;
				case DayOfWeek.Thursday:
					if (DiaJueves!=0) AplicaAlDia = true;
					break;
				case DayOfWeek.Friday:
					if (DiaViernes!=0) AplicaAlDia = true;
					break;
				case DayOfWeek.Saturday:
					if (DiaSabado!=0) AplicaAlDia = true;
					break;
				case DayOfWeek.Sunday:
					if (DiaDomingo!=0) AplicaAlDia = true;
					break;
			}			
			return AplicaAlDia;
		}

		/// <summary>
		/// Checks whether the article is linked in tblSegmentables to the given segmentable. Both
		/// codes are reduced to principal codes first, so either may be passed as an alternate
		/// code. No message is written on either outcome.
		/// </summary>
		public bool ArticuloEsSegmentoDe(string CadenaDeConexion, string CodigoDeArticulo, string CodigoDelSegmentable)
		{
			bool ArticuloEsSegmentoDe = false;
			
			sCodigoArticulo = CodigoDeArticulo;
			sCodigoPpalArticulo = CodigoPrincipalArticulo(CadenaDeConexion, sCodigoArticulo);
			CodigoDelSegmentable = CodigoPrincipalArticulo(CadenaDeConexion, CodigoDelSegmentable);
			JaldaRex.Conexiones.Conexion(CadenaDeConexion);

			// Rows with COD_SEG equal to the article are scanned, and the result is true if any
			// COD_ART equals the resolved segmentable. For example, rows naming "A1" and "A2"
			// match "A2" but not "A3".
			DataTable dtSegmento = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT COD_ART FROM tblSegmentables " +
								"WHERE COD_SEG='" + EscaparValor(sCodigoPpalArticulo) + "';");
			if (dtSegmento.Rows.Count!=0)
				for (int i=0;i<dtSegmento.Rows.Count;i++)
					if (dtSegmento.Rows[i]["COD_ART"].ToString()==CodigoDelSegmentable)
					{
						ArticuloEsSegmentoDe = true;
						break;
					}
			dtSegmento.Dispose();
			return ArticuloEsSegmentoDe;
		}

		/// <summary>
		/// Returns the COD_ART linked to the article's principal code in tblSegmentables; an empty
		/// string means no link was found. A found value also writes a message that quotes the code
		/// as passed in, not the principal one.
		/// </summary>
		public string SegmentableDelArticulo(string CadenaDeConexion, string CodigoDeArticulo)
		{
			string sCodigoDelSegmentable = "";

			sCodigoArticulo = CodigoDeArticulo;
			sCodigoPpalArticulo = CodigoPrincipalArticulo(CadenaDeConexion, sCodigoArticulo);
			JaldaRex.Conexiones.Conexion(CadenaDeConexion);

			sCodigoDelSegmentable = JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, 
									"SELECT COD_ART FROM tblSegmentables WHERE COD_SEG='" + EscaparValor(sCodigoPpalArticulo) + "';");
			if (sCodigoDelSegmentable.Length > 0)
				sMensajeDevuelto = "El artículo " + CodigoDeArticulo + " es segmento de " + sCodigoDelSegmentable;
			return sCodigoDelSegmentable;
		}

		/// <summary>
		/// Accepts a code for a segmentable article in two cases: it is already a segmentable, or
		/// it is not in the catalog at all. Reserved codes fail at once with the reserved text left
		/// by ValidacionDeArticulo. For example, an unused "NEW1" returns true, while an existing
		/// ordinary article returns false with "El código ya está asignado a un artículo".
		/// </summary>
		public bool ValidarCodigoParaSegmentable(string CadenaDeConexion, string CodigoDeArticulo)
		{
			bool CodigoEsValido = false;
			bool bContinua = true;
				
			sCodigoArticulo = CodigoDeArticulo;
			if (ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, PSValidacionDeArticulo.EsArticuloReservado))
				return (CodigoEsValido);

			sCodigoPpalArticulo = CodigoPrincipalArticulo(CadenaDeConexion, CodigoDeArticulo);

			// * Solo podemos trabajar con los códigos principales de artículo
			if (sCodigoArticulo!=sCodigoPpalArticulo)
				bContinua = false;

			if (bContinua==true)
				{
					// A true here also leaves "El artículo es segmentable" in MensajeDevuelto,
					// although the code is accepted.
					if (ValidacionDeArticulo(CadenaDeConexion, sCodigoPpalArticulo, PSValidacionDeArticulo.EsSegmentable))
						CodigoEsValido = true;
					else
					{
						// Existe writes nothing on false, so a new code returns true with
						// MensajeDevuelto unchanged.
						if (!ValidacionDeArticulo(CadenaDeConexion, sCodigoPpalArticulo, PSValidacionDeArticulo.Existe))
							CodigoEsValido = true;
						else
							sMensajeDevuelto = "El código ya está asignado a un artículo";
					}
				}
			if (bContinua==false)
				sMensajeDevuelto = "Código no válido para segmentable";
			return CodigoEsValido;
		}

		/// <summary>
		/// Runs an ordered chain of checks, each only while the code is still valid, so the first
		/// failure decides the message. The segment must exist, be in a COD_TIP 1 warehouse, and be
		/// neither air time, a service, a segmentable, a package nor in a package. It must have no
		/// warehouse movements and no link to another segmentable, and it must share the caller's
		/// base unit and both tax codes. If DevolverMensajeEspecifico is false, any specific reason
		/// is replaced by one generic message.
		/// </summary>
		public bool ValidarCodigoParaSegmento(string CadenaDeConexion, string CodigoParaSegmento,  
				string CodigoDelSegmentable, string CodigoDeUnidadBase, int Impuesto1, int Impuesto2, bool DevolverMensajeEspecifico)
		{
			bool bCodigoValido=true;

			sCodigoArticulo = CodigoParaSegmento;
			// Later queries use the principal code, while the messages quote the code as typed.
			sCodigoArticulo = CodigoPrincipalArticulo(CadenaDeConexion, sCodigoArticulo);

			if (ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, PSValidacionDeArticulo.EsArticuloReservado))
			{
				bCodigoValido = false;
				// The reserved check leaves "Artículo reservado", which is blanked here, so only
				// the generic message, if any, remains.
				sMensajeDevuelto = "";
			}

			if (bCodigoValido == true)
				if (!ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, PSValidacionDeArticulo.Existe))
				{
					bCodigoValido = false;
					sMensajeDevuelto = "Artículo no encontrado : " + CodigoParaSegmento;
				}
				else
					sMensajeDevuelto = "";

			if (bCodigoValido==true)
				if (!ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, PSValidacionDeArticulo.EsMercancia))
				{
					bCodigoValido = false;
					sMensajeDevuelto = "El artículo no pertenece a un almacén de mercancía" ;
				}
			// Each of these checks returns true when the article has the unwanted property, so the
			// result is negated. On true, ValidacionDeArticulo or ValidacionDeMovimientos has
			// already written the matching reason, such as "El código pertenece a un servicio".
			if (bCodigoValido==true)
				bCodigoValido = !(ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, PSValidacionDeArticulo.EsTiempoAire));		
			if (bCodigoValido==true)
				bCodigoValido = !(ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, PSValidacionDeArticulo.EsServicio));		
			if (bCodigoValido==true)
				bCodigoValido = !(ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, PSValidacionDeArticulo.EsSegmentable));
			if (bCodigoValido==true)
				bCodigoValido = !(ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, PSValidacionDeArticulo.EsPaquete));
			if (bCodigoValido==true)
				bCodigoValido = !(ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, PSValidacionDeArticulo.EstaEnPaquete));
			if (bCodigoValido==true)
				bCodigoValido = !(ValidacionDeMovimientos(CadenaDeConexion, sCodigoArticulo, PSValidacionDeMovimientos.Hay_MovimientosDeAlmacen));

			JaldaRex.Conexiones.Conexion(CadenaDeConexion);

			// An article already typed as a segment passes only if every tblSegmentables row for
			// it names CodigoDelSegmentable, which is compared as given, not resolved. The
			// EsSegmento check writes "El artículo es segmento" on true, so the message is reset
			// first.
			if ((bCodigoValido==true) && (ValidacionDeArticulo(CadenaDeConexion, sCodigoArticulo, PSValidacionDeArticulo.EsSegmento)))
			{
				sMensajeDevuelto = "";			
				DataTable dtSegmentables = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT COD_ART,COD_SEG FROM tblSegmentables " +
									"WHERE COD_SEG='" + EscaparValor(sCodigoArticulo) + "';");
				if (dtSegmentables.Rows.Count!=0)
					for (int i=0;i<dtSegmentables.Rows.Count;i++)
					{
						if (dtSegmentables.Rows[i]["COD_ART"].ToString() != CodigoDelSegmentable)
						{
							bCodigoValido = false;							
							sMensajeDevuelto = "El artículo es segmento de otro segmentable";
							break;
						}
					}			
				dtSegmentables.Clear();
				dtSegmentables.Dispose();
			}

			if (bCodigoValido==true)
			{
				string sCodigoDeUnidadbaseDelSegmento = "";
				// The segment's base unit is taken from its tblUndCosPreArt row with EQV_UND=1. An
				// empty result fails with "Unidad base no definida", and a different value fails
				// as a unit mismatch.
				sCodigoDeUnidadbaseDelSegmento = JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, "SELECT * " +
									"FROM tblUndCosPreArt WHERE COD1_ART='" + EscaparValor(sCodigoArticulo) + "' AND EQV_UND=1;");

				if (sCodigoDeUnidadbaseDelSegmento.Length > 0)
				{
					if (sCodigoDeUnidadbaseDelSegmento != CodigoDeUnidadBase)
					{
						bCodigoValido = false;
						sMensajeDevuelto = "La unidad base del segmento no corresponde a la de su segmentable";
					}
				}
				else
				{
					bCodigoValido = false;
					sMensajeDevuelto = "Unidad base no definida para " + CodigoParaSegmento;
				}
			}

			if (bCodigoValido==true)
			{
				DataTable dtImpuestos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT COD_IMP,IMP2_ART FROM tblCatArticulos " +
									"WHERE (COD1_ART='" + EscaparValor(sCodigoArticulo) + "');");
				// Without a catalog row the taxes are not compared and the code stays valid.
				// COD_IMP and IMP2_ART must parse as integers. For example, caller values 1 and 0
				// against a row holding 1 and 2 fail.
				if (dtImpuestos.Rows.Count!=0)
				{
					if (Convert.ToInt32(dtImpuestos.Rows[0]["COD_IMP"].ToString())!=Impuesto1 ||
						Convert.ToInt32(dtImpuestos.Rows[0]["IMP2_ART"].ToString())!=Impuesto2)
					{
						bCodigoValido = false;
						sMensajeDevuelto = "Los impuestos del segmento no corresponden a los de su segmentable";
					}
				}
				
				dtImpuestos.Clear();
				dtImpuestos.Dispose();
			}

			// With DevolverMensajeEspecifico false, a rejected service code "X9" ends with "Código
			// no válido para segmento: X9" instead of the service text.
			if ((bCodigoValido==false) && (DevolverMensajeEspecifico==false))
				sMensajeDevuelto = "Código no válido para segmento: " + CodigoParaSegmento;

			return bCodigoValido;
		}

		/// <summary>
		/// An article with no tblArtTiposAlmacen rows is valid. Otherwise at least one COD_TIP must
		/// be 1 or greater than 3. Rows {2,5} pass, while {2,3} fail with "El Artículo no pertenece
		/// al almacén". Each COD_TIP must be integer text for Convert.ToInt32.
		/// </summary>
		public bool ValidarArticuloParaVenta(string CadenaDeConexion, string CodigoDeArticulo)
		{
			bool bCodigoValido = false;

			sCodigoArticulo = CodigoDeArticulo;		
			sCodigoArticulo = CodigoPrincipalArticulo(CadenaDeConexion, sCodigoArticulo);

			JaldaRex.Conexiones.Conexion(CadenaDeConexion);

			DataTable dtTiposAlmacen = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT COD_TIP FROM tblArtTiposAlmacen " +
								"WHERE COD1_ART= '" + EscaparValor(sCodigoArticulo) + "'");
			if (dtTiposAlmacen.Rows.Count!=0)
				for (int i=0;i<dtTiposAlmacen.Rows.Count;i++)
				{
					if ((Convert.ToInt32(dtTiposAlmacen.Rows[i]["COD_TIP"].ToString())==1)||(Convert.ToInt32(dtTiposAlmacen.Rows[i]["COD_TIP"].ToString())>3))
					{
						bCodigoValido = true;
					}
				}
			else
				bCodigoValido = true;
			dtTiposAlmacen.Clear();
			dtTiposAlmacen.Dispose();
			if (bCodigoValido==false)
				sMensajeDevuelto = "El Artículo no pertenece al almacén";
			return bCodigoValido;
		}


		// *****************************************************************************
		// * Inicio de rutinas privadas
		// *****************************************************************************

		internal int iCodigoTipoArticulo = 0;
		/// <summary>
		/// Last code passed in, overwritten by almost every call, as are the two fields below. An
		/// instance therefore holds only its latest call's state and should not be shared by
		/// concurrent callers.
		/// </summary>
		internal string sCodigoArticulo = "";
		/// <summary>
		/// Principal code resolved by the latest call. ValidacionDeArticulo sets it to the raw code
		/// for the reserved check.
		/// </summary>
		internal string sCodigoPpalArticulo = "";
		/// <summary>
		/// Backing field for MensajeDevuelto, written by the validations on their reporting
		/// outcomes.
		/// </summary>
		internal string sMensajeDevuelto = "";
		internal PSProyectos psProyectoActual = PSProyectos.PuntoDeVenta;

		/// <summary>
		/// Prepares a value for a single-quoted SQL literal by doubling each backslash and each
		/// single quote. For example, O'Neil\x becomes O''Neil\\x. A null is returned as null.
		/// Every code concatenated into a query in this class passes through it.
		/// </summary>
		private static string EscaparValor(string Valor)
		{
			if (Valor == null)
				return Valor;
			return Valor.Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// Maps any code to its principal article code. An extra code found in tblCodArticuloExtra
		/// yields its COD_ART; otherwise the catalog spelling of COD1_ART is used, and an unknown
		/// code is returned as given. For example, "7501" registered for "A100" gives "A100", and
		/// "ZZZ" found nowhere gives "ZZZ". No message is written.
		/// </summary>
		private string CodigoPrincipalArticulo(string CadenaDeConexion, string CodigoDeArticulo)
		{
			string sCodigoPpal = "";

			JaldaRex.Conexiones.Conexion(CadenaDeConexion);
			sCodigoPpal = JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, 
									"SELECT COD_ART FROM tblCodArticuloExtra WHERE CODART_EXTRA='" + EscaparValor(CodigoDeArticulo) + "';");
			if (sCodigoPpal.Length==0)
				sCodigoPpal = CodigoDeArticulo;

			// The catalog lookup runs when no mapping was found, or when the mapping names the
			// same code ignoring letter case.
			if (sCodigoPpal.ToUpper()==CodigoDeArticulo.ToUpper())
			{
				sCodigoPpal = JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, 
						"SELECT COD1_ART FROM tblCatArticulos WHERE COD1_ART='" + EscaparValor(CodigoDeArticulo) + "';");
				// An unknown code falls back to the input, so a non-empty code never yields an
				// empty result.
				if (sCodigoPpal.Length==0)
					sCodigoPpal = CodigoDeArticulo;				
			}
			return sCodigoPpal;
		}

		/// <summary>
		/// Checks the catalog first and the extra-code table only if that fails, so a code present
		/// in both is reported as EsCodigoPrincipal. Unlike the other lookups, it uses the code
		/// exactly as given, without resolving it.
		/// </summary>
		private PSTipoDeCodigo TipoDeCodigoDelArticulo(string CadenaDeConexion, string CodigoDeArticulo)
		{
			PSTipoDeCodigo iCodigo = PSTipoDeCodigo.NoExiste;

			JaldaRex.Conexiones.Conexion(CadenaDeConexion);
			if (JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, "SELECT COD1_ART FROM tblCatArticulos " +
								"WHERE COD1_ART='" + EscaparValor(CodigoDeArticulo) + "';").Length>0)
			{
				iCodigo = PSTipoDeCodigo.EsCodigoPrincipal;
			}

			if (iCodigo == PSTipoDeCodigo.NoExiste)
				if (JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, "SELECT COD_ART FROM tblCodArticuloExtra " +
								"WHERE CODART_EXTRA='" + EscaparValor(CodigoDeArticulo) + "';").Length>0)
				{
					iCodigo = PSTipoDeCodigo.EsCodigoAlterno;
				}
			return iCodigo;
		}

		/// <summary>
		/// Answers one yes/no question per PSValidacionDeArticulo option. Most options build a
		/// COUNT(*) query that runs once at the end and is true when CAMPO_VAL is above zero.
		/// EsSoloMercancia, EnAgrupaPermCambiaPrecio and EnAgrupacionLibre run their own two-step
		/// logic and clear the string so the shared step is skipped. On true, MensajeDevuelto
		/// receives the option's text, or an empty string for options without one; on false it is
		/// left alone.
		/// </summary>
		private bool ValidacionDeArticulo(string CadenaDeConexion, string CodigoDeArticulo, 
										PSValidacionDeArticulo OpcionDeValidacion)
		{
			bool bRegistroEncontrado = false;
			
			sCodigoArticulo = CodigoDeArticulo;
			// Reserved codes are matched by their literal value, so the reserved check skips
			// resolving to the principal code.
			if (OpcionDeValidacion != PSValidacionDeArticulo.EsArticuloReservado)
				sCodigoPpalArticulo = CodigoPrincipalArticulo(CadenaDeConexion, sCodigoArticulo);
			else
				sCodigoPpalArticulo = CodigoDeArticulo;

			string sCodigoPpalEscapado = EscaparValor(sCodigoPpalArticulo);

			// Options without a case in the following switch keep an empty text, so a true result
			// for them clears MensajeDevuelto.
			string sMensajeEnError = "";
			switch (OpcionDeValidacion)
			{
				case PSValidacionDeArticulo.EsArticuloReservado:
					sMensajeEnError = "Artículo reservado";
					break;
				case PSValidacionDeArticulo.EsServicio:
					sMensajeEnError = "El código pertenece a un servicio";
					break;
				case PSValidacionDeArticulo.EsTiempoAire:
					sMensajeEnError = "El código pertenece a recarga electrónica de tiempo aire";
					break;
				case PSValidacionDeArticulo.EsPaquete:
					sMensajeEnError = "El Artículo es paquete";
					break;
				case PSValidacionDeArticulo.EstaEnPaquete:
					sMensajeEnError = "El Artículo pertenece a un paquete.";
					break;
				case PSValidacionDeArticulo.EsPaqueteDependiente:
					sMensajeEnError = "El artículo es un paquete dependiente. No puede ser inventariado";
					break;
				case PSValidacionDeArticulo.EsRecetaBase:
					sMensajeEnError = "El código pertenece a una receta base";
					break;
				case PSValidacionDeArticulo.EsRecetaModificable:
					sMensajeEnError = "El código pertenece a una receta modificable";
					break;
				case PSValidacionDeArticulo.EsSegmento:
					sMensajeEnError = "El artículo es segmento";
					break;
				case PSValidacionDeArticulo.EsSegmentable:
					sMensajeEnError = "El artículo es segmentable";
					break;
				case PSValidacionDeArticulo.EsPaquetePromocion:
					sMensajeEnError = "El Artículo es paquete";
					break;
				case PSValidacionDeArticulo.EstaEnPaquetePromo:
					sMensajeEnError = "El Artículo pertenece a un paquete";
					break;
				case PSValidacionDeArticulo.EnAgrupaBloqueada:
					sMensajeEnError = "El artículo pertenece a una agrupación bloqueada";
					break;
				case PSValidacionDeArticulo.EnAgrupaPermCambiaPrecio:
					sMensajeEnError = "El artículo pertenece a una agrupación bloqueada que permite cambio de precios";
					break;
			}
			
			JaldaRex.Conexiones.Conexion(CadenaDeConexion);
			
			string sCadenaDeBusqueda = "";
			DataTable dtValidacionDeArticulo = new DataTable();
			
			switch (OpcionDeValidacion)
			{
				case PSValidacionDeArticulo.Existe:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE COD1_ART='" + 
											sCodigoPpalEscapado + "';";
					break;
				case PSValidacionDeArticulo.EsArticuloReservado:
					// Fixed list, compared case-sensitively and without a query. The query string
					// stays empty, so nothing runs below.
					if (CodigoDeArticulo=="VTADIA" || 
						CodigoDeArticulo=="DEPURADO" || 
						CodigoDeArticulo=="PSECOMISION" ||
						CodigoDeArticulo=="PS_CFDI33_GLOBAL_SAT")
						bRegistroEncontrado = true;
					break;
				case PSValidacionDeArticulo.EstaCaducidadActiva:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (ART_CAD<>0);";
					break;
				case PSValidacionDeArticulo.EsProducto:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (COD_TIPO=1);";
					break;
				case PSValidacionDeArticulo.EsServicio:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (ES_SERVICIO<>0);";
					break;
				case PSValidacionDeArticulo.EsTiempoAire:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblMontosTA WHERE CLAVE_TA='" + 
						sCodigoPpalEscapado + "';";
					break;
				case PSValidacionDeArticulo.EsPaquete:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (ART_PAQ<>0);";
					break;
				case PSValidacionDeArticulo.EstaEnPaquete:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblRenPaquetes WHERE COD1_ART='" + 
						sCodigoPpalEscapado + "';";
					break;
				case PSValidacionDeArticulo.EsPaqueteDependiente:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblEncPaquetes WHERE (COD1_PAQ='" +
						sCodigoPpalEscapado + "') AND (ES_DEPEND=1);";
					break;
				case PSValidacionDeArticulo.EstaEnPaqueteDependiente:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL " + 
						"FROM tblEncPaquetes INNER JOIN tblRenPaquetes ON " +
						"tblEncPaquetes.COD1_PAQ=tblRenPaquetes.COD1_PAQ " +
						"WHERE (COD1_ART='" + sCodigoPpalEscapado + "') AND (ES_DEPEND=1);";
					break;
				case PSValidacionDeArticulo.EsRecetaBase:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblEncPaquetes WHERE (COD1_PAQ='" +
						sCodigoPpalEscapado + "') AND (REC_BASE<>0);";
					break;
				case PSValidacionDeArticulo.EsRecetaModificable:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblEncPaquetes WHERE (COD1_PAQ='" +
						sCodigoPpalEscapado + "') AND (REC_MODIF<>0);";
					break;
				case PSValidacionDeArticulo.EsSegmento:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (COD_TIPO=3);";
					break;
				case PSValidacionDeArticulo.EsSegmentable:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (COD_TIPO=2);";
					break;
				case PSValidacionDeArticulo.VentaSoloUnidadBase:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (VTA_SOLOBASE=1);";
					break;
				case PSValidacionDeArticulo.VentaPermitida:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblCatArticulos WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (VTA_SOLOBASE<>2);";
					break;
				case PSValidacionDeArticulo.EsMercancia_y_Consignacion:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblArtTiposAlmacen WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (COD_TIP IN(1,4,5,6));";
					break;
				case PSValidacionDeArticulo.EsMercancia:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblArtTiposAlmacen WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (COD_TIP = 1);";
					break;
				case PSValidacionDeArticulo.EsSoloMercancia:
					// True only when the article has a COD_TIP 1 row and no row above 1: {1} gives
					// true, while {1,4} and {4} give false.
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblArtTiposAlmacen WHERE (COD1_ART='" +
						sCodigoPpalEscapado + "') AND (COD_TIP = 1);";							
					dtValidacionDeArticulo = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaDeBusqueda);
					if (dtValidacionDeArticulo.Rows.Count!=0 && Convert.ToInt64(dtValidacionDeArticulo.Rows[0]["CAMPO_VAL"].ToString()) > 0)
						bRegistroEncontrado = true;
					dtValidacionDeArticulo.Clear();
					
					if (bRegistroEncontrado==true)
					{
						sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblArtTiposAlmacen WHERE (COD1_ART='" +
							sCodigoPpalEscapado + "') AND (COD_TIP > 1);";
						dtValidacionDeArticulo = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaDeBusqueda);
						if (dtValidacionDeArticulo.Rows.Count!=0 && Convert.ToInt64(dtValidacionDeArticulo.Rows[0]["CAMPO_VAL"].ToString()) > 0)
							bRegistroEncontrado = false;
						dtValidacionDeArticulo.Clear();						
					}
					sCadenaDeBusqueda = "";
					break;
				// Counts groups in which both BLOQ_CAMBIO and BLOQ_PCIO are non-zero.
				case PSValidacionDeArticulo.EnAgrupaBloqueada:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblGpoArticulos " + 
						"INNER JOIN tblCatAgrupacionArt ON tblGpoArticulos.COD_AGR=tblCatAgrupacionArt.COD_AGR " +
						"WHERE (COD1_ART='" + sCodigoPpalEscapado + "') AND ((BLOQ_CAMBIO<>0) AND (BLOQ_PCIO<>0));";
					break;
				case PSValidacionDeArticulo.EnAgrupaPermCambiaPrecio:
					// True when the article is in at least one group with BLOQ_PCIO=0 and in none
					// with a non-zero BLOQ_PCIO. For example, groups {0} give true, {0,1} give
					// false, and no groups give false.
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblGpoArticulos " + 
						"INNER JOIN tblCatAgrupacionArt ON tblGpoArticulos.COD_AGR=tblCatAgrupacionArt.COD_AGR " +
						"WHERE (COD1_ART='" + sCodigoPpalEscapado + "') AND (BLOQ_PCIO=0);";							
					dtValidacionDeArticulo = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaDeBusqueda);
					if (dtValidacionDeArticulo.Rows.Count!=0 && Convert.ToInt64(dtValidacionDeArticulo.Rows[0]["CAMPO_VAL"].ToString()) > 0)
						bRegistroEncontrado = true;
					dtValidacionDeArticulo.Clear();
					
					if (bRegistroEncontrado==true)
					{
						sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblGpoArticulos " + 
							"INNER JOIN tblCatAgrupacionArt ON tblGpoArticulos.COD_AGR=tblCatAgrupacionArt.COD_AGR " +
							"WHERE (COD1_ART='" + sCodigoPpalEscapado + "') AND (BLOQ_PCIO<>0);";
						dtValidacionDeArticulo = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaDeBusqueda);
						if (dtValidacionDeArticulo.Rows.Count!=0 && Convert.ToInt64(dtValidacionDeArticulo.Rows[0]["CAMPO_VAL"].ToString()) > 0)
							bRegistroEncontrado = false;
						dtValidacionDeArticulo.Clear();						
					}					
					sCadenaDeBusqueda = "";
					break;
				case PSValidacionDeArticulo.EnAgrupacionLibre:
					// Starts true, so an article in no group counts as free. Any group with either
					// block flag set makes it false.
					bRegistroEncontrado = true;
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblGpoArticulos " + 
						"INNER JOIN tblCatAgrupacionArt ON tblGpoArticulos.COD_AGR=tblCatAgrupacionArt.COD_AGR " +
						"WHERE (COD1_ART='" + sCodigoPpalEscapado + "') AND ((BLOQ_CAMBIO<>0) OR (BLOQ_PCIO<>0));";							
					dtValidacionDeArticulo = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaDeBusqueda);
					if (dtValidacionDeArticulo.Rows.Count!=0 && Convert.ToInt64(dtValidacionDeArticulo.Rows[0]["CAMPO_VAL"].ToString()) > 0)
						bRegistroEncontrado = false;
					dtValidacionDeArticulo.Clear();
					
					sCadenaDeBusqueda = "";
					break;
				case PSValidacionDeArticulo.EsPaquetePromocion:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL FROM tblEncPaquetes WHERE (COD1_PAQ='" +
						sCodigoPpalEscapado + "') AND (ES_DEPEND=2);";
					break;
				case PSValidacionDeArticulo.EstaEnPaquetePromo:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS CAMPO_VAL " + 
						"FROM tblEncPaquetes INNER JOIN tblRenPaquetes ON " +
						"tblEncPaquetes.COD1_PAQ=tblRenPaquetes.COD1_PAQ " +
						"WHERE (COD1_ART='" + sCodigoPpalEscapado + "') AND (ES_DEPEND=2);";
					break;

			}

			// Shared step for the plain COUNT(*) options. Options with no case, such as Ninguno,
			// leave the string empty and return false.
			if (sCadenaDeBusqueda.Length>0)
			{		
				dtValidacionDeArticulo = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaDeBusqueda);
				if (dtValidacionDeArticulo.Rows.Count!=0 && Convert.ToInt64(dtValidacionDeArticulo.Rows[0]["CAMPO_VAL"].ToString()) > 0)
					bRegistroEncontrado = true;			
				dtValidacionDeArticulo.Clear();
			}
			dtValidacionDeArticulo.Dispose();

			if (bRegistroEncontrado==true)
				sMensajeDevuelto = sMensajeEnError;

			return bRegistroEncontrado;
		}


		/// <summary>
		/// Builds up to six COUNT(*) queries for the chosen option and runs them in a fixed order,
		/// stopping at the first count above zero. Hay_Movimientos covers tblRenAlmacen, tblCostos,
		/// tblAdicionalCapas, tblRenVentas, tblFacturasRen and tblComprasRen, while
		/// Hay_MovimientosDeAlmacen covers only the first three. The entry and exit options join
		/// tblGralAlmacen and filter on its CON_GRL value. Only a positive result writes the
		/// message.
		/// </summary>
		private bool ValidacionDeMovimientos(string CadenaDeConexion, string CodigoDeArticulo, 
											PSValidacionDeMovimientos OpcionDeValidacion)
		{
			bool bExistenMovimientos = false;
			string msjMovtoEncontrado = "El Artículo tiene movimientos registrados";
			string sCadenaDeBusqueda = "", sCadBusqueda = "", sCadenaCapas = "";
			string sCadenaVentas = "", sCadenaFact = "", sCadenaCompras = "";

			sCodigoArticulo = CodigoDeArticulo;
			sCodigoPpalArticulo = CodigoPrincipalArticulo(CadenaDeConexion, sCodigoArticulo);

			string sCodigoEscapado = EscaparValor(sCodigoPpalArticulo);

			switch (OpcionDeValidacion)
			{
				case PSValidacionDeMovimientos.Hay_Movimientos:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblRenAlmacen " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					sCadBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblCostos " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					sCadenaCapas = "SELECT COUNT(*) AS REGISTROS FROM tblAdicionalCapas " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					sCadenaVentas = "SELECT COUNT(*) AS REGISTROS FROM tblRenVentas " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					sCadenaFact = "SELECT COUNT(*) AS REGISTROS FROM tblFacturasRen " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					sCadenaCompras = "SELECT COUNT(*) AS REGISTROS FROM tblComprasRen " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					break;
				case PSValidacionDeMovimientos.Hay_MovimientosDeAlmacen:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblRenAlmacen " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					sCadBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblCostos " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					sCadenaCapas = "SELECT COUNT(*) AS REGISTROS FROM tblAdicionalCapas " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					break;
				case PSValidacionDeMovimientos.Hay_CapasDeCostos:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblCostos " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					sCadBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblAdicionalCapas " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					break;						
				case PSValidacionDeMovimientos.Hay_EntradasDeAlmacen:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblRenAlmacen " + 
						"INNER JOIN tblGralAlmacen ON tblRenAlmacen.REF_MOV=tblGralAlmacen.REF_MOV AND CON_GRL='EALM' " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					break;
				case PSValidacionDeMovimientos.Hay_SalidasDeAlmacen:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblRenAlmacen " + 
						"INNER JOIN tblGralAlmacen ON tblRenAlmacen.REF_MOV=tblGralAlmacen.REF_MOV AND CON_GRL='SALM' " +
						"WHERE (COD1_ART='" + sCodigoEscapado + "');";
					break;
				case PSValidacionDeMovimientos.Hay_Ventas:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblRenVentas WHERE (COD1_ART='" +
						sCodigoEscapado + "');";
					sCadBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblFacturasRen WHERE (COD1_ART='" +
						sCodigoEscapado + "');";
					break;
				case PSValidacionDeMovimientos.Hay_Compras:
					sCadenaDeBusqueda = "SELECT COUNT(*) AS REGISTROS FROM tblComprasRen WHERE (COD1_ART='" +
						sCodigoEscapado + "');";
					break;
			}

			JaldaRex.Conexiones.Conexion(CadenaDeConexion);
			
			DataTable dtMovimientos = new DataTable();
			// Each later query runs only while nothing has been found, so the order of the strings
			// is the order of the checks; empty strings are skipped.
			if (sCadenaDeBusqueda.Length>0)
			{		
				dtMovimientos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaDeBusqueda);
				if (dtMovimientos.Rows.Count!=0 && Convert.ToInt64(dtMovimientos.Rows[0]["REGISTROS"].ToString()) > 0)
					bExistenMovimientos = true;			
				dtMovimientos.Clear();
			}
			if (bExistenMovimientos==false && sCadBusqueda.Length>0)
			{		
				dtMovimientos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadBusqueda);
				if (dtMovimientos.Rows.Count!=0 && Convert.ToInt64(dtMovimientos.Rows[0]["REGISTROS"].ToString()) > 0)
					bExistenMovimientos = true;			
				dtMovimientos.Clear();
			}
			if (bExistenMovimientos==false && sCadenaCapas.Length>0)
			{		
				dtMovimientos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaCapas);
				if (dtMovimientos.Rows.Count!=0 && Convert.ToInt64(dtMovimientos.Rows[0]["REGISTROS"].ToString()) > 0)
					bExistenMovimientos = true;			
				dtMovimientos.Clear();
			}
			if (bExistenMovimientos==false && sCadenaVentas.Length>0)
			{		
				dtMovimientos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaVentas);
				if (dtMovimientos.Rows.Count!=0 && Convert.ToInt64(dtMovimientos.Rows[0]["REGISTROS"].ToString()) > 0)
					bExistenMovimientos = true;			
				dtMovimientos.Clear();
			}
			if (bExistenMovimientos==false && sCadenaFact.Length>0)
			{		
				dtMovimientos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaFact);
				if (dtMovimientos.Rows.Count!=0 && Convert.ToInt64(dtMovimientos.Rows[0]["REGISTROS"].ToString()) > 0)
					bExistenMovimientos = true;			
				dtMovimientos.Clear();
			}
			if (bExistenMovimientos==false && sCadenaCompras.Length>0)
			{		
				dtMovimientos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, sCadenaCompras);
				if (dtMovimientos.Rows.Count!=0 && Convert.ToInt64(dtMovimientos.Rows[0]["REGISTROS"].ToString()) > 0)
					bExistenMovimientos = true;			
				dtMovimientos.Clear();
			}

			// One table object is reused for every query and disposed once here.
			dtMovimientos.Dispose();

			if (bExistenMovimientos==true)
				sMensajeDevuelto = msjMovtoEncontrado;
			return bExistenMovimientos;
		}

		/// <summary>
		/// Tries three lookups in order. First the code as a barcode in tblUndCosPreArt, ordered by
		/// EQV_UND. Then the code as an article with EQV_UND=1. Last, its principal code with
		/// EQV_UND=1. A code that matches a barcode therefore yields that barcode's unit, which is
		/// not necessarily the base unit.
		/// </summary>
		private string UnidadBaseDelArticulo(string CadenaDeConexion, string CodigoDeArticulo)
		{
			string sCodigoUnidad = "";

			JaldaRex.Conexiones.Conexion(CadenaDeConexion);
			sCodigoUnidad = JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, 
						"SELECT COD_UND FROM tblUndCosPreArt WHERE (COD_BARRAS='" + EscaparValor(CodigoDeArticulo) + "') ORDER BY EQV_UND;");
			if (sCodigoUnidad.Length==0)
			{
				sCodigoUnidad = JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, 
					"SELECT COD_UND FROM tblUndCosPreArt WHERE (COD1_ART='" + EscaparValor(CodigoDeArticulo) + "') AND (EQV_UND=1);");
				if (sCodigoUnidad.Length==0)
				{
					// Resolution is the last resort, and it also updates the shared
					// sCodigoPpalArticulo field.
					sCodigoPpalArticulo = CodigoPrincipalArticulo(CadenaDeConexion, CodigoDeArticulo);
					sCodigoUnidad = JaldaRex.Conexiones.DevuelveValorConSentencia(CadenaDeConexion, 
						"SELECT COD_UND FROM tblUndCosPreArt WHERE (COD1_ART='" + EscaparValor(sCodigoPpalArticulo) + "') AND (EQV_UND=1);");
				}
			}						
			
			// An empty result is returned as is, with "Unidad base no definida" in
			// MensajeDevuelto.
			if (sCodigoUnidad.Length==0)
				sMensajeDevuelto = "Unidad base no definida";
			return sCodigoUnidad;
		}


		// *****************************************************************************
		// * Inicio de rutinas ENUM
		// *****************************************************************************



		public enum PSTipoDeCodigo
		{
			/// <summary>
			/// Returned when the code is in neither tblCatArticulos nor tblCodArticuloExtra.
			/// </summary>
			NoExiste				 = 0,
			EsCodigoPrincipal		 = 1,
			EsCodigoAlterno			 = 2			
		}

		public enum PSProyectos
		{
			PuntoDeVenta			 = 10,
			Restaurantes			 = 11,
			Concentrador			 = 12,
			GeneradorPolizas		 = 13,
			Compras_Presupuestos	 = 20,
			Gastos_Tesoreria		 = 30,
			Liquidaciones			 = 40,
			EntregaDomicilio		 = 50,
			ConsultorioAnexo		 = 60
		}

		public enum PSValidacionDeArticulo
		{
			/// <summary>
			/// Has no case in ValidacionDeArticulo, so it always yields false.
			/// </summary>
			Ninguno				= 0,
			Existe				= 1,
			/// <summary>
			/// Checked against a fixed list of codes, not the database.
			/// </summary>
			EsArticuloReservado = 2,
			EstaCaducidadActiva	= 3,
			EsProducto			= 4,
			EsServicio			= 5,
			EsTiempoAire		= 6,
			EsPaquete			= 7,
			EstaEnPaquete		= 8,
			EsPaqueteDependiente= 9,
			EstaEnPaqueteDependiente = 10,
			EsRecetaBase		= 11,
			EsRecetaModificable	= 12,
			EsSegmento			= 13,
			EsSegmentable		= 14,
			VentaSoloUnidadBase = 15,
			VentaPermitida		= 16,
			EsMercancia_y_Consignacion = 17,
			/// <summary>
			/// EsMercancia is true with any COD_TIP 1 row, while EsSoloMercancia also requires that
			/// no row is above 1.
			/// </summary>
			EsMercancia			 = 18,
			EsSoloMercancia		  = 19,
			EnAgrupaBloqueada	 = 20,
			EnAgrupaPermCambiaPrecio = 21,
			EnAgrupacionLibre	 = 22,
			EsPaquetePromocion = 23,
			EstaEnPaquetePromo = 24
		}

		public enum PSValidacionDeMovimientos
		{
			/// <summary>
			/// Broadest option, also counting sales, invoice and purchase lines. Its value of zero
			/// makes it the enum's default.
			/// </summary>
			Hay_Movimientos			 = 0,
			Hay_MovimientosDeAlmacen = 1,
			Hay_CapasDeCostos		 = 2,
			Hay_EntradasDeAlmacen	 = 3,
			Hay_SalidasDeAlmacen	 = 4,
			Hay_Ventas				 = 5,
			Hay_Compras				 = 6
		}
	}

	
}
