using SkiaSharp;

namespace TorvoTec.Tests.Media;

/// <summary>Una carpeta temporal que se borra al final, e imágenes hechas en el momento.</summary>
public sealed class Muestras : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary folder, so tests running in parallel never share files.
    /// </summary>
    public string Carpeta { get; } = Directory.CreateTempSubdirectory("torvotec_media_").FullName;

    public string Ruta(string nombre) => Path.Combine(Carpeta, nombre);

    /// <summary>Una imagen de un color con un círculo oscuro en medio, guardada en la carpeta.</summary>
    public string Imagen(string nombre, SKColor fondo, int ancho = 320, int alto = 240)
    {
        var ruta = Ruta(nombre);
        // The encoding follows the extension: names ending in ".png" are written as PNG and any
        // other name as JPEG.
        File.WriteAllBytes(ruta, Jpeg(fondo, ancho, alto, nombre.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg));
        return ruta;
    }

    public static byte[] Jpeg(SKColor fondo, int ancho = 320, int alto = 240, SKEncodedImageFormat formato = SKEncodedImageFormat.Jpeg)
    {
        using var bitmap = new SKBitmap(ancho, alto);
        using (var lienzo = new SKCanvas(bitmap))
        {
            lienzo.Clear(fondo);
            using var tinta = new SKPaint { Color = new SKColor(20, 20, 24), IsAntialias = true };
            // The radius is a quarter of the shorter side: at 320×240 the circle sits at (160,
            // 120) with radius 60.
            lienzo.DrawCircle(ancho / 2f, alto / 2f, Math.Min(ancho, alto) / 4f, tinta);
        }
        using var datos = bitmap.Encode(formato, 90);
        return datos.ToArray();
    }

    public void Dispose()
    {
        // A file still held open makes the delete throw IOException; that is swallowed so cleanup
        // never replaces the test's own result.
        try { Directory.Delete(Carpeta, true); } catch (IOException) { }
    }
}
