using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pruebas
{
    public class PruebasServicio
    {
        private readonly WSEntradaAlmacen servicio = new WSEntradaAlmacen();

        public PruebasServicio()
        {
            BaseDatos.Reiniciar();
        }

        [Fact]
        public void ListaAlmacenesDevuelveLosAlmacenes()
        {
            BaseDatos.Ejecuta("INSERT INTO tblCatAlmacenes VALUES ('A1', 'Almacén central'), ('A2', 'Bodega');");

            var respuesta = JObject.Parse(servicio.ListaAlmacenes());

            Assert.Equal(0, (int)respuesta["Estatus"]);
            Assert.Equal(new[] { "A1|Almacén central", "A2|Bodega" },
                respuesta["Almacen"].Select(a => (string)a["cod_alm"] + "|" + (string)a["desc"]).OrderBy(s => s).ToArray());
        }
    }
}
