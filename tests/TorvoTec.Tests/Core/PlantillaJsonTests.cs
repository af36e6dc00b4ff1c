/*
 * Round-trips a template through JsonTorvoTec and checks that each layer comes back as its own
 * concrete type with its fields, and that the photo-slot helpers work on the result.
 */
using TorvoTec.Core.Modelo;

namespace TorvoTec.Tests.Core;

public class PlantillaJsonTests
{
    [Fact]
    public void UnaPlantillaGuardadaVuelveConCadaTipoDeCapa()
    {
        var plantilla = new Plantilla { Id = "p", Nombre = "Boda", TamanoPapel = TamanoPapel.DosPorSeis, AnchoPx = 600, AltoPx = 1800 };
        plantilla.Capas.AddRange(new Capa[]
        {
            new CapaFoto { Indice = 3 }, new CapaFoto { Indice = 1 }, new CapaImagen { Ruta = "logo.png" }, new CapaTexto { Texto = "Hola" },
            new CapaFigura(), new CapaCodigoQr(), new CapaDatoSesion(), new CapaIconoDeModo { Modo = ModoCaptura.Gif },
            new CapaBotonDeCabina(), new CapaBotonDeCompartir(), new CapaBotonDeGaleria { Visible = false },
        });

        var json = JsonTorvoTec.Serializar(plantilla);
        var leida = JsonTorvoTec.Deserializar<Plantilla>(json)!;

        Assert.Equal(plantilla.Capas.Select(c => c.GetType()), leida.Capas.Select(c => c.GetType()));
        Assert.Equal("Hola", leida.Capas.OfType<CapaTexto>().Single().Texto);
        Assert.Equal(ModoCaptura.Gif, leida.Capas.OfType<CapaIconoDeModo>().Single().Modo);
        // The last layer is the gallery button, saved hidden.
        Assert.False(leida.Capas[^1].Visible);
        // The capture mode is written as its name, not a number.
        Assert.Contains("\"Gif\"", json);
        // Two photo layers, numbered 3 and 1.
        Assert.Equal(2, leida.NumeroDeFotos);
        // Slots are ranked by number, so slot 3 is the second photo.
        Assert.Equal(2, leida.FotoDelHueco(3));
        leida.CompactarFotos();
        // Compacting renumbers slots 1 and 3 to 1 and 2 while the layers keep their order, giving
        // [2, 1].
        Assert.Equal([2, 1], leida.Capas.OfType<CapaFoto>().Select(f => f.Indice));
    }
}
