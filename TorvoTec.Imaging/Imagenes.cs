using SkiaSharp;

namespace TorvoTec.Imaging;

/// <summary>
/// Abre las fotos del disco tal como se ven: derechas según la orientación que la cámara dejó
/// escrita en la foto.
/// </summary>
public static class Imagenes
{
    /// <summary>La imagen del fichero, ya derecha; null si no existe o no se puede leer.</summary>
    public static SKBitmap? Abrir(string ruta)
    {
        try
        {
            // A blank or missing path returns null before any file is opened.
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) return null;
            using var codec = SKCodec.Create(ruta);
            if (codec is null) return null;

            var mapa = SKBitmap.Decode(codec);
            // Decoding yields the pixels in stored orientation; Enderezar then applies the
            // orientation recorded in the file.
            return mapa is null ? null : Enderezar(mapa, codec.EncodedOrigin);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Pone derecha una imagen leída con esa orientación; si ya lo está, vuelve la misma y, si no,
    /// una nueva y suelta la de partida.
    /// </summary>
    internal static SKBitmap Enderezar(SKBitmap mapa, SKEncodedOrigin origen)
    {
        // Each matrix maps a stored (x, y) into the upright image. TopRight sends x to w - x.
        // RightTop sends (x, y) to (h - y, x), so the output is h wide.
        float w = mapa.Width, h = mapa.Height;

        // Dónde cae cada punto (x, y) de lo guardado en la imagen derecha.
        SKMatrix? giro = origen switch
        {
            SKEncodedOrigin.TopRight    => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft  => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop     => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop    => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            SKEncodedOrigin.LeftBottom  => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
            _ => null
        };
        // TopLeft or unknown orientations return the same instance, not disposed. Callers must
        // allow for the result being the input.
        if (giro is not { } matriz) return mapa;

        // This relies on the enum order: LeftTop and the origins after it are the rotated ones,
        // whose width and height swap.
        bool deLado = origen >= SKEncodedOrigin.LeftTop;
        var derecha = new SKBitmap(deLado ? mapa.Height : mapa.Width, deLado ? mapa.Width : mapa.Height,
            mapa.ColorType, mapa.AlphaType);
        using (var pincel = new SKCanvas(derecha))
        {
            pincel.SetMatrix(matriz);
            pincel.DrawBitmap(mapa, 0, 0);
        }
        // The input is disposed here, so callers must not use mapa after a rotation.
        mapa.Dispose();
        return derecha;
    }
}
