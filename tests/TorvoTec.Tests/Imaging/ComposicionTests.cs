/*
 * Exercises template composition from start to finish. A shared helper builds a 600x900 template
 * with one layer of each kind, plus two JPEG photos. The tests then check four things: that
 * composing it puts every layer in place and that the print sheet repeats the strip; that the
 * print generator writes strip, sheet and thumbnail with the watermark applied once; that
 * sharpening changes only edges; and that the template preview is rebuilt only when the definition
 * file is newer. Photo pixels are compared with a tolerance because the sources went through JPEG,
 * and QR contents are read back through ZXing.
 */
using SkiaSharp;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;

namespace TorvoTec.Tests.Imaging;

public class ComposicionTests
{
    /// <summary>
    /// Colours far apart in every channel, so the tolerant comparison in Lienzos.Parece (24 per
    /// channel by default) cannot mistake one for another after JPEG compression.
    /// </summary>
    private static readonly SKColor Rojo = new(220, 20, 20), Azul = new(20, 20, 220), Verde = new(20, 200, 20);

    /// <summary>Una plantilla de 600x900 con una capa de cada clase, y sus dos fotos.</summary>
    private static (Plantilla, string[]) Plantilla(Carpeta carpeta)
    {
        // The white background matters later: it is what shows through at (210, 310), where the
        // rotated figure's corner no longer reaches.
        var plantilla = new Plantilla { AnchoPx = 600, AltoPx = 900, ColorDeFondo = "#FFFFFF" };
        // The photo layers use indices 1 and 3, yet the checks expect the first photo in slot 1
        // and the second in slot 3. The last figure is a full-size red rectangle with Visible =
        // false; if it were drawn, it would cover every pixel checked below.
        plantilla.Capas.AddRange(new Capa[]
        {
            new CapaFoto { Indice = 1, X = 0, Y = 0, Ancho = 300, Alto = 300 },
            new CapaFoto { Indice = 3, X = 300, Y = 0, Ancho = 300, Alto = 300 },
            new CapaImagen { Ruta = Lienzos.Guardar(carpeta["logo.png"], 50, 50, Verde, formato: SKEncodedImageFormat.Png),
                X = 0, Y = 300, Ancho = 200, Alto = 200 },
            new CapaFigura { ColorRelleno = "#FFFF00", X = 200, Y = 300, Ancho = 200, Alto = 200, RotacionGrados = 45 },
            new CapaTexto { Texto = "Sesión {sesion}", Fuente = "DejaVu Sans", Tamano = 60, X = 0, Y = 520, Ancho = 600, Alto = 90 },
            new CapaDatoSesion { Campo = "evento", Tamano = 50, X = 0, Y = 620, Ancho = 400, Alto = 80 },
            new CapaCodigoQr { Contenido = "https://cabina.example/s/{sesion}", X = 400, Y = 700, Ancho = 200, Alto = 200 },
            new CapaFigura { ColorRelleno = "#FF0000", X = 0, Y = 0, Ancho = 600, Alto = 900, Visible = false },
        });
        // The photos are 400x200 and 200x400 while the slots are 300x300 squares, so only the slot
        // centres are checked, which the photo covers whatever the fitting.
        string[] fotos = [Lienzos.Guardar(carpeta["1.jpg"], 400, 200, Rojo), Lienzos.Guardar(carpeta["2.jpg"], 200, 400, Azul)];
        return (plantilla, fotos);
    }

    /// <summary>
    /// Session number 7 replaces {sesion} in the text and QR layers; the QR read-back expects the
    /// URL to end in 7.
    /// </summary>
    private static readonly ContextoDeSesion Contexto = new() { NumeroDeSesion = 7, NombreDelEvento = "Boda" };

