/*
 * Backs a warehouse goods-receipt client with service methods that check the database link, sign
 * users in, list warehouses and item units, look up an item, and record a stock entry, each
 * answering with a JSON object that carries Estatus and Mensaje. Every method opens its own
 * clsBaseDatos and builds SQL by concatenation, passing text values through TextoSql.
 * EntradaAlmacen reserves folios through Foliaciones, inserts a header, then writes detail, cost,
 * average-cost, stock and price rows for each item. Price recalculation runs through instance
 * fields: CalculaPrecios_Impuestos stores tax state and calls RecalcularPrecioPorParametros, whose
 * results EntradaAlmacen reads back from the fields right after the call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.ServiceModel;
using PS_Articulos;
using PS_ControlPrecios;
using DalriRio;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using clsBaseDatos = JaldaRex.Conexiones;

public class WSEntradaAlmacen : IWSEntradaAlmacen
{
    /// <summary>
    /// Instance fields hold tax and price state for the item currently being priced; they keep
    /// their values between calls, so each one reflects the last item processed.
    /// </summary>
    private bool bImpuestoGravable;
    private bool bArticuloGeneraPuntos;
    private bool bImpuesto1EsIntegrado;
    private bool bImpuesto2EsIntegrado;

	private byte iPromocionCantidad1;
	private byte iPromocionCantidad2;

	private int iCodigoMonedaArticulo;
    private int iCodigoImpuesto1;
    private int iCodigoImpuesto2;
    private int iPrecioEnPuntos;
    private String sCodigo1Articulo = "";
    private String sDescripcion1Articulo = "";
    private String sUnidadActual = "";
    private String sCodigoOferta = "";
    private string sCadenaDeConexion = "";

    private decimal cCantidadArticulo;
    private decimal cPrecioAntesOferta;
    /// <summary>
    /// Both prices are set by RecalcularPrecioPorParametros; EntradaAlmacen reads
    /// cPrecioSinImpuesto right after CalculaPrecios_Impuestos returns, so that call must come
    /// first for each row.
    /// </summary>
    private decimal cPrecioConImpuesto;
    private decimal cPrecioSinImpuesto;
    /// <summary>
    /// Fixed tax amount per unit (IMPTO_IMP), subtracted before rates are applied and added back
    /// afterwards; both pricing methods overwrite it.
    /// </summary>
    private decimal cImpuestoPorImporte;
    private decimal cDescuentoAplicado;
    private decimal cDescuentoDelCliente;
    private decimal cPorcentajeImpuesto1;
    private decimal cPorcentajeImpuesto2;
    /// <summary>
    /// Tax amounts from the last CalculaPrecios_Impuestos run, rounded to four decimals; they are
    /// reset to zero at the start of each run.
    /// </summary>
    private decimal cImpuestoRegistrado1;
    private decimal cImpuestoRegistrado2;
    private decimal cTipoDeCambioArticulo;
    private decimal cCostoPromedio;
    private decimal cCantidadPorVolumen;

    public WSEntradaAlmacen()
    {
    }

    /// <summary>
    /// Método para validar la conexíón
    /// </summary>
    /// <returns>Regresa Json {Estatus 0 = Success}</returns>
    public string TestConexion()
    {

        // Sends one query only to see whether the database answers; the rows are not read, so
        // Estatus is 0 whenever the query does not throw and 1 otherwise.
        clsBaseDatos clsBD = new clsBaseDatos();
        DataTable dtTableStatusBD = new DataTable();
        // Asigna variables JSON
        clsClases.clsLista objLista = new clsClases.clsLista();
        string sJSONClsLista = ""; // iniializar para la clase clsLista
        string sMenError = "";
        int iCodError = 0;

        try
        {
            dtTableStatusBD = clsBD.datatableBD("SELECT * FROM tblVersion;");
        }
        catch (Exception ex)
        {
            iCodError = 1;
            sMenError = "No se pudo obtener la información.";
        }
        finally
        {
            // Llena el objeto 
            objLista.Estatus = iCodError;
            objLista.Mensaje = sMenError;
            // serializa objeto de respuesta
            sJSONClsLista = JsonConvert.SerializeObject(objLista, Formatting.None);
        }

        return sJSONClsLista;
    }

    /// <summary>
    /// Resolves the code received in cod_art in three steps: as a unit barcode, then as a main item
    /// code, then as an extra code. It then checks that the item has a stock row in the requested
    /// warehouse and returns base-unit cost, price and description. Status codes are 0 found, 1
    /// exception, 2 not found, 3 not in warehouse.
    /// </summary>
    public String ConsultaArticulo(string Json)
    {
        clsBaseDatos clsBD = new clsBaseDatos();
        clsClases.clsDatosConsultaArticulo ObjConsulta = new clsClases.clsDatosConsultaArticulo();
        string sJSONclsVerifica = "";
        string nuevoCodigoArticulo = "";
        string CodigoArticulo = "";
        string CodigoBarras = "";
        string sMenError = "";
        decimal costo = 0;
        int iCodError = 0;

        DataTable dtbl = new DataTable();
        DataTable dtblCodigoBarras = new DataTable();
        try
        {
            ObjConsulta = JsonConvert.DeserializeObject<clsClases.clsDatosConsultaArticulo>(Json);
            CodigoBarras = ObjConsulta.cod_art;
            CodigoArticulo = CodigoBarras;
            nuevoCodigoArticulo = CodigoArticulo;

            // A match in the unit table gives the main code through COD1_ART, so later queries use
            // nuevoCodigoArticulo rather than the barcode that was sent.
            dtblCodigoBarras = clsBD.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD_BARRAS = '"+TextoSql(CodigoBarras)+"'");
            if (dtblCodigoBarras.Rows.Count > 0)
            {
                nuevoCodigoArticulo = dtblCodigoBarras.Rows[0]["COD1_ART"].ToString();
                dtbl = clsBD.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = '" + TextoSql(nuevoCodigoArticulo) + "'");
            }
            else
            {
                // When the code is a main item code, nuevoCodigoArticulo keeps the input value,
                // which the warehouse and unit queries below rely on.
                dtbl = clsBD.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = '" + TextoSql(CodigoBarras) + "'");
                if (dtbl.Rows.Count == 0)
                {
                    // An empty result means no extra code matched, so dtbl stays empty and the
                    // reply becomes status 2.
                    nuevoCodigoArticulo = clsBD.stringValor("SELECT COD_ART FROM tblCodArticuloExtra WHERe CODART_EXTRA = '" + TextoSql(CodigoBarras) + "';");
                    if (nuevoCodigoArticulo.Length > 0)
                    {
                        CodigoBarras = nuevoCodigoArticulo;
                        dtbl = clsBD.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = '" + TextoSql(nuevoCodigoArticulo) + "'");
                    }
                }
            }

        }
        catch (Exception ex)
        {
            iCodError = 1;
            sMenError = ex.Message;
        }
        finally
        {
            clsClases.clsVerifica clsVerificaObj = new clsClases.clsVerifica();
            clsVerificaObj.Estatus = iCodError;
            clsVerificaObj.Mensaje = sMenError;
            clsClases.clsArticulo clsArticuloObj = new clsClases.clsArticulo();

            // The reply is built in finally, so if the lookup throws before dtbl has rows, this
            // branch replaces status 1 and the exception text with status 2 and its own message.
            if (dtbl.Rows.Count > 0)
            {
                // Only the presence of a row for this item and warehouse is checked; the stored
                // warehouse quantity is neither read nor compared.
                string extra = clsBD.stringValor("SELECT COUNT(*) FROM tblExiPorAlmacen WHERE COD1_ART= '" + TextoSql(nuevoCodigoArticulo) + "' AND COD_ALM = '" + TextoSql(ObjConsulta.cod_alm) + "'");
                if (extra != "0")
                {
                    // Every catalog row writes into the same clsArticuloObj, so with more than one
                    // matching row only the last one is returned.
                    foreach (DataRow dr in dtbl.Rows)
                    {
                        // Llena el objeto Articulo
                        DataTable dtblUnidadBase = clsBD.datatableBD("SELECT * FROM tblUndCosPreArt WHERE  COD1_ART = '" + TextoSql(nuevoCodigoArticulo) + "' AND EQV_UND = 1;");
                        // The item needs a unit row with EQV_UND = 1, because Rows[0] is read
                        // without a count check. Cost falls back while zero: replacement cost,
                        // then last purchase cost, then average; for example COS_REP 0 and COS_UCO
                        // 12.5 gives 12.5.
                        costo = Convert.ToDecimal(dtblUnidadBase.Rows[0]["COS_REP"].ToString());
                        if (costo == 0)
                        {
                            costo = Convert.ToDecimal(dtblUnidadBase.Rows[0]["COS_UCO"].ToString());
                            if (costo == 0)
                            {
                                costo = Convert.ToDecimal(dtblUnidadBase.Rows[0]["COS_PRO"].ToString());
                            }
                        }

                        clsArticuloObj.unidad = dtblUnidadBase.Rows[0]["COD_UND"].ToString();
                        // Quantity comes from the catalog's overall EXI_ACT, not from the
                        // per-warehouse row checked above.
                        clsArticuloObj.cantidad = dr["EXI_ACT"].ToString();
                        clsArticuloObj.cod_art = dr["COD1_ART"].ToString();
                        clsArticuloObj.desc = dr["DES1_ART"].ToString();
                        // The "N" format follows the server culture, with group separators and two
                        // decimals, so 1234.5 becomes "1,234.50" under an English culture.
                        clsArticuloObj.costo = costo.ToString("N");
                        clsArticuloObj.pre_uni = (Convert.ToDecimal(dtblUnidadBase.Rows[0]["PRE_IVA"].ToString())).ToString("N");
                    }

                }
                else
                {
                    // No hay existencia en el alamcen,
                    clsVerificaObj.Estatus = 3;
                    clsVerificaObj.Mensaje = "Artículo no pertenece al almacén.";
                }

            }
            else
            {
                clsVerificaObj.Estatus = 2;
                clsVerificaObj.Mensaje = "Artículo no encontrado.";
            }


            clsVerificaObj.Articulo = clsArticuloObj;

            // serializa objeto de respuesta
            sJSONclsVerifica = JsonConvert.SerializeObject(clsVerificaObj, Formatting.None);
        }

        // Regresa json de respuesta
        return sJSONclsVerifica;
    }


    /// <summary>
    /// Método para login
    /// </summary>
    /// <param name="usuario">Código Usuario</param>
    /// <param name="password">Contraseña</param>
    /// <returns>Regresa Json Estatus 0=OK</returns>
    public string Login(string usuario,string password)
    {
        // Reply codes: 0 signed in, 1 unknown user, 2 wrong password, 3 inactive user or no menu
        // access, 9999 any exception.
        clsBaseDatos clsBD = new clsBaseDatos();

        // Asigna regreso json
        String sJSONclsVerifica = "";
        String sPasswordEncode = "";
        int iCodError = 0;
        string sMenError = "";
        bool isLogin = false;
        DataTable dtbl = new DataTable();
        String cQryUsuarios = "SELECT * FROM tblusuarios WHERE COD_USU ='" + TextoSql(usuario) + "'";
        try
        {
            dtbl = clsBD.datatableBD(cQryUsuarios);

            // Users whose ESTATUS is 9 go to the final else branch as inactive, and their password
            // is never checked.
            if (dtbl.Rows.Count == 0)
            {
                // usuario no existe.
                iCodError = 1;
                sMenError = "El usuario no existe.";
                isLogin = false;
            }
            else if (Convert.ToInt32(dtbl.Rows[0]["ESTATUS"]) != 9)
            {
                // The password is encrypted and Base64-encoded the same way it was stored, then
                // compared as an exact string with PASS1_USU. An encryption failure yields null,
                // which makes Convert.ToBase64String throw and ends in code 9999.
                sPasswordEncode = Base64Encode(password);
                if (dtbl.Rows[0]["PASS1_USU"].ToString() != sPasswordEncode)
                {
                    iCodError = 2;
                    sMenError = "Contraseña incorrecta.";
                    isLogin = false;
                }
                else
                {
                    // Profile 0 is let in directly; any other profile needs the mnuAlmES menu
                    // entry at order 61 in tblMenusPV.
                    if (Convert.ToInt32(dtbl.Rows[0]["TIP_USU"]) == 0)
                    {
                        iCodError = 0;
                        sMenError = "";
                        isLogin = true;
                    }
                    else
                    {
                        cQryUsuarios = " SELECT COUNT(*) FROM tblMenusPV WHERE COD_USUARIO = '" +
                                    TextoSql(usuario) + "' AND ORDEN_MENU = 61 AND NOMBRE_OPCION = 'mnuAlmES'";
                        string extra = clsBD.stringValor(cQryUsuarios);
                        // The count comes back as text, so an empty string or "0" both mean that
                        // no menu entry exists.
                        if (extra.Length > 0 && extra!="0")
                        {
                            iCodError = 0;
                            sMenError = "";
                            isLogin = true;
                        }
                        else
                        {
                            iCodError = 3;
                            sMenError = "El usuario no tiene acceso a la aplicación.";
                            isLogin = false;
                        }

                    }
                }
            }
            else
            {
                iCodError = 3;
                sMenError = "El usuario no está activo.";
                isLogin = false;
            }

        }
        catch (Exception ex)
        {
            isLogin = false;
            iCodError = 9999;
            sMenError = ex.Message;
        }
        finally
        {
            clsClases.clsVerificaUsuario clsVerificaObj = new clsClases.clsVerificaUsuario();
            // Llena el objeto 
            clsVerificaObj.Estatus = iCodError;
            clsVerificaObj.Mensaje = sMenError;
            // User data is added only on success, so dtbl is known to have a row here; the profile
            // code is inserted into the query without quotes as a number.
            if (isLogin)
            {
                //Si es login true, agregar objeto usuario
                clsClases.clsDatosUsuarios clsDatosUsuario = new clsClases.clsDatosUsuarios();
                clsDatosUsuario.Nombre = dtbl.Rows[0]["NOM_USU"].ToString();
                clsDatosUsuario.Tipo = dtbl.Rows[0]["TIP_USU"].ToString();
                clsDatosUsuario.TipoDescripcion = clsBD.stringValor("SELECT DES_PERFIL FROM tblPerfiles WHERE COD_PERFIL = " + dtbl.Rows[0]["TIP_USU"].ToString() + ";");
                clsDatosUsuario.Codigo_Usuario = usuario;

                // Asigna datos usuario
                clsVerificaObj.Usuario = clsDatosUsuario;
            }
            // serializa objeto de respuesta
            sJSONclsVerifica = JsonConvert.SerializeObject(clsVerificaObj, Formatting.None);
        }

        // Regresa json de respuesta
        return sJSONclsVerifica;
    }

    //Metodo para codificar en Base64
    private string Base64Encode(string str)
    {
        // BD mySQL
        return Convert.ToBase64String(Encrypt(str));
    }

    /// <summary>
    /// Encodes the text as UTF-8 and encrypts it with the fixed key text. The same input always
    /// gives the same bytes, which is what makes the equality check in Login work.
    /// </summary>
    private byte[] Encrypt(string data)
    {
        byte[] dataEncrypt = Encrypt(Encoding.UTF8.GetBytes(data), "CLAVE_DE_CIFRADO_PLACEHOLDER");
        return dataEncrypt;
    }

    /// <summary>
    /// Derives a TripleDES key and IV from the SHA-512 digest of the key text, encrypts the data
    /// with the provider's default mode and padding, and returns null on any exception.
    /// </summary>
    private byte[] Encrypt(byte[] data, string keyRSA)
    {

        byte[] outPut;

        SHA512Managed hashMaster = new SHA512Managed();
        byte[] hashKey = null;
        CryptoStream objEncStream = null;

        byte[] ivRaw = new byte[8];
        byte[] dataEnc = data;

        try
        {
            TripleDES objTDE = System.Security.Cryptography.TripleDES.Create();

            // SHA-512 gives 64 bytes; with the default 192-bit TripleDES key size, bytes 0 to 23
            // become the key.
            hashKey = hashMaster.ComputeHash(Encoding.ASCII.GetBytes(keyRSA));
            hashMaster.Clear();

            byte[] key = new byte[(objTDE.KeySize / 8)];

            for (int i = 0; i < ((objTDE.KeySize / 8)); i++)
            {
                key[i] = hashKey[i];
            }

            // The IV reuses digest bytes 1 to 8, which overlap the key bytes; changing either
            // slice changes every stored password value.
            for (int i = 0; i < 8; i++)
            {
                ivRaw[i] = hashKey[(i + 1)];
            }

            objTDE.Key = key;
            objTDE.IV = ivRaw;

            MemoryStream objStream = new MemoryStream();
            objEncStream = new CryptoStream(objStream, objTDE.CreateEncryptor(), CryptoStreamMode.Write);
            objEncStream.Write(dataEnc, 0, dataEnc.Length);
            // FlushFinalBlock writes the last padded block; without it the output would be missing
            // its final bytes and would no longer match the stored values.
            objEncStream.FlushFinalBlock();

            objEncStream.Close();

            // MemoryStream.ToArray still returns the buffer after the stream has been closed
            // through the CryptoStream.
            outPut = objStream.ToArray();
        }
        catch (Exception ex)
        {
            outPut = null;
        }

        return outPut;
    }

    // Escapa un valor de texto para incluirlo en una consulta SQL
    private static string TextoSql(string valor)
    {
        // Null becomes an empty string, and MySqlHelper.EscapeString escapes quotes and
        // backslashes; callers still wrap the result in single quotes themselves.
        return valor == null ? "" : MySqlHelper.EscapeString(valor);
    }


    /// <summary>
    /// Retorna la lista de almacenes existentes
    /// </summary>
    /// <returns>Lista de almacenes.</returns>
    public string ListaAlmacenes()
    {
        // Returns every warehouse code and description. An empty table gives status 2, and because
        // that test runs in finally, it also replaces status 1 when the query throws.
        clsBaseDatos clsBD = new clsBaseDatos();
        DataTable Dtbl = new DataTable();
        // Asigna variables JSON
        string sJSONClsLista = ""; // iniializar para la clase clsLista
        string sMenError = "";
        int iCodError = 0;

        try
        {
            //Consulta lista de almacenes disponibles
            Dtbl = clsBD.datatableBD(@" SELECT COD_ALM, DES_ALM 
                                       FROM tblCatAlmacenes;");

        }
        catch (Exception ex)
        {
            iCodError = 1;
            sMenError = ex.Message;
        }
        finally
        {
            // Creamos una lsita vacia....
            List<clsClases.clsAlmacen> lstAlmacen = new List<clsClases.clsAlmacen>();
            // Verificamos si hay al menos un elemento.
            if (Dtbl.Rows.Count > 0)
            {
                //Creamos un ciclo para recorrer cada fila, y llenar la lista.
                foreach (DataRow Dr in Dtbl.Rows)
                {
                    // One clsAlmacen is built per row, in the order the database returns them.
                    clsClases.clsAlmacen Almacen = new clsClases.clsAlmacen();
                    Almacen.cod_alm = Dr["COD_ALM"].ToString();
                    Almacen.desc = Dr["DES_ALM"].ToString();
                    // Agregamos a la lista el almacén.
                    lstAlmacen.Add(Almacen);
                }
            }
            else
            {
                // Regresamos un error, por que no devolvio ninguna fila.
                iCodError = 2;
                sMenError = "No existen almacenes.";
            }

            // Llena el objeto 
            clsClases.clsListaAlmacenes objListaAlmacenes = new clsClases.clsListaAlmacenes();
            objListaAlmacenes.Estatus = iCodError;
            objListaAlmacenes.Mensaje = sMenError;
            // Enviamos la lista con nuestros elementos.
            objListaAlmacenes.Almacen = lstAlmacen;
            // serializa objeto de respuesta
            sJSONClsLista = JsonConvert.SerializeObject(objListaAlmacenes, Formatting.None);
        }

        return sJSONClsLista;
    }

    /// <summary>
    /// Retorna la lista de unidades de un artículo
    /// </summary>
    /// <param name="articulo">Código del artículo</param>
    /// <returns>Lista de unidades del articulo.</returns>
    public string ListaUnidadesArt(string articulo)
    {

        // Lists an item's units joined to their descriptions. The inner join drops units missing
        // from tblCatUnidades, and an empty list still comes back with Estatus 0, since there is
        // no not-found status here.
        clsBaseDatos clsBD = new clsBaseDatos();
        DataTable Dtbl = new DataTable();
        // Asigna variables JSON
        string sJSONClsLista = ""; // iniializar para la clase clsLista
        string sMenError = "";
        int iCodError = 0;

        try
        {
            string mqry = "SELECT a.COD_UND, a.EQV_UND, b.DES_UND FROM tblUndCosPreArt " +
                         " as a INNER JOIN tblCatUnidades as b ON a.COD_UND = b.COD_UND " +
                         "WHERE a.COD1_ART = '" + TextoSql(articulo) + "'; ";

            Dtbl = clsBD.datatableBD(mqry);

        }
        catch (Exception ex)
        {
            iCodError = 1;
            sMenError = ex.Message;
        }
        finally
        {
            // Creamos una lsita vacia....
            List<clsClases.clsUnidades> lstUnidades = new List<clsClases.clsUnidades>();
                //Creamos un ciclo para recorrer cada fila, y llenar la lista.
                foreach (DataRow Dr in Dtbl.Rows)
                {
                    // EQV_UND is sent as text, as the database returns it; the base unit has
                    // equivalence 1.
                    clsClases.clsUnidades Unidad = new clsClases.clsUnidades();
                    Unidad.cod_und = Dr["COD_UND"].ToString();
                    Unidad.desc = Dr["DES_UND"].ToString();
                    Unidad.equivalencia =  Dr["EQV_UND"].ToString();
                    // Agregamos a la lista la unidad.
                    lstUnidades.Add(Unidad);
                }

            // Llena el objeto 
            clsClases.clsListaUnidades objListaUnidades = new clsClases.clsListaUnidades();
            objListaUnidades.Estatus = iCodError;
            objListaUnidades.Mensaje = sMenError;
            // Enviamos la lista con nuestros elementos.
            objListaUnidades.Lista = lstUnidades;
            // serializa objeto de respuesta
            sJSONClsLista = JsonConvert.SerializeObject(objListaUnidades, Formatting.None);
        }

        return sJSONClsLista;
    }


    /// <summary>
    /// Records a warehouse entry from the JSON: reserves concept and general folios and inserts the
    /// header, then for each item writes detail and cost rows, the daily average cost, stock
    /// increases and prices, and finally updates the header totals. Deserialization runs outside
    /// any try, so bad JSON throws instead of returning a status. On success Mensaje carries the
    /// new folio.
    /// </summary>
    public string EntradaAlmacen(string Json)
    {
        clsBaseDatos clsBD = new clsBaseDatos();
        clsClases.clsEntradaAlmacen clsEntr = new clsClases.clsEntradaAlmacen();
        // Asigna regreso json
        String sJSONclsVerifica = "";
        string sMenError = "";
        int iCodError = 0;
        Boolean Inserta = false;
        String consulta = "";

        //Consulta variables
        String Entrada_Fecha = DateTime.Now.ToString("yyyyMMdd");
        // Movement and registration dates share the same yyyyMMdd text, and the time uses
        // HH:mm:ss.
        String Entrada_Fechareg = DateTime.Now.ToString("yyyyMMdd");
        String Entrada_Hora = DateTime.Now.ToString("HH:mm:ss");
        //Variables de cabecera
        String ref_mov = "";
        String alm_ref = "";
        String ref_adi = "";
        String ref_tra = "";
        // The same fixed expiry value goes into FEC_CAD and FEC_PEDIM for every row.
        String fec_cad = "18000101";
        String sFolioGeneral = "";
        int nummov = 0;
        int numren = 0;
        int intentosFallidos = 0;
        //variables de renglones
        int EnteroUND = 1;
        // Header exchange rate 1; equi is written as EQV_UND on every row whatever unit was sent,
        // and EnteroUND fills TC_ART.
        Decimal nTC = 1;
        Decimal nTotCan = 0;
        Decimal nTotCos = 0;
        Decimal equi = 1;

        // Obtenemos los datos que viene en el JSON...
        clsEntr = JsonConvert.DeserializeObject<clsClases.clsEntradaAlmacen>(Json);

        Foliaciones objFoliacion = new Foliaciones();

        ref_mov = "";
        alm_ref = "";
        ref_adi = "";
        ref_tra = "";
        sFolioGeneral = "";
        nummov = 0;

        alm_ref = ""; 
        ref_adi = "";
        ref_tra = "";

        String sFolioConceptoGenerar = "";
        int iRegFolio = 0;
        int iFoliosAvanzados = 0;
        sFolioGeneral = "";
        // Cada 20 intentos fallidos avanza el folio; tras avanzarlo dos veces sin guardar, deja de intentar
        while (iRegFolio == 0 && iFoliosAvanzados < 2)
        {
            // While intentosFallidos is 0 to 20 the folio calls pass false; at 21 they pass true
            // and the counter resets. So there are 21 tries, one with true, 20 more, and a final
            // one with true, which makes at most 43 insert attempts.
            if (intentosFallidos <= 20)
            {
                sFolioConceptoGenerar = objFoliacion.DevuelveFolioConcepto(clsBaseDatos.cxnBD, Foliaciones.TipoDeFoliacion.Concepto, false, "EALM", 1);
                sFolioGeneral = objFoliacion.DevuelveFolioGeneral(clsBaseDatos.cxnBD, Foliaciones.TipoDeFoliacion.Concepto, false, "EALM");
            }else
            {
                sFolioConceptoGenerar = objFoliacion.DevuelveFolioConcepto(clsBaseDatos.cxnBD, Foliaciones.TipoDeFoliacion.Concepto, true, "EALM", 1);
                sFolioGeneral = objFoliacion.DevuelveFolioGeneral(clsBaseDatos.cxnBD, Foliaciones.TipoDeFoliacion.Concepto, true, "EALM");
                intentosFallidos = 0;
                iFoliosAvanzados++;
            }
            // The header starts with zero lines, quantity and cost; the update after the item loop
            // fills them. Currency and status are fixed at 1, and the concept is EALM in all three
            // concept columns.
            Inserta = clsBD.ejecuta("INSERT INTO tblGralAlmacen(" +
                "REF_MOV, FOL_GRL, COD_ALM, CON_CEP, COD_CON, CON_GRL, FEC_MOV, FEC_REG, HORA_MOV, COD_MON, TIP_CAM, NUM_REN, SUM_CAN, COS_TOT, COD_STS," +
                "ALM_REF, REF_ADI, REF_TRA, COD_USU, USU_AUT, SUC_REF, CONTAB, ENVIADO " +
                ") VALUES ('" + sFolioConceptoGenerar + "', '" + sFolioGeneral + "', '" + TextoSql(clsEntr.cod_alm) + "', '" + "EALM" + "', '" + "EALM" + "', '" + "EALM" +
                "', '" + Entrada_Fecha + "', '" + Entrada_Fechareg + "', '" + Entrada_Hora + "', " + 1 + ", " + nTC + ", " + numren + ", " + nTotCan +
                ", " + nTotCos + ", " + 1 + ", '" + ref_mov + "', '" + ref_adi + "', '" + ref_tra + "', '" + TextoSql(clsEntr.cod_usu)  + "', '" +
                "" + "', '" + "" + "', 0, 0" + ")");

            try
            {
                // The file is overwritten on each attempt, so it keeps only the result and
                // database message of the last insert.
                System.IO.File.WriteAllText(@"C:\temp\MensajeBD.txt", Inserta.ToString() + Environment.NewLine + clsBD.mensaje);
            }
            catch (Exception ex)
            {
                // El archivo de depuración no debe detener la entrada
            }
            if (Inserta == true)
            {
                // SI SE HIZO EL INSERT EN LA TABLA
                objFoliacion.DevuelveFolioConcepto(clsBaseDatos.cxnBD, Foliaciones.TipoDeFoliacion.Concepto, true, "EALM", 1);
                // After a successful insert, both folio calls are repeated with true and their
                // return values are ignored. The "0" prefix turns an empty NUM_MOV into 0.
                objFoliacion.DevuelveFolioGeneral(clsBaseDatos.cxnBD, Foliaciones.TipoDeFoliacion.Concepto, true, "EALM");
                nummov = Convert.ToInt32("0" + clsBD.stringValor("SELECT NUM_MOV FROM tblGralAlmacen WHERE REF_MOV ='" + sFolioConceptoGenerar + "';"));
                iRegFolio = 1;

            }
            else
            {
                sMenError = "No se pudo guardar.";
                intentosFallidos ++;
            }
        }

        if (Inserta == true)
        {
            
            // If the header was never inserted, no items are written and the reply is status 1
            // with "No se pudo guardar.".
            numren = 0;

            foreach (clsClases.clsEAArt itemRenglon in clsEntr.Articulo)
            {
                // Quantity is sent as quoted text for the database to convert; cost is a decimal
                // turned into text.
                Inserta = clsBD.ejecuta("INSERT INTO tblRenAlmacen (REF_MOV, COD_ALM, ALM_REF, COD1_ART, CAN_REN, COD_UND, EQV_UND, COS_UNI, NUM_LOT, FEC_CAD, COD_USU," +
                    "TC_ART, NUM_MOV, FOL_GRL, SUC_REF) VALUES ('" + sFolioConceptoGenerar + "', '" + TextoSql(clsEntr.cod_alm) + "', '" + alm_ref + "', '" + TextoSql(itemRenglon.cod_art) + "', '" +
                    TextoSql(itemRenglon.cantidad) + "', '" + TextoSql(itemRenglon.unidad) + "', " + equi + ", '" + TextoSql(Convert.ToString(itemRenglon.costo)) + "', '" + ref_tra + "'," +
                    "'" + fec_cad + "',  '" + TextoSql(clsEntr.cod_usu) + "', " + EnteroUND + ", " + nummov + ", '" + sFolioGeneral + "', '')");

                // Inserta is placed after &&, so the cost insert always runs, and a failure in
                // either insert marks the row as failed.
                Inserta = clsBD.ejecuta("INSERT INTO tblCostos (     REF_MOV,           FEC_MOV,             COD1_ART,                       CAN_ART,                 COS_UNI,          SAL_ART,         EXI_ART,       TIP_MOV,  TIP_CAM, COD_MON,    COD_ALM,               COD_UND,                EQV_UND,    NUM_LOT,  FEC_CAD,      NUM_PEDIM, FEC_PEDIM) " +
                "VALUES ('" + sFolioConceptoGenerar + "', '" + Entrada_Fecha + "', '" + TextoSql(itemRenglon.cod_art) + "', '" + TextoSql(itemRenglon.cantidad) + "', '" + TextoSql(Convert.ToString(itemRenglon.costo)) + "',   0, '" + TextoSql(itemRenglon.cantidad) + "', 'EALM',     1,        1, '" + TextoSql(clsEntr.cod_alm) + "',  '" + TextoSql(itemRenglon.unidad) + "', " + equi + ", '',  '" + fec_cad + "',  '',  '" + fec_cad + "');") && Inserta;
                // A failed row does not stop the loop: the stock and price updates below still
                // run, and only the message of the last failed row is kept.
                if (Inserta == false)
                {
                    iCodError = 1;
                    sMenError = "No se pudo guardar el artículo " + itemRenglon.cod_art + " en la entrada " + sFolioConceptoGenerar + ".";
                }
                // The average covers every EALM cost row with stock left, across all warehouses.
                // For example, rows (10 units, eqv 1, 5.00) and (20, eqv 1, 8.00) give exis 30 and
                // total 210, so the average is 7.
                DataTable dtblUltimoCosto = clsBD.datatableBD("SELECT * FROM tblCostos WHERE COD1_ART='" + TextoSql(itemRenglon.cod_art) + "' AND TIP_MOV = 'EALM' AND EXI_ART > 0;");
                decimal exis = 0;
                decimal total = 0;
                decimal costoPromedio = 0;
                foreach (DataRow drc in dtblUltimoCosto.Rows)
                {
                    exis = exis + Convert.ToDecimal(drc["EXI_ART"].ToString());
                    total = total + Convert.ToDecimal(drc["EXI_ART"].ToString()) / Convert.ToDecimal(drc["EQV_UND"].ToString()) * Convert.ToDecimal(drc["COS_UNI"].ToString());
                }
                // With no stock rows left, the incoming item cost becomes the average.
                costoPromedio = exis != 0 ? total / exis : itemRenglon.costo;
                // tblpromedios keeps one row per item and day: the first entry of the day inserts
                // it, and later entries overwrite COS_PROM.
                String mqry = "SELECT COUNT(*) FROM tblpromedios WHERE COD1_ART = '" + TextoSql(itemRenglon.cod_art) + "' AND FEC_PROM='" + Entrada_Fecha + "'";
                if (clsBD.stringValor(mqry) == "0")
                {
                    mqry = "INSERT INTO tblpromedios (COD1_ART, FEC_PROM, COS_PROM) VALUES ('" + TextoSql(itemRenglon.cod_art) + "', '" + Entrada_Fecha + "', " + costoPromedio + ");";

                }
                else
                {
                    mqry = "UPDATE tblpromedios SET COS_PROM = " + costoPromedio + " WHERE COD1_ART='" + TextoSql(itemRenglon.cod_art) + "' AND FEC_PROM = '" + Entrada_Fecha + "';";

                }
                clsBD.ejecuta(mqry);
                // Both the catalog total and the warehouse stock grow by the quantity; if the item
                // has no row for this warehouse, the second update changes nothing.
                String mqryExistencia = "UPDATE tblCatArticulos Set EXI_ACT = EXI_ACT + '" + TextoSql(itemRenglon.cantidad) + "' WHERE COD1_ART = '" + TextoSql(itemRenglon.cod_art) + "'";
                String mqryExistenciaAlmacen = "UPDATE tblExiPorAlmacen Set EXI_ALM = EXI_ALM + '" + TextoSql(itemRenglon.cantidad) + "' WHERE COD1_ART = '" + TextoSql(itemRenglon.cod_art) + "' AND COD_ALM = '" + TextoSql(clsEntr.cod_alm) + "'";
                clsBD.ejecuta(mqryExistencia);
                clsBD.ejecuta(mqryExistenciaAlmacen);
                numren++;

                // Example: cantidad "3" with costo 12.5 adds 3 to nTotCan and 37.5 to nTotCos; the
                // "0" prefix turns an empty quantity into 0.
                nTotCan = nTotCan + Convert.ToDecimal("0" + itemRenglon.cantidad);
                nTotCos = nTotCos + itemRenglon.costo * Convert.ToDecimal("0" + itemRenglon.cantidad);

                //Actualizar artículos
                String consTasa;

                // The unit's IMPTO_IMP is used as a fixed tax amount per unit, not as a rate.
                consTasa = "SELECT  IMPTO_IMP FROM tblUndCosPreArt WHERE COD1_ART = '" + TextoSql(itemRenglon.cod_art) + "' AND COD_UND = '" + TextoSql(itemRenglon.unidad) + "'";

                Decimal cTasa = Convert.ToDecimal("0" + clsBD.stringValor(consTasa));
                // Tax 1 comes from COD_IMP and tax 2 from IMP2_ART; if a join returns several
                // rows, the last row's rate wins, and the flags only ever turn on.
                consTasa = "SELECT b.* FROM tblCatArticulos as a INNER JOIN tblImpuestos as b ON b.COD_IMP = a.COD_IMP WHERE a.COD1_ART = '" + TextoSql(itemRenglon.cod_art) + "';";
                DataTable dtblImpuestos1 = clsBD.datatableBD(consTasa);
                consTasa = "SELECT b.* FROM tblCatArticulos as a INNER JOIN tblImpuestos as b ON b.COD_IMP = a.IMP2_ART WHERE a.COD1_ART = '" + TextoSql(itemRenglon.cod_art) + "';";
                DataTable dtblImpuestos2 = clsBD.datatableBD(consTasa);

                Decimal cPorcentajeImpuesto1 = 0;
                Decimal cPorcentajeImpuesto2 = 0;
                Int16 iCodImpuesto1 = 0;
                Int16 iCodImpuesto2 = 0;
                Boolean bImpuesto1Gravable = false;
                Boolean bImpuesto1Integrado = false;
                Boolean bImpuesto2Integrado = false;
                foreach (DataRow drImpuestos1 in dtblImpuestos1.Rows)
                {
                    cPorcentajeImpuesto1 = Convert.ToDecimal(drImpuestos1["POR_IMP"].ToString());
                    if (drImpuestos1["GRAVA_IMP"].ToString() != "0")
                    {
                        bImpuesto1Gravable = true;
                    }
                    if (drImpuestos1["INTEGRA_IMP"].ToString() != "0")
                    {
                        bImpuesto1Integrado = true;
                    }
                }
                foreach (DataRow drImpuestos2 in dtblImpuestos2.Rows)
                {
                    cPorcentajeImpuesto2 = Convert.ToDecimal(drImpuestos2["POR_IMP"].ToString());
                    if (drImpuestos2["INTEGRA_IMP"].ToString() != "0")
                    {
                        bImpuesto2Integrado = true;
                    }
                }
                // Tax codes are read again as Int16; values of 0 or more make
                // RecalcularPrecioPorParametros reread their rates instead of loading the item.
                iCodImpuesto1 = Convert.ToInt16(clsBD.stringValor("SELECT COD_IMP FROM tblCatArticulos WHERE COD1_ART ='" + TextoSql(itemRenglon.cod_art) + "'"));
                iCodImpuesto2 = Convert.ToInt16(clsBD.stringValor("SELECT IMP2_ART FROM tblCatArticulos WHERE COD1_ART ='" + TextoSql(itemRenglon.cod_art) + "'"));
                //Precio de venta
                if (Convert.ToDecimal(itemRenglon.pre_uni) == 0)
                {
                    // A price of zero falls back to the tax-inclusive price of list 1 for this
                    // unit.
                    itemRenglon.pre_uni = clsBD.stringValor("SELECT PRE_IVA  FROM tblPrecios WHERE  COD1_ART = '" + TextoSql(itemRenglon.cod_art) + "' AND COD_UND = '" + TextoSql(itemRenglon.unidad) + "' AND COD_LISTA=1;");
                }
                // The return value is ignored; the result arrives through the cPrecioSinImpuesto
                // field that the nested call sets.
                CalculaPrecios_Impuestos(itemRenglon.cod_art, Convert.ToDecimal(itemRenglon.pre_uni), cTasa, cPorcentajeImpuesto1, cPorcentajeImpuesto2,
                                              bImpuesto1Gravable, bImpuesto1Integrado, bImpuesto2Integrado, iCodImpuesto1, iCodImpuesto2);

                // PRE_UND takes the recomputed net price, while PRE_IVA keeps the incoming pre_uni
                // text rather than the recomputed cPrecioConImpuesto.
                consulta = "UPDATE tblUndCosPreArt SET PRE_UND= " + cPrecioSinImpuesto + ", PRE_IVA = " + itemRenglon.pre_uni + ", COS_UCO = '" + TextoSql(Convert.ToString(itemRenglon.costo)) +
                            "', COS_PRO = " + costoPromedio +
                        " WHERE  COD1_ART = '" + TextoSql(itemRenglon.cod_art) + "' AND COD_UND = '" + TextoSql(itemRenglon.unidad) + "';";
                clsBD.ejecuta(consulta);
                consulta = "UPDATE tblPrecios SET PRE_ART=" + cPrecioSinImpuesto + ", PRE_IVA=" + itemRenglon.pre_uni + " WHERE  COD1_ART = '" +
                    TextoSql(itemRenglon.cod_art) + "' AND COD_UND = '" + TextoSql(itemRenglon.unidad) + "' AND COD_LISTA=1;";
                clsBD.ejecuta(consulta);
            }
            // The header gets its final totals only after every item has been processed, even when
            // some rows failed.
            clsBD.ejecuta("UPDATE tblGralAlmacen SET SUM_CAN=" + nTotCan + ", COS_TOT=" + nTotCos + ", NUM_REN=" + numren + " WHERE REF_MOV = '" + sFolioConceptoGenerar + "'");
        }
        else
        {
            iCodError = 1;
        }

        // On success the folio goes back in Mensaje; otherwise the last error text stays.
        if (iCodError == 0)
        {
            sMenError = sFolioConceptoGenerar;
        }
        // Llena el objeto JSON de respuesta
        clsClases.clsLista objListaclsVerifica = new clsClases.clsLista();
        objListaclsVerifica.Estatus = iCodError;
        objListaclsVerifica.Mensaje = sMenError;

        // serializa objeto de respuesta
        sJSONclsVerifica = JsonConvert.SerializeObject(objListaclsVerifica, Formatting.None);

        // Regresa json de respuesta
        return sJSONclsVerifica;
    }

    /// <summary>
    /// Works out the net price from a tax-inclusive price and stores the state in fields. Tax 2 is
    /// added on top of tax 1 only when tax 1 is taxable and tax 2 has a rate. The per-unit tax
    /// amount is then added back, and the result is passed on for rounding. It always returns true.
    /// </summary>
    private bool CalculaPrecios_Impuestos(
             string sCodArticuloPrincipal, decimal cPrecioFijoConImpuesto, decimal cImpuestoEnImporte, decimal cPorcentImpuesto1,
             decimal cPorcentImpuesto2, bool bImpuesto1Gravable, bool bImpuesto1Integrado, bool   bImpuesto2Integrado,
             short iCodImpuesto1 = -1, short iCodImpuesto2 = -1)
    {
        clsBaseDatos clsBD = new clsBaseDatos();
        decimal cSubTotal = 0;
        decimal cImpuestoRegreso = 0;
        decimal cTemp;
        decimal cTempCalculo;
        cImpuestoRegistrado1 = 0;
        cImpuestoRegistrado2 = 0;
        cPorcentajeImpuesto1 = cPorcentImpuesto1;
        cPorcentajeImpuesto2 = cPorcentImpuesto2;
        bImpuestoGravable = bImpuesto1Gravable;
        bImpuesto1EsIntegrado = bImpuesto1Integrado;
        bImpuesto2EsIntegrado = bImpuesto2Integrado;
        cImpuestoPorImporte = cImpuestoEnImporte;

        cTempCalculo = cPrecioFijoConImpuesto;
        cTemp = cPorcentajeImpuesto1 / 100;
        cImpuestoRegreso = cPorcentajeImpuesto2 / 100;

        // The fixed per-unit tax is removed first, because the rates apply only to the remainder.
        cTempCalculo = cTempCalculo - cImpuestoPorImporte;

        // Here both rates apply to the same base. Example: price 116, rate 1 16 and rate 2 0 give
        // 116 / 1.16 = 100.0000 net and 16.0000 tax.
        if (!bImpuestoGravable || cImpuestoRegreso == 0)
        {
            cSubTotal = Math.Round((cTempCalculo / (1 + cTemp + cImpuestoRegreso)), 4);
            cTemp = Math.Round((cSubTotal * cTemp), 4);
            cImpuestoRegreso = Math.Round((cSubTotal * cImpuestoRegreso), 4);
        }
        else
        {
            // The taxes are removed one after the other. Example: 125.28 with rates 16 and 8 gives
            // 125.28 / 1.08 = 116, 116 / 1.16 = 100, tax 1 = 16, tax 2 = 116 × 0.08 = 9.28.
            cSubTotal = Math.Round((cTempCalculo / (1 + cImpuestoRegreso)), 4);
            cSubTotal = Math.Round((cSubTotal / (1 + cTemp)), 4);
            cTemp = Math.Round((cSubTotal * cTemp), 4);
            cImpuestoRegreso = Math.Round((cSubTotal + cTemp) * cImpuestoRegreso, 4);
        }

        cImpuestoRegistrado1 = cTemp;
        cImpuestoRegistrado2 = cImpuestoRegreso;
        // The fixed tax is added back to both values, so the net price passed on still includes
        // it.
        cTempCalculo = cTempCalculo + cImpuestoPorImporte;
        cSubTotal = cSubTotal + cImpuestoPorImporte;

        RecalcularPrecioPorParametros(sCodArticuloPrincipal, cSubTotal, cTempCalculo, cImpuestoPorImporte, iCodImpuesto1, iCodImpuesto2);

        return true;
    }
    /// <summary>
    /// Loads the tax rates and the general price parameters and sets cPrecioSinImpuesto and
    /// cPrecioConImpuesto. When PRECIO_BASE is 0, it rounds or truncates the net price and rebuilds
    /// the tax-inclusive price from it; otherwise the net price stays as passed. In both cases the
    /// tax-inclusive price is rounded or truncated at the end.
    /// </summary>
    private void RecalcularPrecioPorParametros(string CodigoDelArticulo, decimal PrecioActualSinImpuesto, decimal PrecioActualConImpuesto, decimal ImpuestoActualEnImporte,
        int CodigoDeImpuesto1 = -1, int CodigoDeImpuesto2 = -1)
    {
        clsBaseDatos clsBD = new clsBaseDatos();
        bool bTruncarPrecio = false;
        bool bImpuesto1Gravable = false;
        byte cPrecioBase = 0;
        byte cPrecioDecimales = 0;
        decimal cPrecioRegreso = 0;
        decimal cImpuesto1EnPorcentaje = 0;
        decimal cImpuesto2EnPorcentaje = 0;
        DataTable dtTableConsultasRecalculo = new DataTable("datos");
        PS_Articulos.Articulo clsArticuloLocal = new PS_Articulos.Articulo();

        cImpuesto1EnPorcentaje = 0;
        cImpuesto2EnPorcentaje = 0;
        bImpuesto1Gravable = false;
        // A negative code means none was given, so the rates come from PS_Articulos.Articulo;
        // EntradaAlmacen always passes codes read from the catalog.
        if (CodigoDeImpuesto1 < 0)
        {
            clsArticuloLocal.DefinicionArticulo("", ref CodigoDelArticulo);
                bImpuesto1Gravable = clsArticuloLocal.Impuesto1Gravable;
            cImpuesto1EnPorcentaje = clsArticuloLocal.PorcentajeImpuesto1;
            cImpuesto2EnPorcentaje = clsArticuloLocal.PorcentajeImpuesto2;
        }

        if (CodigoDeImpuesto1 >= 0)
        {
            dtTableConsultasRecalculo = clsBD.datatableBD(@"SELECT POR_IMP,GRAVA_IMP FROM tblImpuestos WHERE COD_IMP=" + CodigoDeImpuesto1 + ";");
            foreach (DataRow drImpuestos in dtTableConsultasRecalculo.Rows)
            {
                cImpuesto1EnPorcentaje = Convert.ToDecimal(drImpuestos["POR_IMP"].ToString());
                // Only the exact value 1 counts as taxable here, while EntradaAlmacen accepts any
                // value other than "0".
                bImpuesto1Gravable = Convert.ToDecimal(drImpuestos["GRAVA_IMP"].ToString()) == 1;
            }
        }

        if (CodigoDeImpuesto2 >= 0)
        {
            dtTableConsultasRecalculo = clsBD.datatableBD(@"SELECT POR_IMP,GRAVA_IMP FROM tblImpuestos WHERE COD_IMP=" + CodigoDeImpuesto2 + ";");
            foreach (DataRow drImpuestos in dtTableConsultasRecalculo.Rows)
            {
                cImpuesto2EnPorcentaje = Convert.ToDecimal(drImpuestos["POR_IMP"].ToString());
            }
        }

        // If there are several parameter rows the last one wins; with none, base and decimals stay
        // 0 and no truncation is done.
        dtTableConsultasRecalculo = clsBD.datatableBD(@"SELECT PRECIO_BASE,PRECIO_DECIMAL,PRECIO_TRUNCAR FROM tblParametrosGenerales;");
        foreach (DataRow drParametros in dtTableConsultasRecalculo.Rows)
        {
            cPrecioBase = Convert.ToByte(drParametros["PRECIO_BASE"].ToString());
            cPrecioDecimales = Convert.ToByte(drParametros["PRECIO_DECIMAL"].ToString());
            bTruncarPrecio = Convert.ToInt16(drParametros["PRECIO_TRUNCAR"].ToString()) == 1;
        }

        cPrecioSinImpuesto = PrecioActualSinImpuesto;
        cPrecioConImpuesto = PrecioActualConImpuesto;
        cImpuestoPorImporte = ImpuestoActualEnImporte;
        //
        //   Precios calculados tomando en cuenta las posiciones decimales y de base.
        //
        if (cPrecioBase == 0)
        {
            cPrecioSinImpuesto = bTruncarPrecio ? TruncarImporte(cPrecioSinImpuesto, cPrecioDecimales) : Math.Round(cPrecioSinImpuesto, cPrecioDecimales);
            if (cImpuestoPorImporte > 0)
            {
                // The fixed tax is taken out before applying the rates and added back afterwards,
                // the reverse of the steps in CalculaPrecios_Impuestos.
                cPrecioRegreso = cPrecioSinImpuesto - cImpuestoPorImporte;
                if (!bImpuesto1Gravable || cImpuesto2EnPorcentaje == 0)
                {
                    // Example: net 100.00 with rates 16 and 0 gives 116.00.
                    cPrecioRegreso = cPrecioRegreso * (1 + ((cImpuesto1EnPorcentaje + cImpuesto2EnPorcentaje) / 100));
                }
                else
                {
                    // The cascade matches the taxable branch above: 100 × 1.16 × 1.08 = 125.28.
                    cPrecioRegreso = cPrecioRegreso * (1 + (cImpuesto1EnPorcentaje / 100));
                    cPrecioRegreso = cPrecioRegreso * (1 + (cImpuesto2EnPorcentaje / 100));
                }

                cPrecioRegreso = cPrecioRegreso + cImpuestoPorImporte;
                cPrecioConImpuesto = cPrecioRegreso;
            }
            else
            {
                cPrecioRegreso = cPrecioSinImpuesto;
                if (!bImpuesto1Gravable || cImpuesto2EnPorcentaje == 0)
                {
                    cPrecioRegreso = cPrecioRegreso * (1 + ((cImpuesto1EnPorcentaje + cImpuesto2EnPorcentaje) / 100));
                }
                else
                {
                    cPrecioRegreso = cPrecioRegreso * (1 + (cImpuesto1EnPorcentaje / 100));
                    cPrecioRegreso = cPrecioRegreso * (1 + (cImpuesto2EnPorcentaje / 100));
                }

                cPrecioConImpuesto = cPrecioRegreso;
            }
        }

        // Example with 2 decimals: 125.2849 rounds to 125.28, and truncation gives the same;
        // 125.285 rounds to 125.28 under banker's rounding but truncates to 125.28 as well.
        cPrecioConImpuesto = bTruncarPrecio ? TruncarImporte(cPrecioConImpuesto, cPrecioDecimales) : Math.Round(cPrecioConImpuesto, cPrecioDecimales);

    }

    /// <summary>
    /// Cuts the amount toward zero at the given number of decimals: 12.3456 with 2 becomes 1234.56,
    /// then 1234, then 12.34, and -12.345 becomes -12.34.
    /// </summary>
    private decimal TruncarImporte(decimal cImporte, double iDecimales)
    {
        return System.Math.Truncate(cImporte * Convert.ToDecimal(System.Math.Pow(10, iDecimales))) / Convert.ToDecimal(System.Math.Pow(10, iDecimales));
    }

}
