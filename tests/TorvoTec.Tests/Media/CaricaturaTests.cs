/*
 * Tests the caricature outputs: stroke drawings read from JSON, a video that goes from a blank
 * page through the strokes to the coloured image, the caption under a caricature, and the mural
 * poster with its column layout. Videos are checked through the Ffmpeg helper, which is run both
 * to read the duration and to pull single frames for pixel checks.
 */
using SkiaSharp;
using TorvoTec.Media;
using TorvoTec.Media.Stickers;

namespace TorvoTec.Tests.Media;

public class CaricaturaTests
{
    [Fact]
    public async Task ElVideoDelDibujoVaDelBlancoALosTrazosYAcabaEnColor()
    {
        using var muestras = new Muestras();
        var caricatura = muestras.Imagen("caricatura.png", SKColors.Orange, 360, 240);
        // Strokes are flat lists of coordinate pairs. The [5] entry and the "x" entry are dropped,
        // leaving the two valid strokes.
        File.WriteAllText(muestras.Ruta("trazos.json"),
            """{"ancho":360,"alto":240,"trazos":[[20,20,340,20,340,220],[20,220,180,120],[5],"x"]}""");
        var dibujo = DibujoEnTrazos.Leer(muestras.Ruta("trazos.json"))!;
        Assert.Equal(2, dibujo.Trazos.Count);

        var video = muestras.Ruta("dibujo/video.mp4");
        // A null result means the video was created; an error comes back as non-null.
        Assert.Null(await VideoDelDibujo.CrearAsync(caricatura, dibujo, video));

        var ffmpeg = new Ffmpeg();
        // FFmpeg prints the input's details when run with only -i, and the duration must be 10.8
        // s.
        Assert.Contains("Duration: 00:00:10.8", (await ffmpeg.EjecutarAsync($"-i \"{video}\"")).Salida);
        // El más oscuro de una columna corta, que el trazo es fino.
        SKColor Fotograma(double segundo, int x, int y)
        {
            var png = muestras.Ruta($"f{segundo}.png");
            Assert.True(ffmpeg.EjecutarAsync($"-y -ss {segundo} -i \"{video}\" -frames:v 1 \"{png}\"").Result.Correcto);
            using var b = SKBitmap.Decode(png);
            // 720x480 doubles the 360x240 drawing, so drawing coordinates are multiplied by 2
            // below.
            Assert.Equal((720, 480), (b.Width, b.Height));
            // Takes the darkest of nine rows (y−4 to y+4) so a thin line is found even a few
            // pixels off.
            return Enumerable.Range(y - 4, 9).Select(f => b.GetPixel(x, f)).MinBy(c => c.Red);
        }
        Assert.True(Fotograma(0.1, 360, 40).Red > 240);            // en blanco
        // (360, 40) is the first stroke's top segment, y = 20 doubled.
        Assert.True(Fotograma(6.0, 360, 40).Red < 100);            // el primer trazo ya está
        // The second stroke runs from (40, 440) to (360, 240) at video scale. At x = 320, t =
        // 280/320 = 0.875, so y = 440 − 200·0.875 = 265, near the stroke's end.
        Assert.True(Fotograma(6.0, 320, 265).Red > 240);           // el segundo aún no llega al final
        Assert.True(Fotograma(6.85, 320, 265).Red < 100);          // y al acabar el lápiz, sí
        var final = Fotograma(10.5, 100, 100);                     // en color
        Assert.True(final.Red > 200 && final.Blue < 80, final.ToString());

        // A JSON file passed as the image makes creation fail.
        Assert.NotNull(await VideoDelDibujo.CrearAsync(muestras.Ruta("trazos.json"), dibujo, muestras.Ruta("otro.mp4")));
    }

