/*
 * Encodes a one-second solid red 320×240 clip, then checks that PortadaDeVideo writes its first
 * frame as a 640×480 JPEG, creating the portada folder, and returns false for a video that doesn't
 * exist.
 */
using SkiaSharp;
using TorvoTec.Media;

namespace TorvoTec.Tests.Media;

public class VideoTests
{
    [Fact]
    public async Task LaPortadaEsElPrimerFotogramaA640()
    {
        using var muestras = new Muestras();
        var video = muestras.Ruta("clip.mp4");
        Assert.True((await new Ffmpeg().EjecutarAsync(
            $"-y -f lavfi -i color=c=red:size=320x240:rate=10 -t 1 -c:v h264_mf -pix_fmt yuv420p \"{video}\"")).Correcto);

        Assert.True(await new PortadaDeVideo().CrearAsync(video, muestras.Ruta("portada/clip.jpg")));
        using var portada = SKBitmap.Decode(muestras.Ruta("portada/clip.jpg"));
        Assert.Equal((640, 480), (portada.Width, portada.Height));
        // Red at the centre shows the cover came from the clip's frame.
        Assert.True(portada.GetPixel(320, 240).Red > 200);

        Assert.False(await new PortadaDeVideo().CrearAsync(muestras.Ruta("no-existe.mp4"), muestras.Ruta("x.jpg")));
    }
}
