using SkiaSharp;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Imaging;

/// <summary>
/// La pasada de nitidez del arte final antes de imprimir y la escritura de las copias en JPEG.
/// </summary>
public static class Nitidez
{
    /// <summary>
    /// Cuánto pesan los vecinos que se restan en la máscara de enfoque de cada nivel.
    /// </summary>
    private static float Fuerza(NivelNitidez nivel) => nivel switch
    {
        NivelNitidez.Baja => 0.2f,
        NivelNitidez.Media => 0.4f,
        NivelNitidez.Alta => 0.7f,
        _ => 0f
    };

    /// <summary>
    /// El arte con la nitidez del nivel. Con <see cref="NivelNitidez.Ninguna"/> vuelve el mismo
    /// mapa, sin tocar un byte; si no, uno nuevo y el de partida queda como estaba.
    /// </summary>
    public static SKBitmap Aplicar(SKBitmap arte, NivelNitidez nivel)
    {
        var k = Fuerza(nivel);
        // Ninguna, or any unlisted level, returns the same instance. Callers compare references to
        // decide whether to dispose.
        if (k <= 0) return arte;

        // El centro suma lo que se quita a los cuatro vecinos: el color medio no cambia y los
        // bordes ganan contraste.
        float[] nucleo = [0, -k, 0, -k, 1 + 4 * k, -k, 0, -k, 0];
        // Divisor 1 and bias 0. Clamp repeats edge pixels so the border is not darkened by outside
        // zeros, and alpha is not convolved.
        using var filtro = SKImageFilter.CreateMatrixConvolution(new SKSizeI(3, 3), nucleo, 1f, 0f,
            new SKPointI(1, 1), SKShaderTileMode.Clamp, false);

        var enfocado = new SKBitmap(arte.Width, arte.Height, arte.ColorType, arte.AlphaType);
        using var pincel = new SKCanvas(enfocado);
        using var pintura = new SKPaint { ImageFilter = filtro };
        // Transparent areas come out over white rather than black once saved as JPEG.
        pincel.Clear(SKColors.White);
        pincel.DrawBitmap(arte, 0, 0, pintura);
        return enfocado;
    }

    /// <summary>Guarda el mapa en JPEG con esa calidad, creando la carpeta si falta.</summary>
    public static void GuardarJpeg(SKBitmap mapa, string ruta, int calidad = 95)
    {
        var carpeta = Path.GetDirectoryName(ruta);
        // A bare file name has no folder, so nothing is created.
        if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);

        using var imagen = SKImage.FromBitmap(mapa);
        // Encode can return null. Raising InvalidOperationException lets callers that catch it
        // fall back.
        using var jpeg = imagen.Encode(SKEncodedImageFormat.Jpeg, calidad)
            ?? throw new InvalidOperationException("No se pudo codificar la imagen en JPEG.");
        using var salida = File.Create(ruta);
        jpeg.SaveTo(salida);
    }
}