    [Fact]
    public void LaTiraLlevaCadaCapaEnSuSitioYLaHojaVariasTiras()
    {
        using var carpeta = new Carpeta();
        var (plantilla, fotos) = Plantilla(carpeta);
        var compositor = new CompositorDePlantilla();

        // The composed strip is an in-memory bitmap that is never re-encoded, which is why flat
        // fills below can be compared exactly while photo pixels need a tolerance.
        using var tira = compositor.Componer(plantilla, fotos, Contexto);

        Assert.Equal((600, 900), (tira.Width, tira.Height));
        Assert.True(Lienzos.Parece(tira.GetPixel(150, 150), Rojo));    // hueco 1: la primera foto
        Assert.True(Lienzos.Parece(tira.GetPixel(450, 150), Azul));    // hueco 3: la segunda
        Assert.True(Lienzos.Parece(tira.GetPixel(100, 400), Verde));   // la imagen
        // The centre of the 200x200 figure is (300, 400), which stays yellow whatever the
        // rotation.
        Assert.Equal(new SKColor(255, 255, 0), tira.GetPixel(300, 400)); // la figura, girada:
        // If the square turns 45° about its centre, it becomes a diamond reaching about 141 px
        // (100·√2) along each axis. At (210, 310) the offsets are 90 and 90, so |dx|+|dy| = 180 >
        // 141 and the point falls on the white background.
        Assert.Equal(SKColors.White, tira.GetPixel(210, 310));           // su esquina queda fuera
        // Oscuros counts pixels whose channel sum is below 200. The thresholds only require
        // visible ink inside each layer's band, not any particular glyph layout.
        Assert.True(Lienzos.Oscuros(tira, new SKRectI(0, 520, 600, 610)) > 1000);  // el texto
        Assert.True(Lienzos.Oscuros(tira, new SKRectI(0, 620, 400, 700)) > 500);   // el dato de la sesión
        using (var qr = new SKBitmap(200, 200))
        {
            // Copies just the QR layer's 200x200 box, so ZXing sees the code alone and not the
            // rest of the strip.
            tira.ExtractSubset(qr, new SKRectI(400, 700, 600, 900));
            Assert.Equal("https://cabina.example/s/7", Lienzos.LeerQr(qr));
        }

        // Two strips and no paper size give a 1200x900 sheet, the strip repeated side by side. The
        // second copy's slots 1 and 3 therefore sit at x = 150+600 = 750 and x = 450+600 = 1050.
        using var hoja = compositor.ComponerHoja(tira, new HojaDeImpresion(2, null, 2));
        Assert.Equal((1200, 900), (hoja.Width, hoja.Height));
        Assert.True(Lienzos.Parece(hoja.GetPixel(750, 150), Rojo));
        Assert.True(Lienzos.Parece(hoja.GetPixel(1050, 150), Azul));
    }

    [Theory]
    [InlineData(600, 1800, 2, 4, 6, 1200, 1800, false)]   // dos tiras de 2x6 llenan el 4x6
    [InlineData(600, 1800, 2, 6, 8, 1800, 2400, false)]   // en un papel mayor manda el papel
    [InlineData(1800, 600, 2, 0, 0, 1800, 1200, true)]    // tiras apaisadas, una encima de otra
    public void LasMedidasDeLaHoja(int ancho, int alto, int tiras, double corto, double largo,
        int anchoHoja, int altoHoja, bool enVertical)
    {
        // A zero short side stands for no paper. The expected sheets equal the paper's inches
        // times 300: 4x6 gives 1200x1800, exactly two 600x1800 strips side by side, and 6x8 gives
        // 1800x2400. Landscape 1800x600 strips with no paper stack to 1800x1200 with enVertical
        // true.
        var hoja = new HojaDeImpresion(tiras, corto > 0 ? new MedidaDePapel(corto, largo) : null, 2);
        Assert.Equal((anchoHoja, altoHoja, enVertical), CompositorDePlantilla.MedidasDeLaHoja(ancho, alto, hoja));
    }

