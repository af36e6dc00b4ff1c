/*
 * Records a boomerang from the simulated camera's live view, then checks the clip with ffmpeg. The
 * frame count must match a forward-and-back sequence built from the frames taken, and the first
 * frame must be 480×320 with the watermark callback's red rectangle drawn in. UltimoRecuento, read
 * after GrabarAsync, is the number of forward frames the expected count is derived from.
 */
using SkiaSharp;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Media;

namespace TorvoTec.Tests.Media;

public class GrabacionTests
{
    [Fact]
    public async Task LaVistaEnVivoDeLaCamaraSimuladaSaleEnUnBoomerangDeIdaYVuelta()
    {
        using var muestras = new Muestras();
        await using var camara = new CamaraSimulada();
        var grabador = new GrabadorDeVistaEnVivo();
        // Como la cabina: cada fotograma que llega va al grabador si lo quiere.
        camara.FotogramaRecibido += jpeg => { if (grabador.QuiereFotograma()) grabador.Recibir(jpeg); };
        await camara.IniciarAsync();
        await camara.IniciarVistaEnVivoAsync();

        var captura = new ConfiguracionCaptura { Boomerang = { Tamano = TamanoAnimacion.Pequeno } };
        var (clip, error) = await grabador.GrabarAsync(TimeSpan.FromSeconds(1.5), muestras.Ruta("clips/boomerang.mp4"),
            ModoCaptura.Boomerang, captura, CancellationToken.None,
            marcaDeAgua: b => { using var l = new SKCanvas(b); l.DrawRect(0, 0, 60, 40, new SKPaint { Color = SKColors.Red }); });
        await camara.PararVistaEnVivoAsync();

        Assert.True(clip is not null, error);
        var ida = grabador.UltimoRecuento;
        Assert.True(ida >= 5, $"{ida} fotogramas");

        // La vuelta repite los de en medio al revés: 2·n − 2 fotogramas en total.
        var ffmpeg = new Ffmpeg();
        var recuento = await ffmpeg.EjecutarAsync($"-i \"{clip}\" -map 0:v -c copy -f null -");
        // With 8 frames taken, the clip holds 8 + 6 = 14, so ffmpeg's null-output stats show
        // frame=14; \b keeps that from matching a longer number such as 140.
        Assert.Matches($@"frame=\s*{2 * ida - 2}\b", recuento.Salida);

        var primero = muestras.Ruta("primero.png");
        Assert.True((await ffmpeg.EjecutarAsync($"-y -i \"{clip}\" -frames:v 1 \"{primero}\"")).Correcto);
        using var cuadro = SKBitmap.Decode(primero);
        Assert.Equal((480, 320), (cuadro.Width, cuadro.Height));
        Assert.True(cuadro.GetPixel(10, 10).Red > 200, "sin marca de agua");
    }
}
