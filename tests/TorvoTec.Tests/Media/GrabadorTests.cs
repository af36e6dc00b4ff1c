/*
 * Exercises GrabadorDeVistaEnVivo without a camera by calling Recibir by hand. The tests cover the
 * frame-rate formula, a take started with TomarAsync and ended with Terminar, and the no-frames
 * and cancelled paths. A take saves its frames as numbered JPEGs in its own folder, and disposing
 * the take deletes that folder.
 */
using SkiaSharp;
using TorvoTec.Core.Modelo;
using TorvoTec.Media;

namespace TorvoTec.Tests.Media;

public class GrabadorTests
{
    /// <summary>
    /// The rows fix the rate as frames over seconds, with the seconds raised to at least 0.5 and
    /// the result held between 1 and 40: 10 in 0.1 s gives 10 / 0.5 = 20, 100 in 1 s is capped at
    /// 40, and 1 in 5 s is raised from 0.2 to 1.
    /// </summary>
    [Theory]
    [InlineData(10, 0.1, 20)]   // al menos medio segundo grabado
    [InlineData(100, 1.0, 40)]  // no más de 40 por segundo
    [InlineData(1, 5.0, 1)]     // ni menos de 1
    [InlineData(50, 2.0, 25)]
    public void LaVelocidadDelVideoSaleDeLoGrabado(int fotogramas, double segundos, double esperado)
        => Assert.Equal(esperado, GrabadorDeVistaEnVivo.FotogramasPorSegundo(fotogramas, TimeSpan.FromSeconds(segundos)));

    [Fact]
    public async Task LaTomaGuardaComoMuchoUnaCada25MsNadaEnPausaYAcabaAlTerminar()
    {
        var grabador = new GrabadorDeVistaEnVivo();
        var jpeg = Muestras.Jpeg(SKColors.SkyBlue);
        grabador.Recibir(jpeg); // sin grabar: se ignora
        Assert.False(grabador.QuiereFotograma());

        var toma = grabador.TomarAsync(TimeSpan.FromSeconds(20), CancellationToken.None);
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        grabador.Recibir(jpeg);
        grabador.Recibir(jpeg); // antes de 25 ms: fuera
        // If both calls fell within 25 ms, the second was dropped and 2 frames are kept; on a slow
        // machine it is kept too, giving 3.
        var seguidas = reloj.ElapsedMilliseconds < 25;
        await Task.Delay(60);
        grabador.Pausar();
        Assert.True(grabador.EnPausa);
        grabador.Recibir(jpeg); // en pausa: fuera
        grabador.Reanudar();
        grabador.Recibir(jpeg);
        grabador.Terminar();

        using var tomada = await toma;
        var esperadas = seguidas ? 2 : 3;
        Assert.Equal(esperadas, tomada.Cantidad);
        Assert.Equal(esperadas, grabador.UltimoRecuento);
        Assert.Equal(Enumerable.Range(1, esperadas).Select(i => $"{i:D5}.jpg"),
            Directory.GetFiles(tomada.Carpeta).Select(Path.GetFileName).Order());
        Assert.True(grabador.Grabado < TimeSpan.FromSeconds(20));
        tomada.Dispose();
        Assert.False(Directory.Exists(tomada.Carpeta));
    }

    [Fact]
    public async Task SinVistaEnVivoNoHayClipYCancelarNoDejaNada()
    {
        using var muestras = new Muestras();
        var grabador = new GrabadorDeVistaEnVivo();
        var (clip, error) = await grabador.GrabarAsync(TimeSpan.FromMilliseconds(200), muestras.Ruta("clip.mp4"),
            ModoCaptura.Video, new ConfiguracionCaptura(), CancellationToken.None);
        Assert.Null(clip);
        Assert.Contains("vista en vivo", error);
        Assert.False(File.Exists(muestras.Ruta("clip.mp4")));

        using var cancelar = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        // After the cancelled take the recorder no longer asks for frames.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => grabador.TomarAsync(TimeSpan.FromSeconds(20), cancelar.Token));
        Assert.False(grabador.QuiereFotograma());
    }
}
