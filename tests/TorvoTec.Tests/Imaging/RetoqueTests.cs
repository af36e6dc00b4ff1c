/*
 * Covers the photo retouching steps: chroma key over a green backdrop, a filter with stickers, the
 * colour shift of each catalogue filter, and the catalogue's lookup of old names. Operations that
 * cannot run or have nothing to do return the source path and write no file. The chroma key also
 * reports the reason through an optional callback.
 */
using SkiaSharp;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;

namespace TorvoTec.Tests.Imaging;

public class RetoqueTests
{
    /// <summary>
    /// Telon is the green backdrop that the default AjustesDeCroma is expected to key out.
    /// </summary>
    private static readonly SKColor Telon = SKColor.Parse("#00B140"), Rojo = new(220, 20, 20), Azul = new(20, 20, 220);

    [Theory]
    [InlineData(AjusteDeImagen.Rellenar, 220)]
    [InlineData(AjusteDeImagen.Estirar, 220)]
    [InlineData(AjusteDeImagen.Ajustar, 0)]   // el fondo entero, con bandas negras
    public void ElCromaPoneElFondoDetrasDeLoQueNoEsTelon(AjusteDeImagen encaje, int azulEnLaEsquina)
    {
        using var carpeta = new Carpeta();
        // A 200x200 green photo with a 100x100 red square in the centre, which must survive the
        // keying.
        var foto = Lienzos.Guardar(carpeta["foto.jpg"], 200, 200, Telon, c => c.Rect(Rojo, 50, 50, 100, 100));
        // The blue background is 100x50, a 2:1 shape unlike the square photo, so the fitting mode
        // changes the corners.
        var fondo = Lienzos.Guardar(carpeta["fondo.png"], 100, 50, Azul, formato: SKEncodedImageFormat.Png);

        var ruta = ClaveDeColor.AplicarAFichero(foto, fondo, carpeta["croma.jpg"], new AjustesDeCroma(), encaje);

        Assert.Equal(carpeta["croma.jpg"], ruta);
        using var mapa = SKBitmap.Decode(ruta);
        Assert.True(Lienzos.Parece(mapa.GetPixel(100, 100), Rojo));
        // Rellenar and Estirar cover the whole frame, so the corner is blue (220). Ajustar scales
        // 100x50 by 2 to 200x100, centred at y 50..150, which leaves black bands, so (5, 5) is
        // black. (5, 100) is blue in all three modes.
        Assert.True(Lienzos.Parece(mapa.GetPixel(5, 5), new SKColor(0, 0, (byte)azulEnLaEsquina), 30));
        Assert.True(Lienzos.Parece(mapa.GetPixel(5, 100), Azul, 30));
    }

    [Fact]
    public void SinFondoOSinColorElCromaDejaLaFotoYDicePorQue()
    {
        using var carpeta = new Carpeta();
        var foto = Lienzos.Guardar(carpeta["foto.jpg"], 20, 20, Telon);
        var avisos = new List<string>();

        // A missing background file returns the photo without writing anything.
        Assert.Equal(foto, ClaveDeColor.AplicarAFichero(foto, carpeta["no.png"], carpeta["a.jpg"], new AjustesDeCroma(), AjusteDeImagen.Rellenar));
        // With ColorDelTelon set to "verde" the key gets no colour, so the photo comes back and
        // the callback receives exactly one message.
        Assert.Equal(foto, ClaveDeColor.AplicarAFichero(foto, foto, carpeta["b.jpg"], new AjustesDeCroma { ColorDelTelon = "verde" },
            AjusteDeImagen.Rellenar, avisar: avisos.Add));
        Assert.Equal(["Pantalla verde: no hay color elegido."], avisos);
        // Neither failed call leaves an output file behind.
        Assert.False(File.Exists(carpeta["a.jpg"]) || File.Exists(carpeta["b.jpg"]));
    }

