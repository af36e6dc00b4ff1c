/*
 * Checks animation output from a session's photos: a GIF and an MP4 with a watermark callback,
 * plus failure cases that must give no result and leave no half-written files.
 */
using SkiaSharp;
using TorvoTec.Core.Modelo;
using TorvoTec.Media;

namespace TorvoTec.Tests.Media;

public class AnimacionesTests
{
    [Fact]
    public async Task LasFotosDeLaSesionDeDosTamanosDanGifYMp4ConLaMarcaDeAgua()
    {
        using var muestras = new Muestras();
        // Como en la pose: cuadros de la vista en vivo y, al final, la foto, de otro tamaño.
        var fotos = new[] { SKColors.SkyBlue, SKColors.Orange, SKColors.LightGreen }
            .Select((c, i) => i < 2 ? muestras.Imagen($"foto{i}.jpg", c) : muestras.Imagen($"foto{i}.jpg", c, 400, 266)).ToList();
        // The photos come in two sizes, yet every GIF frame must be 480x320 at the small size.
        // Reverso makes three photos play forward and back.
        var ajustes = new ModoGif { Tamano = TamanoAnimacion.Pequeno, RetardoEntreCuadrosMs = 200, Reverso = true };

        var resultado = await new GeneradorDeAnimaciones().GenerarAsync(fotos, ajustes,
            muestras.Ruta("sesion.gif"), muestras.Ruta("sesion.mp4"),
            marcaDeAgua: b => { using var l = new SKCanvas(b); l.DrawRect(0, 0, 60, 40, new SKPaint { Color = SKColors.Red }); });

        Assert.True(resultado.Correcto, resultado.Error);
        using var gif = SKCodec.Create(resultado.Gif!);
        Assert.Equal(4, gif.FrameCount); // ida y vuelta: 1, 2, 3, 2
        using var cuadro = SKBitmap.Decode(resultado.Gif!);
        Assert.Equal((480, 320), (cuadro.Width, cuadro.Height));
        var marca = cuadro.GetPixel(10, 10);
        // (10, 10) lies inside the 60x40 red rectangle drawn by the callback, so the mark is on
        // the frame.
        Assert.True(marca.Red > 200 && marca.Blue < 80, $"sin marca de agua: {marca}");
        // Over 1000 bytes only shows the MP4 holds real content.
        Assert.True(new FileInfo(resultado.Mp4!).Length > 1000);
    }

    [Fact]
    public async Task SinFotosNoHayAnimacionYUnFormatoQueFallaNoSeQuedaAMedias()
    {
        using var muestras = new Muestras();
        var vacio = await new GeneradorDeAnimaciones().GenerarAsync([], new ModoGif(), muestras.Ruta("a.gif"), muestras.Ruta("a.mp4"));
        Assert.False(vacio.Correcto);
        Assert.Null(vacio.Gif);

        // Una "foto" que no es imagen: FFmpeg falla en los dos formatos y no deja nada.
        File.WriteAllText(muestras.Ruta("mala.jpg"), "no es una imagen");
        var malo = await new GeneradorDeAnimaciones().GenerarAsync([muestras.Ruta("mala.jpg")], new ModoGif(),
            muestras.Ruta("b.gif"), muestras.Ruta("b.mp4"));
        Assert.False(malo.Correcto);
        Assert.NotNull(malo.Error);
        // When both formats fail, neither target file is left behind.
        Assert.False(File.Exists(muestras.Ruta("b.gif")));
        Assert.False(File.Exists(muestras.Ruta("b.mp4")));
    }
}
