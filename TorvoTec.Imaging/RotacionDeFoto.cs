using SkiaSharp;

namespace TorvoTec.Imaging;

/// <summary>
/// Mete la foto recién tomada en la orientación de la plantilla a la que el Editor
/// la va a encajar.
///
/// <para>
/// El encaje cubrir recorta lo que sobra: con una foto en horizontal en un hueco
/// vertical, la plantilla pierde media foto. Por eso la foto se gira en cuartos de
/// vuelta antes de llegar al editor.
/// </para>
///
/// <para>
/// Es SkiaSharp puro, sin Android ni cámara.
/// </para>
/// </summary>
public static class RotacionDeFoto
{
    /// <summary>
    /// Gira la foto del fichero <paramref name="rutaFoto"/> <paramref name="grados"/> y devuelve
    /// dónde ha quedado (puede ser el mismo de antes si no se ha podido girar o guardar).
    /// <para>
    /// <paramref name="avisar"/> recibe por qué no se ha hecho (sin destino, sin
    /// permiso de escritura, disco lleno); la foto de partida sobrevive igual.
    /// </para>
    /// </summary>
    public static string AplicarAFichero(string rutaFoto, string destino, int grados, Action<string>? avisar = null)
    {
        // Both bitmaps live outside the try so the finally disposes them on every exit: early
        // returns, success and caught exceptions.
        SKBitmap? foto = null, rotada = null;
        try
        {
            foto = Imagenes.Abrir(rutaFoto);
            if (foto is null)
            {
                // An unreadable photo returns the original path without calling avisar.
                return rutaFoto;
            }

            rotada = Girar(foto, grados);
            if (rotada is null)
            {
                // A non-quarter turn, including 0 or 360, leaves the file as it was and returns
                // its path.
                return rutaFoto;
            }

            using SKImage imagen = SKImage.FromBitmap(rotada);
            using var codificada = imagen.Encode(SKEncodedImageFormat.Jpeg, 95);

            // A bare file name gives an empty directory, and CreateDirectory then throws
            // ArgumentException, which ends up in avisar.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destino)!);
            using var salida = System.IO.File.Create(destino);
            codificada.SaveTo(salida);
            return destino;
        }
        catch (Exception error) when (error is System.IO.IOException
            or UnauthorizedAccessException or ArgumentException
            or OutOfMemoryException or InvalidOperationException)
        {
            // Only these exception types become a warning; any other propagates. The source file
            // has not been written, so returning its path stays usable.
            avisar?.Invoke(error.Message);
            return rutaFoto;
        }
        finally
        {
            foto?.Dispose();
            rotada?.Dispose();
        }
    }

    /// <summary>
    /// La misma foto girada 90, 180 o 270 grados; null con cualquier otro giro.
    /// </summary>
    public static SKBitmap? Girar(SKBitmap origen, int grados)
    {
        // C# % keeps the sign, so this maps any value into 0..359: -90 gives 270, 450 gives 90.
        int izquierda = ((grados % 360) + 360) % 360;
        // Solo cuartos de vuelta: con otro giro quedarían trozos fuera.
        if (izquierda is not (90 or 180 or 270))
        {
            return null;
        }

        // Quarter turns swap the sides: a 4000x3000 photo at 90 or 270 becomes 3000x4000; at 180
        // it stays 4000x3000.
        int ancho = izquierda == 180 ? origen.Width : origen.Height;
        int alto  = izquierda == 180 ? origen.Height : origen.Width;

        var salida = new SKBitmap(ancho, alto, origen.ColorType, origen.AlphaType);
        using var pincel = new SKCanvas(salida);
        // Centre on the new bitmap, rotate, then shift back by half the source, so both centres
        // coincide and nothing is cut.
        pincel.Translate(ancho / 2f, alto / 2f);
        pincel.RotateDegrees(izquierda);
        pincel.Translate(-origen.Width / 2f, -origen.Height / 2f);
        pincel.DrawBitmap(origen, 0f, 0f);
        return salida;
    }
}