    [Fact]
    public void LaImpresionDejaLaTiraLaHojaYLaMiniaturaConLaMarca()
    {
        using var carpeta = new Carpeta();
        var (plantilla, fotos) = Plantilla(carpeta);
        var marcas = 0;

        // The thumbnail path points into a mini subfolder that does not exist yet. The watermark
        // callback counts its calls and paints a 100x100 magenta square at (0, 800).
        var resultado = new GeneradorDeImpresion().Generar(plantilla, fotos, Contexto, NivelNitidez.Alta,
            carpeta["1x.jpg"], carpeta["2x.jpg"], carpeta["mini/thumb.jpg"],
            mapa => { marcas++; using var c = new SKCanvas(mapa); c.Rect(SKColors.Magenta, 0, 800, 100, 100); },
            new HojaDeImpresion(2, null, 2));

        // One call, yet the magenta shows on both the strip (50, 850) and the sheet (650 = 50+600,
        // 850), so the sheet must be built from the already-marked strip.
        Assert.Equal(1, marcas);
        using var tira = SKBitmap.Decode(resultado.Ruta1x);
        using var hoja = SKBitmap.Decode(resultado.Ruta2x);
        using var mini = SKBitmap.Decode(resultado.RutaMiniatura);
        Assert.Equal((600, 900), (tira.Width, tira.Height));
        Assert.True(Lienzos.Parece(tira.GetPixel(50, 850), SKColors.Magenta));
        Assert.Equal((1200, 900), (hoja.Width, hoja.Height));
        Assert.True(Lienzos.Parece(hoja.GetPixel(650, 850), SKColors.Magenta));
        // 400x600 keeps the 2:3 ratio of the 600x900 strip.
        Assert.Equal((400, 600), (mini.Width, mini.Height));
    }

    [Fact]
    public void LaNitidezRealzaLosBordesYSinNivelNoToca()
    {
        using var arte = new SKBitmap(20, 10);
        // A 20x10 image, grey 100 on the left and grey 200 from x = 10 on, so the only edge lies
        // between columns 9 and 10.
        using (var c = new SKCanvas(arte)) { c.Clear(new SKColor(100, 100, 100)); c.Rect(new SKColor(200, 200, 200), 10, 0, 10, 10); }

        // With no sharpening level the same instance comes back, not a copy.
        Assert.Same(arte, Nitidez.Aplicar(arte, NivelNitidez.Ninguna));
        using var enfocado = Nitidez.Aplicar(arte, NivelNitidez.Alta);
        // Sharpening pushes past both sides of the edge: 100 drops below 90 and 200 rises above
        // 210. Column 2, far from the edge, stays exactly as it was.
        Assert.True(enfocado.GetPixel(9, 5).Red < 90);
        Assert.True(enfocado.GetPixel(10, 5).Red > 210);
        Assert.Equal(arte.GetPixel(2, 5), enfocado.GetPixel(2, 5));
    }

    [Fact]
    public void LaVistaPreviaSeDibujaYSoloSeRehaceSiLaPlantillaEsMasNueva()
    {
        using var carpeta = new Carpeta();
        var (plantilla, _) = Plantilla(carpeta);
        var definicion = carpeta["plantilla.json"];
        // The preview's freshness is judged against this file's modification time; its content is
        // irrelevant.
        File.WriteAllText(definicion, "{}");

        var ruta = VistaPreviaDePlantilla.Obtener(plantilla, carpeta.Ruta);

        Assert.Equal(carpeta[VistaPreviaDePlantilla.NombreDelFichero], ruta);
        using (var vista = SKBitmap.Decode(ruta))
        {
            // 100x150 is the 600x900 template at one sixth.
            Assert.Equal((100, 150), (vista.Width, vista.Height));
            // Slot 1 covers (0..50, 0..50) at this scale. The preview paints it as a flat colour
            // rather than a photo, since no photos are passed.
            Assert.Equal(new SKColor(0xE8, 0x3A, 0x4F), vista.GetPixel(5, 5)); // el hueco 1
        }
        var antes = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The preview is made newer than the definition, so the next call must leave it untouched
        // and its time unchanged.
        File.SetLastWriteTimeUtc(ruta!, antes);
        File.SetLastWriteTimeUtc(definicion, antes.AddHours(-1));
        VistaPreviaDePlantilla.Obtener(plantilla, carpeta.Ruta);
        Assert.Equal(antes, File.GetLastWriteTimeUtc(ruta!));

        // Now the definition is newer, so the call must rewrite the preview and its time moves.
        File.SetLastWriteTimeUtc(definicion, antes.AddHours(1));
        VistaPreviaDePlantilla.Obtener(plantilla, carpeta.Ruta);
        Assert.NotEqual(antes, File.GetLastWriteTimeUtc(ruta!));
    }
}
