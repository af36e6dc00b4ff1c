/*
 * Flips a photo horizontally and saves it as JPEG at quality 95, returning the saved path; if the
 * photo cannot be opened or one of the caught exceptions occurs, it returns the original path
 * instead.
 */
using System;
using System.IO;
using SkiaSharp;

namespace TorvoTec.Imaging;

/// <summary>
/// El efecto espejo de la foto: la voltea en horizontal y la guarda en JPEG.
/// </summary>
public static class EspejoDeFoto
{
    public static string AplicarAFichero(string rutaFoto, string destino, Action<string>? avisar = null)
    {
        SKBitmap? foto = null, espejada = null;
        try
        {
            foto = Imagenes.Abrir(rutaFoto);
            if (foto is null) return rutaFoto;

            espejada = new SKBitmap(foto.Width, foto.Height, foto.ColorType, foto.AlphaType);
            using (var pincel = new SKCanvas(espejada))
            {
                // Translating by the width before mirroring x maps each column x to width minus x,
                // so the flipped picture stays on the canvas.
                pincel.Translate(foto.Width, 0);
                pincel.Scale(-1, 1);
                pincel.DrawBitmap(foto, 0, 0);
            }

            using var imagen = SKImage.FromBitmap(espejada);
            using var jpeg = imagen.Encode(SKEncodedImageFormat.Jpeg, 95);
            // Creates the destination folder first so File.Create does not fail when the folder is
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            using var salida = File.Create(destino);
            jpeg.SaveTo(salida);
            return destino;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                or ArgumentException or OutOfMemoryException or InvalidOperationException)
        {
            // Exceptions of any other type propagate to the caller.
            if (avisar is not null) avisar(ex.Message);
            return rutaFoto;
        }
        finally
        {
            // Runs on every exit, including the early return.
            foto?.Dispose();
            espejada?.Dispose();
        }
    }
}
