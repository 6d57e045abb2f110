/*
 * Declares a WCF service contract with six operations; every parameter and return value is a plain
 * string, so any structured data travels as text.
 */
using System.Web;

[System.ServiceModel.ServiceContract]
public interface IWSEntradaAlmacen
{
    [System.ServiceModel.OperationContract]
    string TestConexion();

    [System.ServiceModel.OperationContract]
    string ConsultaArticulo(string cod_art);

    [System.ServiceModel.OperationContract]
    string Login(string usuario, string password);

    [System.ServiceModel.OperationContract]
    string ListaAlmacenes();

    /// <summary>
    /// The contract leaves the structure of the Json string undefined, so callers and the
    /// implementing service must agree on it.
    /// </summary>
    [System.ServiceModel.OperationContract]
    string EntradaAlmacen(string Json);

    [System.ServiceModel.OperationContract]
    string ListaUnidadesArt(string articulo);
}
