/*
 * Runs the Ffmpeg wrapper against a real ffmpeg. The first test expects Correcto with a null Error
 * for a generated clip, and a failed run with Error set and the missing file named in Salida. The
 * second cancels a run with no end after 500 ms and expects OperationCanceledException.
 */
using TorvoTec.Media;

namespace TorvoTec.Tests.Media;

public class FfmpegTests
{
    [Fact]
    public async Task ElCodificadorDeWindowsSeCambiaDondeFaltaYElErrorSoloVaConElFallo()
    {
        using var muestras = new Muestras();
        var clip = muestras.Ruta("clip.mp4");

        // La orden de los llamadores, con h264_mf: sale igual en Linux.
        var bien = await new Ffmpeg().EjecutarAsync(
            $"-y -f lavfi -i testsrc=size=320x240:rate=10 -t 1 -c:v h264_mf -pix_fmt yuv420p \"{clip}\"");
        // Salida is passed as the failure message, so a broken encode shows ffmpeg's own output.
        Assert.True(bien.Correcto, bien.Salida);
        Assert.Null(bien.Error);
        Assert.True(File.Exists(clip));

        var mal = await new Ffmpeg().EjecutarAsync($"-y -i \"{muestras.Ruta("no-existe.mp4")}\" \"{muestras.Ruta("x.jpg")}\"");
        Assert.False(mal.Correcto);
        Assert.NotNull(mal.Error);
        Assert.Contains("no-existe.mp4", mal.Salida);
    }

    [Fact]
    public async Task CancelarTerminaFfmpegYLanzaLaCancelacion()
    {
        using var cancelar = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new Ffmpeg().EjecutarAsync("-f lavfi -i testsrc=rate=5 -f null -", cancelar.Token));
        // testsrc without -t never ends, so returning within 10 s shows EjecutarAsync gave up on
        // the run instead of waiting for it.
        Assert.True(reloj.Elapsed < TimeSpan.FromSeconds(10));
    }
}