    [Theory]
    [InlineData("""{"ancho":10,"alto":10,"trazos":[[1,2,3]]}""")]   // un trazo sin dos puntos
    [InlineData("""{"ancho":0,"alto":10,"trazos":[[1,2,3,4]]}""")]  // sin lienzo
    [InlineData("""{"alto":10,"trazos":[[1,2,3,4]]}""")]
    [InlineData("""[1,2,3,4]""")]
    [InlineData("""{"ancho":10,""")]
    public void UnDibujoQueNoSeEntiendeNoSeLee(string json)
    {
        using var muestras = new Muestras();
        File.WriteAllText(muestras.Ruta("t.json"), json);
        // Both malformed JSON and a missing file read as null.
        Assert.Null(DibujoEnTrazos.Leer(muestras.Ruta("t.json")));
        Assert.Null(DibujoEnTrazos.Leer(muestras.Ruta("no-existe.json")));
    }

    [Fact]
    public void LaCaricaturaLlevaSuPieDebajoYSinTextosNoSeEscribe()
    {
        using var muestras = new Muestras();
        var caricatura = muestras.Imagen("c.png", SKColors.White, 600, 400);

        // A long message and a 400 px-high image: the height must exceed 500, so the caption adds
        // more than 100 px.
        Assert.True(PieDeLaCaricatura.Componer(caricatura, muestras.Ruta("pie.png"), "Boda de Ana", "Ana y Luis",
            "Que la fiesta no acabe nunca y que todos bailen hasta el amanecer con alegría"));
        using var conPie = SKBitmap.Decode(muestras.Ruta("pie.png"));
        Assert.Equal(600, conPie.Width);
        Assert.True(conPie.Height > 500);
        var tinta = 0;
        // Counts dark pixels below the image, every second column.
        for (var y = 400; y < conPie.Height; y++)
            for (var x = 0; x < 600; x += 2)
                if (conPie.GetPixel(x, y).Red < 128) tinta++;
        Assert.True(tinta > 200, "el pie no tiene texto");

        // Blank, null and empty texts give false and write no file.
        Assert.False(PieDeLaCaricatura.Componer(caricatura, muestras.Ruta("nada.png"), " ", null, ""));
        Assert.False(File.Exists(muestras.Ruta("nada.png")));
    }

    [Fact]
    public void ElPosterDelMuralLlevaTodasLasCaricaturasEnUnA3()
    {
        using var muestras = new Muestras();
        var copias = new[] { SKColors.Orange, SKColors.SkyBlue, SKColors.Pink }
            .Select((c, i) => muestras.Imagen($"c{i}.jpg", c, 200, 300)).Append(muestras.Ruta("falta.jpg")).ToList();

        // Three of the four paths exist; the count returned is how many were placed.
        Assert.Equal(3, PosterDelMural.Crear(copias, "Boda de Ana", "www.cabina.example", muestras.Ruta("mural/poster.jpg")));
        using var codec = SKCodec.Create(muestras.Ruta("mural/poster.jpg"));
        Assert.Equal((PosterDelMural.Ancho, PosterDelMural.Alto), (codec.Info.Width, codec.Info.Height));

        // With no readable image the count is 0 and no poster is written.
        Assert.Equal(0, PosterDelMural.Crear([muestras.Ruta("falta.jpg")], "t", "w", muestras.Ruta("vacio.jpg")));
        Assert.False(File.Exists(muestras.Ruta("vacio.jpg")));
    }

    [Theory]
    [InlineData(1, 1)]
    [InlineData(4, 2)]
    [InlineData(9, 3)]
    public void ElMuralRepartePorColumnasSinSalirse(int copias, int columnas)
    {
        // Reparto returns columns, thumbnail width, row height and gap. Four copies give 2 columns
        // and 2 rows, nine give 3 and 3, and the checks confirm the grid fits 3000x4000, allowing
        // half a pixel for float rounding.
        var (cols, miniatura, alto, hueco) = PosterDelMural.Reparto(copias, 3000, 4000);
        Assert.Equal(columnas, cols);
        var filas = (int)Math.Ceiling(copias / (double)cols);
        Assert.True(cols * miniatura + (cols - 1) * hueco <= 3000.5f);
        Assert.True(filas * alto + (filas - 1) * hueco <= 4000.5f);
    }
}
