/*
 * Command-line lookup that loads an article's definition and then its price for a client, quantity
 * and list, and prints both to the console. Missing arguments take defaults, and the connection
 * string comes from app settings. The article step must succeed before pricing runs, because the
 * article code it may rewrite is what the price call receives.
 */
using System;
using System.Configuration;
using PS_Articulos;
using PS_ControlPrecios;

namespace ConsultaPrecio
{
    /// <summary>
    /// Ejemplo de uso de las bibliotecas: la definición de un artículo y su precio con ofertas.
    /// Uso: ConsultaPrecio.exe articulo [cliente] [cantidad] [lista]
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Uso: ConsultaPrecio.exe articulo [cliente] [cantidad] [lista]");
                // Exit code 2 marks wrong usage, kept apart from 1 for a failed lookup and 0 for
                // success.
                return 2;
            }

            // A missing key yields null, which is then passed unchanged to both lookups.
            string sCadenaDeConexion = ConfigurationManager.AppSettings["connStringMySQL"];
            string sArticulo = args[0];
            string sCliente = args.Length > 1 ? args[1] : "";
            // Quantity and list default to 1, and Convert throws on text that isn't a number.
            decimal cCantidad = args.Length > 2 ? Convert.ToDecimal(args[2]) : 1;
            int iLista = args.Length > 3 ? Convert.ToInt32(args[3]) : 1;

            Articulo clsArticulo = new Articulo();
            // sArticulo goes by ref, so this call may replace the typed code, and the price lookup
            // below uses whatever value it leaves.
            if (!clsArticulo.DefinicionArticulo(sCadenaDeConexion, ref sArticulo))
            {
                Console.WriteLine(clsArticulo.MensajeDevuelto);
                return 1;
            }
            Console.WriteLine("Artículo:        " + clsArticulo.CodigoPrincipalArticulo + " " + clsArticulo.Descripcion1Articulo);
            Console.WriteLine("Impuestos:       " + clsArticulo.CodigoImpuesto1 + " (" + clsArticulo.PorcentajeImpuesto1 + " %), " +
                clsArticulo.CodigoImpuesto2 + " (" + clsArticulo.PorcentajeImpuesto2 + " %)");
            Console.WriteLine("Moneda:          " + clsArticulo.CodigoDeMoneda + ", tipo de cambio " + clsArticulo.TipoDeCambio);
            Console.WriteLine("Unidad base:     " + clsArticulo.UnidadBaseArticulo + ", unidad del código " + clsArticulo.UnidadCodigoArticulo);

            DevuelvePrecios clsPrecios = new DevuelvePrecios();
            byte iResultado = clsPrecios.DevuelvePrecio(sCadenaDeConexion, ref sCliente, sArticulo, cCantidad, "", iLista, 0, true, true);
            // Any nonzero byte result counts as an error, and its text is read from a static
            // member rather than the instance.
            if (iResultado != 0)
            {
                Console.WriteLine("Error " + iResultado + ": " + DevuelvePrecios.MensajeDevuelto);
                return 1;
            }
            // sCliente was also passed by ref, so the printed client is its value after the
            // lookup, not necessarily the argument.
            Console.WriteLine("Cliente:         " + sCliente + ", lista " + iLista + ", cantidad " + cCantidad + " " + DevuelvePrecios.UnidadActual);
            Console.WriteLine("Precio sin imp.: " + clsPrecios.PrecioSinImpuestos.ToString("N2"));
            Console.WriteLine("Precio con imp.: " + clsPrecios.PrecioConImpuestos.ToString("N2"));
            // The offer name appears only when the article is flagged as on offer, otherwise
            // "ninguna".
            Console.WriteLine("Oferta:          " + (clsPrecios.ArticuloEstaOfertado ? DevuelvePrecios.OfertaAplicada : "ninguna") +
                ", descuento " + clsPrecios.DescuentoAplicadoAlPrecio.ToString("N2") + " %");
            Console.WriteLine("Mensaje:         " + DevuelvePrecios.MensajeDevuelto);
            return 0;
        }
    }
}
