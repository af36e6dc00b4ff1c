using SkiaSharp;

namespace TorvoTec.Media;

/// <summary>
/// La marca de agua de un clip: una imagen PNG transparente del tamaño del
/// video sobre la que se dibuja la marca.
/// </summary>
internal static class MarcaDeAguaDelClip
{
    /// <summary>Lee la medida de una imagen; null si no se puede leer.</summary>
    public static (int Ancho, int Alto)? Medidas(string jpeg)
    {
        // SKCodec.Create yields null when the file is missing or not a readable image, and the
        // null-conditional turns that into a null result instead of an exception.
        using var lectura = SKCodec.Create(jpeg);
        var info = lectura?.Info;
        return info is null ? null : (info.Value.Width, info.Value.Height);
    }

    /// <summary>Dibuja la marca de agua en una imagen transparente de la medida
    /// dada, la guarda como PNG en la carpeta y devuelve su ruta.</summary>
    public static string Crear(Action<SKBitmap> dibujar, int ancho, int alto, string carpeta)
    {
        // The file name is fixed, so every call with the same folder overwrites the previous mark.
        var ruta = Path.Combine(carpeta, "marca_de_agua.png");
        using var bitmap = new SKBitmap(new SKImageInfo(ancho, alto, SKColorType.Rgba8888, SKAlphaType.Premul));
        // Clearing to transparent keeps every pixel the callback leaves untouched see-through when
        // the PNG is laid over the video.
        bitmap.Erase(SKColors.Transparent);
        dibujar(bitmap);

        using var datos = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var salida = File.Create(ruta);
        datos.SaveTo(salida);
        return ruta;
    }
}
