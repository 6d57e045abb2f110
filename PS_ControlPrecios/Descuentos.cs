/*
 * Checks whether a user may grant discounts, and how large, against the MAX_DES column of
 * tblUsuarios. Both methods set the shared connection and look the user up by code. A refusal
 * returns false and leaves its reason in a static message exposed through MensajeDevuelto.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using JaldaRex;

namespace PS_ControlPrecios
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Descuentos
    {
        /// <summary>
        /// Shared by all instances and only written on a refusal, so after a successful check it
        /// still holds the last refusal text.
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
        /// Returns false when the user is missing or MAX_DES is 0; any other value, negative
        /// included, allows a discount. A null MAX_DES makes Convert.ToInt32 throw
        /// InvalidCastException.
        /// </summary>
        public bool PermitirDescuento(string CadenaDeConexion, string CodigoDeUsuario)
        {
            bool retorno = false;

            Conexiones.Conexion(CadenaDeConexion);

            retorno = true;

            System.Data.DataTable dtDatosUsuario = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT MAX_DES FROM tblUsuarios WHERE COD_USU=@COD_USU;",
                new Dictionary<string, object> { { "@COD_USU", CodigoDeUsuario } });
            if (dtDatosUsuario.Rows.Count != 0)
            {
                if (Convert.ToInt32(dtDatosUsuario.Rows[0]["MAX_DES"]) == 0)
                {
                    sMensajeDevuelto = "El usuario no puede otorgar descuentos";
                    retorno = false;
                }
            }
            else
            {
                sMensajeDevuelto = "No se encontró el usuario o la contraseña es incorrecta";
                retorno = false;
            }

            dtDatosUsuario.Clear();
            dtDatosUsuario.Dispose();

            return retorno;
        }

        /// <summary>
        /// The captured discount may equal the limit: with MAX_DES 15, a discount of 15 is accepted
        /// and 15.5 is refused. Unlike PermitirDescuento, a zero or negative limit refuses here.
        /// </summary>
        public bool PermitirPorcentajeDescuento(string CadenaDeConexion, string CodigoDeUsuario, decimal DescuentoCapturado)
        {
            bool retorno = false;

            Conexiones.Conexion(CadenaDeConexion);

            retorno = true;

            System.Data.DataTable dtDatosUsuario = Conexiones.DevuelveDataTable(CadenaDeConexion, "SELECT MAX_DES FROM tblUsuarios WHERE COD_USU=@COD_USU;",
                new Dictionary<string, object> { { "@COD_USU", CodigoDeUsuario } });
            if (dtDatosUsuario.Rows.Count != 0)
            {
                int maxdesc = Convert.ToInt32(dtDatosUsuario.Rows[0]["MAX_DES"]);

                if (maxdesc > 0)
                {
                    if (DescuentoCapturado > maxdesc)
                    {
                        sMensajeDevuelto = "El descuento es mayor al permitido";
                        retorno = false;
                    }
                }
                else
                {
                    sMensajeDevuelto = "El usuario no puede otorgar descuentos";
                    retorno = false;
                }
            }
            else
            {
                sMensajeDevuelto = "No se encontró el usuario o la contraseña es incorrecta";
                retorno = false;
            }

            dtDatosUsuario.Clear();
            dtDatosUsuario.Dispose();

            return retorno;
        }
    }
}
