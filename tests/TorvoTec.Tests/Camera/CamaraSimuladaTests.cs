/*
 * Runs the simulated camera through start, live view, stop and one capture into a temporary
 * folder, then checks the state it reported, the size of a live-view frame, that the shutter fired
 * once and the size of the photo written to disk.
 */
using SkiaSharp;
using TorvoTec.Camera;
using TorvoTec.Tests.Imaging;

namespace TorvoTec.Tests.Camera;

public class CamaraSimuladaTests
{
    [Fact]
    public async Task ArrancaDaVistaEnVivoYDisparaUnaFotoAlDisco()
    {
        using var carpeta = new Carpeta();
        await using var camara = new CamaraSimulada();
        EstadoDeCamara? estado = null;
        var fotogramas = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var recibidos = 0;
        var disparos = 0;
        camara.EstadoCambiado += e => estado = e;
        // Frames may be raised on another thread, so the count uses Interlocked, and the test
        // keeps the third frame rather than the first.
        camara.FotogramaRecibido += f => { if (Interlocked.Increment(ref recibidos) == 3) fotogramas.TrySetResult(f); };
        camara.Disparado += () => disparos++;

        await camara.IniciarAsync();
        await camara.IniciarVistaEnVivoAsync();
        // The 20-second limit makes a stalled live view fail the test instead of hanging it.
        var fotograma = await fotogramas.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await camara.PararVistaEnVivoAsync();
        var ruta = await camara.CapturarAsync(carpeta["capturas/foto_1.jpg"]);

        Assert.True(estado!.Conectada);
        Assert.Equal([("SIMULADA", false), ("WEBCAM", true)], estado.Camaras.Select(c => (c.Id, c.EsWebcam)));
        using (var cuadro = SKBitmap.Decode(fotograma))
            Assert.Equal((960, 640), (cuadro.Width, cuadro.Height));
        Assert.Equal(carpeta["capturas/foto_1.jpg"], ruta);
        Assert.Equal(1, disparos);
        using var foto = SKBitmap.Decode(ruta);
        Assert.Equal((1800, 1200), (foto.Width, foto.Height));
    }
}
