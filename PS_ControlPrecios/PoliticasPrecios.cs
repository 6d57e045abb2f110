using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace PS_ControlPrecios
{
    /// <summary>
    /// Controla los precios que se cargan a mano en los diferentes documentos de los módulos y que siguen estas políticas: redondeo de decimales, sin impuestos, con impuestos y tomando descuentos o no. Debe de Registrarse Atrás con <strong>Regasm PS_ControlPrecios.Dll /codebase</strong> en Clases COM<br />
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class PoliticasPrecios
    {
        #region "Manejo de propiedades"
        /// <summary>
        /// All results live in these instance fields and each call overwrites them, so one instance
        /// serves one calculation at a time. With AutoDual, the public members form the COM
        /// interface that clients bind to, so adding, removing or reordering them changes that
        /// interface.
        /// </summary>
        internal Boolean bImpuestoGravable = false;
        /// <summary>
        /// ¿El impuesto IV1 es gravado por el IV2? Se usa para crear los documentos.
        /// </summary>
        public Boolean Impuesto1Gravable
        {
            get
            {
                // Reflects GRAVA_IMP of tax 1 from the last recalculation.
                return bImpuestoGravable;
            }
        }

        /// <summary>
        /// Stays 1 until the article overload of RecalcularPrecioPorParametros sets it.
        /// </summary>
        internal int iCodigoMonedaArticulo = 1;
        /// <summary>
        /// El código de moneda del artículo
        /// </summary>
        public int CodigoMonedaArticulo
        {
            get
            {
                return iCodigoMonedaArticulo;
            }
        }

        /// <summary>
        /// Fields and properties in this region are not paired by position: this field backs
        /// PrecioConImpuesto, and ImpuestoEnImporte reads cImpuestoPorImporte.
        /// </summary>
        internal decimal cPrecioConImpuesto = 0;
        /// <summary>
        /// El importe de impuesto
        /// </summary>
        public decimal ImpuestoEnImporte
        {
            get
            {
                return cImpuestoPorImporte;
            }
        }

        internal decimal cPorcentajeImpuesto1 = 0;
        /// <summary>
        /// Devuelve el % del Impuesto 1
        /// </summary>
        public decimal PorcentajeImpuesto1
        {
            get
            {
                return cPorcentajeImpuesto1;
            }
        }

        internal decimal cPorcentajeImpuesto2 = 0;
        /// <summary>
        /// Devuelve el % del Impuesto 2
        /// </summary>
        public decimal PorcentajeImpuesto2
        {
            get
            {
                return cPorcentajeImpuesto2;
            }
        }

        internal decimal cPrecioSinImpuesto = 0;
        /// <summary>
        /// El precio unitario con impuestos
        /// </summary>
        public decimal PrecioConImpuesto
        {
            get
            {
                return cPrecioConImpuesto;
            }
        }

        internal decimal cImpuestoPorImporte = 0;
        /// <summary>
        /// El precio unitario sin impuestos
        /// </summary>
        public decimal PrecioSinImpuesto
        {
            get
            {
                return cPrecioSinImpuesto;
            }
        }

        internal decimal cCostoArticulo = 0;
        /// <summary>
        /// El costo de un artículo de acuerdo con su definición. Se recomienda llamar después de RecalcularPrecioPorParametros
        /// </summary>
        public decimal CostoArticulo
        {
            get
            {
                return cCostoArticulo;
            }
        }

        internal string sMensajeDevuelto = "";
        /// <summary>
        /// El mensaje de error / información devuelto por algún método
        /// </summary>
        public string MensajeDevuelto
        {
            get
            {
                return sMensajeDevuelto;
            }
        }
        #endregion
        #region "Métodos"
        /// <summary>
        /// Recibe los precios unitarios actuales y recalcula y aplica las políticas de redondeo y cálculo de impuestos según la definición del artículo<br />
        /// Devuelve: 
        /// Verdadero
        /// </summary>
        /// <param name="CadenaDeConexion">Connection String para la conexión mysql</param>
        /// <param name="CodigoDeArticulo">El código del artículo</param>
        /// <param name="PrecioActualSinImpuesto">El Precio Sin Impuesto</param>
        /// <param name="PrecioActualConImpuesto">El Precio Con Impuesto</param>
        /// <param name="ImpuestoActualEnImporte">El Importe del Impuesto</param>
        /// <returns>
        /// Devuelve 
        /// verdadero.<br />
        /// <strong>PrecioSinImpuesto </strong>contiene el precio unitario recalculado y con base en él se recalculan los <strong>Precios <br />
        /// Con Impuestos</strong> y el importe del impuesto<br />
        /// <strong>ImpuestoEnImporte </strong>Si el valor es mayor a cero, entonces ese importe se asume que es un impuesto directo<br />
        /// <strong>PorcentajeImpuesto1 </strong>El porcentaje del impuesto 1<br />
        /// <strong>PorcentajeImpuesto2 </strong>El porcentaje del impuesto 2</returns>
        public Boolean RecalcularPrecioPorParametros(string CadenaDeConexion, string CodigoDeArticulo, decimal PrecioActualSinImpuesto, decimal PrecioActualConImpuesto, decimal ImpuestoActualEnImporte)
        {
            //Declaración de variables
            int iCodigoDelImpuesto1 = 0;
            int iCodigoDelImpuesto2 = 0;
            Boolean bElImpuestoEsGravable = false;
            //Ejecución del proceso
            var artBuscar = new PS_Articulos.Articulo();
            // Only this overload updates CodigoMonedaArticulo. The article's gravable flag is read
            // here, but the calculation takes the flag from the tax table in the overload it
            // calls.
            artBuscar.DefinicionArticulo(CadenaDeConexion, ref CodigoDeArticulo);
            bElImpuestoEsGravable = artBuscar.Impuesto1Gravable;
            iCodigoDelImpuesto1 = artBuscar.CodigoImpuesto1;
            iCodigoDelImpuesto2 = artBuscar.CodigoImpuesto2;
            iCodigoMonedaArticulo = artBuscar.CodigoDeMoneda;

            return RecalcularPrecioPorParametros(CadenaDeConexion, PrecioActualSinImpuesto, PrecioActualConImpuesto, ImpuestoActualEnImporte, iCodigoDelImpuesto1, iCodigoDelImpuesto2);
        }

        /// <summary>
        /// Recibe los precios unitarios actuales y recalcula y aplica las políticas de redondeo y cálculo de impuestos según la definición del impuesto<br />
        /// Devuelve: 
        /// Verdadero
        /// </summary>
        /// <param name="CadenaDeConexion">Connection String para la conexión mysql</param>
        /// <param name="CodigoDeImpuesto1">El código del impuesto primario</param>
        /// <param name="CodigoDeImpuesto2">El código del impuesto secundario</param>
        /// <param name="PrecioActualSinImpuesto">El Precio Sin Impuesto</param>
        /// <param name="PrecioActualConImpuesto">El Precio Con Impuesto</param>
        /// <param name="ImpuestoActualEnImporte">El Importe del Impuesto</param>
        /// <returns>Devuelve verdadero.<br />
        /// <strong>PrecioSinImpuesto </strong>contiene el precio unitario recalculado y con base en él se recalculan los <strong>Precios <br />
        /// Con Impuestos</strong> y el importe del impuesto<br />
        /// <strong>ImpuestoEnImporte </strong>Si el valor es diferente a cero, entonces ese importe constituye un impuesto directo<br />
        /// <strong>PorcentajeImpuesto1 </strong>El porcentaje del impuesto 1<br />
        /// <strong>PorcentajeImpuesto2 </strong>El porcentaje del impuesto 2</returns>
        public Boolean RecalcularPrecioPorParametros(string CadenaDeConexion, decimal PrecioActualSinImpuesto, decimal PrecioActualConImpuesto, decimal ImpuestoActualEnImporte, int CodigoDeImpuesto1, int CodigoDeImpuesto2)
        {
            //---------------------------------------
            // Declaración de variables
            //---------------------------------------
            Boolean bTruncarPrecio = false;
            // COM has no overloading, so COM clients reach this overload under a decorated name.
            Boolean bElImpuestoEsGravable = false;
            byte cBaseParaCalcularPrecio = 0;
            byte cDecimalesParaPrecioBase = 0;
            decimal cPorcentajeImpuesto1 = 0;
            decimal cPorcentajeImpuesto2 = 0;

            //---------------------------------------
            // Ejecución del proceso
            //---------------------------------------
            JaldaRex.Conexiones.Conexion(CadenaDeConexion);
            // A negative code skips the lookup and, like a code with no row, leaves the percentage
            // at 0.
            if (CodigoDeImpuesto1 >= 0)
            {
                DataTable dtbImpuestos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT POR_IMP,GRAVA_IMP FROM tblImpuestos WHERE COD_IMP=" + CodigoDeImpuesto1 + ";");
                if (dtbImpuestos.Rows.Count != 0)
                {
                    cPorcentajeImpuesto1 = Convert.ToDecimal(dtbImpuestos.Rows[0]["POR_IMP"].ToString());
                    // From here on, the gravable flag comes from GRAVA_IMP of tax 1, not from the
                    // article definition. Convert.ToByte throws if the column is null or not a
                    // number from 0 to 255.
                    if (Convert.ToByte(dtbImpuestos.Rows[0]["GRAVA_IMP"].ToString()) == 1)
                        bElImpuestoEsGravable = true;
                    else
                        bElImpuestoEsGravable = false;
                }
                dtbImpuestos.Clear();
                dtbImpuestos.Dispose();
            }

            if (CodigoDeImpuesto2 >= 0)
            {
                DataTable dtbImpuestos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP=" + CodigoDeImpuesto2 + ";");
                if (dtbImpuestos.Rows.Count != 0)
                {
                    cPorcentajeImpuesto2 = Convert.ToDecimal(dtbImpuestos.Rows[0]["POR_IMP"].ToString());
                }
                dtbImpuestos.Clear();
                dtbImpuestos.Dispose();
            }

            // Only the first row of general parameters is read. With no row, the base is 0,
            // decimals are 0 and rounding applies, so prices round to whole units.
            DataTable dtbParametros = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT PRECIO_BASE,PRECIO_DECIMAL,PRECIO_TRUNCAR FROM tblParametrosGenerales;");
            if (dtbParametros.Rows.Count != 0)
            {
                cBaseParaCalcularPrecio = Convert.ToByte(dtbParametros.Rows[0]["PRECIO_BASE"].ToString());
                cDecimalesParaPrecioBase = Convert.ToByte(dtbParametros.Rows[0]["PRECIO_DECIMAL"].ToString());
                if (Convert.ToByte(dtbParametros.Rows[0]["PRECIO_TRUNCAR"].ToString()) == 1)
                    bTruncarPrecio = true;
                else
                    bTruncarPrecio = false;
            }
            dtbParametros.Clear();
            dtbParametros.Dispose();

            // The percentages and the flag are stored before the calculation, so the properties
            // match the values it used.
            this.cPorcentajeImpuesto1 = cPorcentajeImpuesto1;
            this.cPorcentajeImpuesto2 = cPorcentajeImpuesto2;
            bImpuestoGravable = bElImpuestoEsGravable;
            // The result is always true; failures surface only as exceptions.
            RecalcularPorParametros(cBaseParaCalcularPrecio, bTruncarPrecio, bElImpuestoEsGravable, cDecimalesParaPrecioBase, cPorcentajeImpuesto1, cPorcentajeImpuesto2, PrecioActualSinImpuesto, PrecioActualConImpuesto, ImpuestoActualEnImporte);
            return true;
        }

        /// <summary>
        /// Recalcula los precios con impuestos y sin impuestos en los argumentos correspondientes, según el mejor redondeo y las plicas establecidas
        /// </summary>
        /// <param name="BaseParaCalcularPrecio">La base de calculo 0=Sobre precio sin impuestos y 1= sobre precio con impuestos</param>
        /// <param name="TruncarPrecio">¿Debe truncarse el precio en vez de redondear?</param>
        /// <param name="DecimalesParaPrecioBase">Los decimales para el redondeo</param>
        /// <param name="Impuesto1EsGravable">¿El impuesto 2 es gravable por el impuesto 1?</param>
        /// <param name="PorcentajeDeImpuesto1">Porcentaje del impuesto 1 (Generalmente I.V.)</param>
        /// <param name="PorcentajeDeImpuesto2">Porcentaje del impuesto 2 (Generalmente por licor)</param>
        /// <param name="PrecioActualSinImpuesto">El precio unitario sin impuestos</param>
        /// <param name="PrecioActualConImpuesto">El precio unitario con impuestos</param>
        /// <param name="ImpuestoActualEnImporte">El importe de impuesto</param>
        public void RecalcularPorParametros(byte BaseParaCalcularPrecio, Boolean TruncarPrecio, Boolean Impuesto1EsGravable, byte DecimalesParaPrecioBase, decimal PorcentajeDeImpuesto1, decimal PorcentajeDeImpuesto2, decimal PrecioActualSinImpuesto, decimal PrecioActualConImpuesto, decimal ImpuestoActualEnImporte)
        {

            // Both inputs are first brought to four decimals with Math.Round (halves to even), so
            // every later step starts from at most four places.
            PrecioActualSinImpuesto = Math.Round(PrecioActualSinImpuesto,4);
            PrecioActualConImpuesto = Math.Round(PrecioActualConImpuesto,4);

            //Declaración de variables
            decimal cPrecioConImp = 0;
            string sParametroFormato = "";

            // Only 0 to 4 decimals have a format, and any other value rounds to 2. The truncation
            // branches pass DecimalesParaPrecioBase straight to TruncarImporte, so this fallback
            // does not apply there. Decimal fixed-point formatting rounds halves away from zero
            // (2.345 with F2 gives 2.35), unlike the Math.Round calls here, which round halves to
            // even.
            switch (DecimalesParaPrecioBase)
            {
                case 0:sParametroFormato = "F0";    break;
                case 1:sParametroFormato = "F1";    break;
                case 2:sParametroFormato = "F2";    break;
                case 3:sParametroFormato = "F3";    break;
                case 4:sParametroFormato = "F4";    break;
                default:sParametroFormato = "F2";    break;
            }

            cPrecioSinImpuesto = PrecioActualSinImpuesto;
            cPrecioConImpuesto = PrecioActualConImpuesto;
            cImpuestoPorImporte = ImpuestoActualEnImporte;

            //Cálculos
            if (BaseParaCalcularPrecio == 0)
            {
                //Base para calcular es sobre precios unitarios sin impuestos
                if (TruncarPrecio)
                    cPrecioSinImpuesto = TruncarImporte(cPrecioSinImpuesto, DecimalesParaPrecioBase);
                else
                    cPrecioSinImpuesto = Convert.ToDecimal(cPrecioSinImpuesto.ToString(sParametroFormato));

                // Only a positive amount counts as a direct tax. The percentages apply to the
                // price minus that amount, and the amount is then added back: (110 - 10) * 1.13 +
                // 10 = 123. A zero or negative amount takes the plain path below.
                if (cImpuestoPorImporte > 0)
                {
                    cPrecioConImp = cPrecioSinImpuesto - cImpuestoPorImporte;
                    // When IV1 is gravable and IV2 is set, the taxes compound; otherwise they add.
                    // For 100 at 13% and 10%, compounding gives 113 and then 124.30, while adding
                    // gives 123. Each step is rounded to four places.
                    if ((Impuesto1EsGravable == true) && (PorcentajeDeImpuesto2 != 0))
                    {
                        cPrecioConImp = Math.Round(cPrecioConImp * (1 + (PorcentajeDeImpuesto1 / 100)),4);
                        cPrecioConImp = Math.Round(cPrecioConImp * (1 + (PorcentajeDeImpuesto2 / 100)),4);
                    }
                    else
                        cPrecioConImp = Math.Round(cPrecioConImp * (1 + ((PorcentajeDeImpuesto1 + PorcentajeDeImpuesto2) / 100)),4);

                    cPrecioConImp = cPrecioConImp + cImpuestoPorImporte;
                    cPrecioConImpuesto = cPrecioConImp;
                }
                else
                {
                    cPrecioConImp = cPrecioSinImpuesto;
                    if ((Impuesto1EsGravable == true) && (PorcentajeDeImpuesto2 != 0))
                    {
                        cPrecioConImp = Math.Round(cPrecioConImp * (1 + (PorcentajeDeImpuesto1 / 100)),4);
                        cPrecioConImp = Math.Round(cPrecioConImp * (1 + (PorcentajeDeImpuesto2 / 100)),4);
                    }
                    else
                        cPrecioConImp = Math.Round(cPrecioConImp * (1 + ((PorcentajeDeImpuesto1 + PorcentajeDeImpuesto2) / 100)),4);

                    cPrecioConImpuesto = cPrecioConImp;
                }
            }
            else
            {
                // Cálculo sobre precios incluidos impuestos
                if (TruncarPrecio)
                    cPrecioConImpuesto = TruncarImporte(cPrecioConImpuesto, DecimalesParaPrecioBase);
                else
                    cPrecioConImpuesto = Convert.ToDecimal(cPrecioConImpuesto.ToString(sParametroFormato));
                // On the with-tax base, the direct amount is subtracted and re-added whatever its
                // sign. The percentages are removed in reverse order, IV2 before IV1, to undo the
                // compounding. Because each step is rounded, a round trip can differ in the fourth
                // decimal. Percentages summing to -100 would divide by zero.
                cPrecioSinImpuesto = cPrecioConImpuesto - cImpuestoPorImporte;
                if ((Impuesto1EsGravable == true) && (PorcentajeDeImpuesto2 != 0))
                {
                    cPrecioSinImpuesto = Math.Round(cPrecioSinImpuesto / (1 + (PorcentajeDeImpuesto2 / 100)),4);
                    cPrecioSinImpuesto = Math.Round(cPrecioSinImpuesto / (1 + (PorcentajeDeImpuesto1 / 100)),4);
                }
                else
                    cPrecioSinImpuesto = Math.Round(cPrecioSinImpuesto / (1 + ((PorcentajeDeImpuesto1 + PorcentajeDeImpuesto2) / 100)),4);

                cPrecioSinImpuesto = cPrecioSinImpuesto + cImpuestoPorImporte;
            }
        }

        /// <summary>
        /// Devuelve un valor Decimal truncado
        /// </summary>
        /// <param name="Importe">El importe que se va a truncar</param>
        /// <param name="Decimales">El número de Decimales para el truncamiento</param>
        /// <returns>Un valor decimal truncado</returns>
        public static decimal TruncarImporte(decimal Importe, byte Decimales)
        {
            // Math.Pow returns a double. Powers of ten up to 28 fit in decimal, but 29 or more
            // overflows in Convert.ToDecimal, and Importe times the power can also overflow for
            // large amounts.
            decimal cPotencia = Convert.ToDecimal(Math.Pow(10, Decimales));
            decimal cTruncado = 0;
            // Math.Truncate drops digits toward zero: with 2 decimals, 2.349 gives 2.34 and -2.349
            // gives -2.34.
            cTruncado = Math.Truncate(Importe * cPotencia) / cPotencia;
            return cTruncado;
        }

        /// <summary>
        /// Calcula un descuento sobre el precio unitario actual y recalcula y aplica las políticas de redondeo y cálculo de impuestos según la definición del artículo<br />
        /// Devuelve: 
        /// Verdadero
        /// </summary>
        /// <param name="CadenaDeConexion">Connection String para la conexión mysql</param>
        /// <param name="CodigoDeArticulo">El código del artículo</param>
        /// <param name="UnidadMovimiento">La unidad en la que se está vendiendo</param>
        /// <param name="PrecioActualSinImpuesto">El Precio Sin Impuesto</param>
        /// <param name="ImpuestoEnImporte">El Importe del Impuesto</param>
        /// <param name="PorcentajeDeDescuento">El descuento a aplicar sobre el precio unitario actual</param>
        /// <param name="ValidarCosto">¿Recalcula costo de artículo?. Falso si lo recibe desde afuera</param>
        /// <returns>Por referencia regresa el precio unitario sin impuestos con el descuento aplicado, y por propiedades el precio con o sin impuestos actualizado</returns>
        public Boolean PrecioDescuentoConImpuesto(string CadenaDeConexion, string CodigoDeArticulo, string UnidadMovimiento, ref decimal PrecioActualSinImpuesto, decimal ImpuestoEnImporte, decimal PorcentajeDeDescuento, bool ValidarCosto)
        {
            PrecioActualSinImpuesto = Math.Round(PrecioActualSinImpuesto,4);

            //Declaración de variables
            Boolean bElImpuestoEsGravable = false;
            decimal cPorcentajeImpuesto1 = 0;
            decimal cPorcentajeImpuesto2 = 0;
            int iMoneda = 1;

            decimal cPrecioConImp = 0;

            //Ejecución del proceso
            var artBuscar = new PS_Articulos.Articulo();
            artBuscar.DefinicionArticulo(CadenaDeConexion, ref CodigoDeArticulo);
            bElImpuestoEsGravable = artBuscar.Impuesto1Gravable;
            // These percentages come from the article definition. The final recalculation below
            // reads them again from tblImpuestos by code, so the final properties reflect the
            // table values.
            cPorcentajeImpuesto1 = artBuscar.PorcentajeImpuesto1;
            cPorcentajeImpuesto2 = artBuscar.PorcentajeImpuesto2;
            iMoneda = artBuscar.CodigoDeMoneda;

            // With a positive direct amount, the discount is taken off the with-tax price and then
            // backed out to the without-tax price. Otherwise it is taken off the without-tax price
            // before taxes: 100 with 10% off and 13% tax gives 90, then 101.70.
            if (ImpuestoEnImporte > 0)
            {
                cPrecioConImp = PrecioActualSinImpuesto - ImpuestoEnImporte;
                if ((bElImpuestoEsGravable == true) && (cPorcentajeImpuesto2 != 0))
                {
                    cPrecioConImp = cPrecioConImp*(1 + (cPorcentajeImpuesto1 / 100));
                    cPrecioConImp = cPrecioConImp*(1 + (cPorcentajeImpuesto2 / 100));
                }
                else
                    cPrecioConImp = cPrecioConImp*(1 + ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) / 100));

                cPrecioConImp = cPrecioConImp+ ImpuestoEnImporte;
                //Aplica impuestos
                cPrecioConImpuesto = cPrecioConImp;
                //Aplica descuentos y Calcula Precio Unitario
                cPrecioSinImpuesto = PrecioActualSinImpuesto;
                cPrecioConImpuesto = cPrecioConImpuesto - cPrecioConImpuesto * (PorcentajeDeDescuento / 100);
                cPrecioSinImpuesto = cPrecioConImpuesto - ImpuestoEnImporte;

                // The back-out is skipped when the percentages sum to zero or less.
                if ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) > 0)
                {
                    if ((bElImpuestoEsGravable == true) && (cPorcentajeImpuesto2 != 0))
                    {
                        cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + (cPorcentajeImpuesto2 / 100));
                        cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + (cPorcentajeImpuesto1 / 100));
                    }
                    else
                        cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) / 100));
                }
                cPrecioSinImpuesto = cPrecioSinImpuesto + ImpuestoEnImporte;
                PrecioActualSinImpuesto = cPrecioSinImpuesto;
            }
            else
            {
                //Aplica descuentos y Calcula Precio Unitario
                PrecioActualSinImpuesto = PrecioActualSinImpuesto - (PrecioActualSinImpuesto * (PorcentajeDeDescuento / 100));
                cPrecioConImp = PrecioActualSinImpuesto; 
                if ((bElImpuestoEsGravable == true) && (cPorcentajeImpuesto2 != 0))
                {
                    cPrecioConImp = cPrecioConImp*(1 + (cPorcentajeImpuesto1 / 100));
                    cPrecioConImp = cPrecioConImp*(1 + (cPorcentajeImpuesto2 / 100));
                }
                else
                    cPrecioConImp = cPrecioConImp*(1 + ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) / 100));

                //Aplica impuestos
                cPrecioConImpuesto = cPrecioConImp;
                cPrecioSinImpuesto = PrecioActualSinImpuesto;
            }

            // The cost lookup only sets CostoArticulo and has no effect on the prices.
            if (ValidarCosto == true)
            {
                CostoDelArticulo(CadenaDeConexion, CodigoDeArticulo, UnidadMovimiento, iMoneda);
            }

            // The properties end up rounded by policy, while the ref argument keeps the unrounded
            // discounted price.
            RecalcularPrecioPorParametros(CadenaDeConexion, CodigoDeArticulo, cPrecioSinImpuesto, cPrecioConImpuesto, ImpuestoEnImporte);
            return true;
        }

        /// <summary>
        /// Toma el valor actual del precio unitario sin impuestos y establece un nuevo precio con impuestos, con este nuevo valor recalcula el 
        /// precio sin impuestos y aplica las políticas de redondeo y cálculo de impuestos según la definición del artículo<br />
        /// Devuelve: 
        /// Falso si el usuario no puede autorizar el nuevo precio o Verdadero en otro caso
        /// </summary>
        /// <param name="CadenaDeConexion">Connection String para la conexión mysql</param>
        /// <param name="CodigoDeUsuario">El usuario que autoriza el nuevo precio (Opcional como vacío)</param>
        /// <param name="CodigoDeArticulo">El código del artículo</param>
        /// <param name="UnidadMovimiento">La unidad en la que se está vendiendo</param>
        /// <param name="PrecioActualSinImpuesto">El Precio Sin Impuesto</param>
        /// <param name="ImpuestoEnImporte">El Importe del Impuesto</param>
        /// <param name="PrecioNuevoConImpuesto">El nuevo precio unitario con impuestos</param>  
        /// <param name="ValidarDescuento">¿Valida descuentos?. Falso si lo recibe desde afuera</param>
        /// <param name="ValidarCosto">¿Recalcula costo de artículo?. Falso si lo recibe desde afuera</param>
        /// <returns>Falso si el usuario no puede autorizar el nuevo precio o Verdadero en otro caso</returns>
        public Boolean PrecioModificadoConImpuesto(string CadenaDeConexion, string CodigoDeUsuario, string CodigoDeArticulo, string UnidadMovimiento, decimal PrecioActualSinImpuesto, decimal ImpuestoEnImporte, decimal PrecioNuevoConImpuesto, bool ValidarDescuento, bool ValidarCosto)
        {
            //Declaración de variables
            Boolean bResultado = false;
            Boolean bElImpuestoEsGravable = false;
            decimal cPorcentajeImpuesto1 = 0;
            decimal cPorcentajeImpuesto2 = 0;
            int iMoneda = 0;
            decimal cTipoDeCambioArticulo = 0;

            decimal cPrecioSinImp = 0;

            //Ejecución del proceso
            var artBuscar = new PS_Articulos.Articulo();
            artBuscar.DefinicionArticulo(CadenaDeConexion, ref CodigoDeArticulo);
            bElImpuestoEsGravable = artBuscar.Impuesto1Gravable;
            cPorcentajeImpuesto1 = artBuscar.PorcentajeImpuesto1;
            cPorcentajeImpuesto2 = artBuscar.PorcentajeImpuesto2;
            iMoneda = artBuscar.CodigoDeMoneda;
            cTipoDeCambioArticulo = artBuscar.TipoDeCambio;

            // The typed price is converted with the article's exchange rate before any tax is
            // backed out: 10 at a rate of 500 becomes 5000. A rate of 0 makes every derived price
            // 0.
            PrecioNuevoConImpuesto = PrecioNuevoConImpuesto * cTipoDeCambioArticulo;

            cPrecioSinImp = PrecioNuevoConImpuesto - ImpuestoEnImporte;

            if ((bElImpuestoEsGravable == true) && (cPorcentajeImpuesto2 != 0))
            {
                cPrecioSinImp = cPrecioSinImp / (1 + (cPorcentajeImpuesto2 / 100));
                cPrecioSinImp = cPrecioSinImp / (1 + (cPorcentajeImpuesto1 / 100));
            }
            else
                cPrecioSinImp = cPrecioSinImp / (1 + ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) / 100));
            cPrecioSinImpuesto = cPrecioSinImp + ImpuestoEnImporte;
            cPrecioConImpuesto = Convert.ToDecimal( PrecioNuevoConImpuesto.ToString("F4"));

            bResultado = true;
            if (ValidarDescuento==true)
            {
                // PrecioActualSinImpuesto is compared as passed, while cPrecioSinImpuesto already
                // carries the exchange-rate conversion, so both must be in the same currency for
                // the check to mean anything. On rejection, the price properties already hold the
                // new values, and no rounding policy is applied.
                bResultado = ValidarCambioDePrecios(CadenaDeConexion, CodigoDeUsuario, PrecioActualSinImpuesto, cPrecioSinImpuesto);
            }

            if ((bResultado == true) && (ValidarCosto == true))
            {
                CostoDelArticulo(CadenaDeConexion, CodigoDeArticulo, UnidadMovimiento, iMoneda);
            }

            if (bResultado == true)
            {
                RecalcularPrecioPorParametros(CadenaDeConexion, CodigoDeArticulo, cPrecioSinImpuesto, cPrecioConImpuesto, ImpuestoEnImporte);
            }

            return bResultado;
        }

        /// <summary>
        /// Devuelve el precio de un artículo de acuerdo a sus parámetros, el Precio Nuevo  sin impuesto deseado e indicando el importe del impuesto<br />
        /// </summary>
        /// <param name="CadenaDeConexion">Connection String para la conexión mysql</param>
        /// <param name="CodigoDeArticulo">El código del artículo</param>
        /// <param name="PrecioNuevoSinImpuestos">El nuevo precio unitario sin impuestos</param>
        /// <param name="ImpuestoEnImporte">El Importe del Impuesto</param>
        /// <returns>El precio unitario con impuestos; por propiedades el precio sin impuestos y el importe calculado</returns>
        public decimal CalcularPrecioConImpuesto(string CadenaDeConexion, string CodigoDeArticulo, decimal PrecioNuevoSinImpuestos, decimal ImpuestoEnImporte)
        {
            //Declaración de variables
            Boolean bElImpuestoEsGravable = false;
            decimal cPorcentajeImpuesto1 = 0;
            decimal cPorcentajeImpuesto2 = 0;

            decimal cPrecioConImp = 0;

            //Ejecución del proceso
            var artBuscar = new PS_Articulos.Articulo();
            artBuscar.DefinicionArticulo(CadenaDeConexion, ref CodigoDeArticulo);
            bElImpuestoEsGravable = artBuscar.Impuesto1Gravable;
            cPorcentajeImpuesto1 = artBuscar.PorcentajeImpuesto1;
            cPorcentajeImpuesto2 = artBuscar.PorcentajeImpuesto2;

            if (ImpuestoEnImporte > 0)
            {
                cPrecioConImp = PrecioNuevoSinImpuestos - ImpuestoEnImporte;
                if ((bElImpuestoEsGravable == true) && (cPorcentajeImpuesto2 != 0))
                {
                    cPrecioConImp = cPrecioConImp*(1 + (cPorcentajeImpuesto1 / 100));
                    cPrecioConImp = cPrecioConImp*(1 + (cPorcentajeImpuesto2 / 100));
                }
                else
                    cPrecioConImp = cPrecioConImp*(1 + ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) / 100));

                cPrecioConImp = cPrecioConImp + ImpuestoEnImporte;
                //Aplica impuestos
                cPrecioConImpuesto = cPrecioConImp;
                //Calcula Precio Unitario
                cPrecioSinImpuesto = PrecioNuevoSinImpuestos;
                cPrecioSinImpuesto = cPrecioConImpuesto - ImpuestoEnImporte;

                if ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) > 0)
                {
                    if ((bElImpuestoEsGravable == true) && (cPorcentajeImpuesto2 != 0))
                    {
                        cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + (cPorcentajeImpuesto2 / 100));
                        cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + (cPorcentajeImpuesto1 / 100));
                    }
                    else
                        cPrecioSinImpuesto = cPrecioSinImpuesto / (1 + ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) / 100));
                }
                cPrecioSinImpuesto = cPrecioSinImpuesto + ImpuestoEnImporte;
            }
            else
            {
                //Calcula Precio Unitario
                cPrecioConImp = PrecioNuevoSinImpuestos;
                if ((bElImpuestoEsGravable == true) && (cPorcentajeImpuesto2 != 0))
                {
                    cPrecioConImp = cPrecioConImp*(1 + (cPorcentajeImpuesto1 / 100));
                    cPrecioConImp = cPrecioConImp*(1 + (cPorcentajeImpuesto2 / 100));
                }
                else
                    cPrecioConImp = cPrecioConImp*(1 + ((cPorcentajeImpuesto1 + cPorcentajeImpuesto2) / 100));

                //Aplica impuestos
                cPrecioConImpuesto = cPrecioConImp;
                cPrecioSinImpuesto = PrecioNuevoSinImpuestos;
            }

            RecalcularPrecioPorParametros(CadenaDeConexion, CodigoDeArticulo, cPrecioSinImpuesto, cPrecioConImpuesto, ImpuestoEnImporte);
            // Returns the value after the rounding policy, not the one computed above.
            return cPrecioConImpuesto;
        }

        private void CalcularPreciosRecepcionPorUnidad(string CadenaDeConexion, ref string[,] ArregloArticulos)
        {
        }

        #endregion
        #region "Manejo de utilitarios"
        private Boolean ValidarCambioDePrecios(string CadenaDeConexion, string CodigoDeUsuario, decimal PrecioActual, decimal PrecioNuevo)
        {
            Boolean bResultado = true;
            // Only reductions need authorization; an equal or higher price always passes. A
            // passing check never clears MensajeDevuelto, so the message is meaningful only after
            // a false result.
            if (PrecioNuevo < PrecioActual)
            {
                JaldaRex.Conexiones.Conexion(CadenaDeConexion);
                DataTable dtbUsuario = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT MAX_DES FROM tblUsuarios WHERE COD_USU='" + MySqlHelper.EscapeString(CodigoDeUsuario ?? "") + "';");
                if (dtbUsuario.Rows.Count != 0)
                {
                    decimal cPorcentajeMaximoPermitido = 0;
                    cPorcentajeMaximoPermitido = Convert.ToDecimal(dtbUsuario.Rows[0]["MAX_DES"].ToString());
                    // A MAX_DES of zero or less forbids any reduction, and a missing user row
                    // rejects it as well.
                    if (cPorcentajeMaximoPermitido > 0)
                    {
                        // The lowest allowed price is the current one minus MAX_DES percent, with
                        // both sides rounded to two places. With 100 and 15%, 85.00 passes and
                        // 84.99 is rejected.
                        if ((Math.Round(PrecioActual - (PrecioActual * (cPorcentajeMaximoPermitido / 100)), 2)) > (Math.Round(PrecioNuevo, 2)))
                        {
                            sMensajeDevuelto = "El descuento es mayor al permitido";
                            bResultado = false;
                        }
                    }
                    else
                    {
                        sMensajeDevuelto = "El usuario no puede otorgar descuentos";
                        bResultado = false;
                    }
                }
                else
                {
                    sMensajeDevuelto = "No se encontró el usuario o la contraseña es incorrecta";
                    bResultado = false;
                }

                dtbUsuario.Clear();
                dtbUsuario.Dispose();

            }
            return bResultado;
        }
        private void CostoDelArticulo(string CadenaDeConexion, string CodigoDeArticulo, string Unidad, int Moneda)
        {
            DataTable dtbDatos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT COS_UCO FROM tblUndCosPreArt WHERE (COD1_ART='"+MySqlHelper.EscapeString(CodigoDeArticulo ?? "")+"' AND COD_UND='"+MySqlHelper.EscapeString(Unidad ?? "")+"');");
            // Only the first cost row for the article and unit is used; with none, the cost is 0.
            if (dtbDatos.Rows.Count != 0)
            {
                cCostoArticulo = Convert.ToDecimal(dtbDatos.Rows[0]["COS_UCO"].ToString() );
            }
            else
            {
                cCostoArticulo = 0;
            }
            dtbDatos.Clear();
            dtbDatos = JaldaRex.Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT TIP_CAM FROM tblMonedas WHERE COD_MON=" + Moneda + ";");
            if (dtbDatos.Rows.Count != 0)
            {
                // The cost is converted with the currency's TIP_CAM, so 2 at 500 gives 1000. If
                // the currency has no row, the cost stays unconverted.
                cCostoArticulo = cCostoArticulo * Convert.ToDecimal(dtbDatos.Rows[0]["TIP_CAM"].ToString());
            }
            dtbDatos.Clear();

            dtbDatos.Dispose();

        }
        #endregion
    }
}
