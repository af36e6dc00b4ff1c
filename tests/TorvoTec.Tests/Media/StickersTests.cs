/*
 * Drives AyudanteDeStickers through tracing, sheet mounting, printing and status, using images
 * made by Muestras. The first test expects a drawing with strokes, a sheet with its control file,
 * and a print that fails with SIN_PIXCUT while still reporting steps and a log. The second feeds
 * an undecodable file and a blank image and expects null results with one reason each through the
 * callback. It also expects SIN_HOJA for a folder that holds no sheet.
 */
using SkiaSharp;
using TorvoTec.Media.Stickers;

namespace TorvoTec.Tests.Media;

/// <summary>El ayudante de stickers de stubs/, que el proyecto de pruebas deja junto a ellas.</summary>
public class StickersTests
{
    [Fact]
    public async Task ElAyudanteTrazaMontaYDiceQueNoHayPixcut()
    {
        using var muestras = new Muestras();
        Assert.True(AyudanteDeStickers.Disponible);
        var ayudante = new AyudanteDeStickers();
        await ayudante.WarmUpAsync(CancellationToken.None);

        var fallos = new List<string>();
        // The last argument receives each failure reason; an empty list means the trace went
        // through.
        var dibujo = await ayudante.TrazarAsync(muestras.Imagen("caricatura.png", SKColors.White), muestras.Ruta("trazos.json"),
            CancellationToken.None, fallos.Add);
        Assert.Empty(fallos);
        Assert.NotNull(dibujo);
        Assert.True(dibujo.Trazos.Count > 0 && dibujo.Largo > 100);

        var hoja = await ayudante.MontarAsync(muestras.Imagen("ia.png", SKColors.White, 400, 600), muestras.Ruta("hoja"),
            6, "SnapStickers", "www.fotocabina.example", CancellationToken.None, fallos.Add);
        Assert.Empty(fallos);
        Assert.NotNull(hoja);
        Assert.Equal(2, hoja.Piezas); // el círculo cae en las dos casillas del centro
        Assert.True(File.Exists(hoja.Hoja) && File.Exists(hoja.Control));

        var pasos = new List<string>();
        // Printing works from the folder that MontarAsync filled.
        var impresion = await ayudante.ImprimirAsync(hoja.Carpeta, pasos.Add);
        Assert.False(impresion.Correcto);
        Assert.Equal("SIN_PIXCUT", impresion.Code);
        Assert.NotEmpty(pasos);
        Assert.Contains("pixcut", impresion.Registro);

        var estado = await ayudante.EstadoAsync();
        // With nothing connected, the status reports zero devices and not ready.
        Assert.Equal((0, false), (estado.Conectadas, estado.Lista));
    }

    [Fact]
    public async Task LoQueElAyudanteNoPuedeHacerLlegaComoMotivo()
    {
        using var muestras = new Muestras();
        var ayudante = new AyudanteDeStickers();
        File.WriteAllText(muestras.Ruta("no-es-imagen.png"), "texto");

        var motivos = new List<string>();
        Assert.Null(await ayudante.TrazarAsync(muestras.Ruta("no-es-imagen.png"), muestras.Ruta("t.json"), CancellationToken.None, motivos.Add));

        // Una imagen en blanco no tiene stickers que montar.
        using (var blanco = new SKBitmap(200, 300))
        {
            blanco.Erase(SKColors.White);
            using var png = blanco.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(muestras.Ruta("blanco.png"), png.ToArray());
        }
        Assert.Null(await ayudante.MontarAsync(muestras.Ruta("blanco.png"), muestras.Ruta("hoja"), 8, "t", "w",
            CancellationToken.None, motivos.Add));

        var sinHoja = await ayudante.ImprimirAsync(muestras.Carpeta, _ => { });
        Assert.Equal("SIN_HOJA", sinHoja.Code);
        Assert.NotNull(sinHoja.Error);
        // There are two reasons: one from the trace and one from the mount. ImprimirAsync reports
        // through Code and Error, and it was given a callback that drops its steps.
        Assert.Equal(2, motivos.Count);
        Assert.All(motivos, m => Assert.False(string.IsNullOrWhiteSpace(m)));
    }
}