    [Fact]
    public void ElRetoquePasaElFiltroYPegaLasPegatinasEncajadas()
    {
        using var carpeta = new Carpeta();
        var foto = Lienzos.Guardar(carpeta["foto.jpg"], 200, 100, Azul);
        var pegatina = Lienzos.Guardar(carpeta["pegatina.png"], 100, 100, Rojo, formato: SKEncodedImageFormat.Png);
        // One sticker path is missing; the retouch still succeeds with the one that exists.
        var efectos = new Efectos
        {
            Filtros = new Filtros { Habilitado = true, FiltroPorDefecto = "Blanco y Negro" },
            Pegatinas = new Pegatinas { Habilitado = true, Rutas = [pegatina, carpeta["falta.png"]] },
        };

        var ruta = Retoque.AplicarAFichero(foto, carpeta["retocada.jpg"], efectos);

        using var mapa = SKBitmap.Decode(ruta);
        var gris = mapa.GetPixel(20, 50);
        // Black and white leaves the channels within 8 of each other.
        Assert.True(Math.Abs(gris.Red - gris.Blue) < 8 && Math.Abs(gris.Green - gris.Blue) < 8);
        // The centre stays red, not grey, so the sticker is pasted after the filter.
        Assert.True(Lienzos.Parece(mapa.GetPixel(100, 50), Rojo));
        // "Original" with no stickers changes nothing and returns the source path.
        Assert.Equal(foto, Retoque.AplicarAFichero(foto, carpeta["nada.jpg"], new Efectos
        {
            Filtros = new Filtros { Habilitado = true, FiltroPorDefecto = "Original" },
        }));
    }

    [Theory]
    [InlineData("Tinte dorado", 128, 128, 128, 0, 2, true)]        // cálido: más rojo que azul
    [InlineData("Retro", 128, 128, 128, 0, 2, true)]
    [InlineData("Vintage desvanecido", 128, 128, 128, 0, 2, true)]
    [InlineData("Rosa suave", 128, 128, 128, 0, 1, true)]          // rosa: más rojo que verde
    [InlineData("Frío intenso", 128, 128, 128, 2, 0, true)]        // frío: más azul que rojo
    [InlineData("Verde bosque", 128, 128, 128, 1, 0, true)]
    [InlineData("Teal y naranja pro", 40, 60, 80, 2, 0, true)]     // sombras hacia el verde azulado
    [InlineData("Bleach bypass", 200, 60, 60, 0, 1, false)]        // desatura
    [InlineData("Pop intenso", 150, 100, 100, 0, 1, true)]         // satura
    public void CadaFiltroDelCatalogoAnteriorDaSuAspecto(string nombre, int r, int g, int b, int canal, int otro, bool crece)
    {
        using var muestra = new SKBitmap(4, 4);
        muestra.Erase(new SKColor((byte)r, (byte)g, (byte)b));
        using var vista = new VistaPreviaDeFiltros(muestra.Encode(SKEncodedImageFormat.Png, 100).ToArray(), 8);

        // The pixel at (4, 4) is read, so the swatch is at least 5x5.
        using var pastilla = SKBitmap.Decode(vista.DeFabrica(nombre));

        int[] antes = [r, g, b];
        var c = pastilla.GetPixel(4, 4);
        int[] despues = [c.Red, c.Green, c.Blue];
        // Measures how much the gap between two channels grows. Tinte dorado on grey 128: red −
        // blue starts at 0 and must end above 5. Bleach bypass on (200, 60, 60): red − green
        // starts at 140 and must shrink by more than 5.
        var cambio = (despues[canal] - despues[otro]) - (antes[canal] - antes[otro]);
        Assert.True(crece ? cambio > 5 : cambio < -5, $"{nombre}: {c}");
    }

    [Fact]
    public void ElCatalogoLlevaLosFiltrosDeRecursoYSusNombresAntiguos()
    {
        // Seventeen filters, and old names such as Vibrante resolve to their current entries.
        Assert.Equal(17, CatalogoDeFiltros.Todos.Count);
        Assert.Equal("Pop intenso", CatalogoDeFiltros.Buscar("Vibrante")?.Nombre);
        Assert.Equal("Frío intenso", CatalogoDeFiltros.Buscar("Azul dramático")?.Nombre);
        Assert.Null(CatalogoDeFiltros.Crear("Natural"));   // ahora es el Original: nada que pintar
        Assert.Null(CatalogoDeFiltros.Buscar("No existe"));
    }
}
