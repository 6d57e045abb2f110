/*
 * Declares the JSON request and response shapes of the WSEntradaAlmacen service as nested classes
 * that hold only auto-properties and no logic. Each response pairs an integer Estatus and a
 * Mensaje with its payload: one article, one user, or a list of warehouses or of units. Requests
 * name an article and a warehouse for a lookup, or a warehouse, a user and article rows for a
 * warehouse entry.
 */
using System.Collections.Generic;

/// <summary>
/// Objetos de petición y respuesta (JSON) del servicio WSEntradaAlmacen
/// </summary>
public class clsClases
{
    public class clsLista
    {
        public int Estatus { get; set; }
        public string Mensaje { get; set; }
    }

    public class clsVerifica
    {
        public int Estatus { get; set; }
        public string Mensaje { get; set; }
        public clsArticulo Articulo { get; set; }
    }

    public class clsArticulo
    {
        public string unidad { get; set; }
        public string cantidad { get; set; }
        public string cod_art { get; set; }
        public string desc { get; set; }
        public string costo { get; set; }
        public string pre_uni { get; set; }
    }

    public class clsDatosConsultaArticulo
    {
        public string cod_art { get; set; }
        public string cod_alm { get; set; }
    }

    public class clsVerificaUsuario
    {
        public int Estatus { get; set; }
        public string Mensaje { get; set; }
        public clsDatosUsuarios Usuario { get; set; }
    }

    public class clsDatosUsuarios
    {
        public string Nombre { get; set; }
        public string Tipo { get; set; }
        public string TipoDescripcion { get; set; }
        public string Codigo_Usuario { get; set; }
    }

    public class clsAlmacen
    {
        public string cod_alm { get; set; }
        public string desc { get; set; }
    }

    public class clsListaAlmacenes
    {
        public int Estatus { get; set; }
        public string Mensaje { get; set; }
        public List<clsAlmacen> Almacen { get; set; }
    }

    public class clsUnidades
    {
        public string cod_und { get; set; }
        public string desc { get; set; }
        /// <summary>
        /// equivalencia arrives as text like every quantity here, so any unit conversion must parse
        /// it first.
        /// </summary>
        public string equivalencia { get; set; }
    }

    public class clsListaUnidades
    {
        public int Estatus { get; set; }
        public string Mensaje { get; set; }
        public List<clsUnidades> Lista { get; set; }
    }

    public class clsEntradaAlmacen
    {
        public string cod_alm { get; set; }
        public string cod_usu { get; set; }
        /// <summary>
        /// Articulo is a list here but a single clsArticulo in clsVerifica, so the same JSON key
        /// carries an array in one shape and an object in the other.
        /// </summary>
        public List<clsEAArt> Articulo { get; set; }
    }

    public class clsEAArt
    {
        public string cod_art { get; set; }
        public string cantidad { get; set; }
        public string unidad { get; set; }
        /// <summary>
        /// Unlike every other amount in these classes, costo is decimal here, so copying it from
        /// clsArticulo.costo, which is a string, takes a parse.
        /// </summary>
        public decimal costo { get; set; }
        public string pre_uni { get; set; }
    }
}
