using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace TorvoTec.Tests.Imaging;

/// <summary>Carpeta temporal de una prueba, y las imágenes que las pruebas pintan y leen.</summary>
internal sealed class Carpeta : IDisposable
{
    /// <summary>
    /// Each Carpeta gets its own temporary folder, so tests never share files.
    /// </summary>
    public string Ruta { get; } = Directory.CreateTempSubdirectory("torvotec-").FullName;
    public string this[string nombre] => Path.Combine(Ruta, nombre);
    /// <summary>
    /// An IOException, such as a file still open, is swallowed so cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Ruta, true); } catch (IOException) { } }
}

internal static class Lienzos
{
    /// <summary>Guarda una imagen pintada por <paramref name="pintar"/> (fondo liso si no).</summary>
    public static string Guardar(string ruta, int ancho, int alto, SKColor fondo, Action<SKCanvas>? pintar = null,
        SKEncodedImageFormat formato = SKEncodedImageFormat.Jpeg)
    {
        using var mapa = new SKBitmap(ancho, alto);
        using (var lienzo = new SKCanvas(mapa))
        {
            lienzo.Clear(fondo);
            pintar?.Invoke(lienzo);
        }
        // JPEG at quality 95 still shifts colours slightly, which is why Parece allows a margin.
        using var datos = mapa.Encode(formato, 95);
        File.WriteAllBytes(ruta, datos.ToArray());
        return ruta;
    }

    public static void Rect(this SKCanvas lienzo, SKColor color, float x, float y, float ancho, float alto)
    {
        using var pintura = new SKPaint { Color = color };
        lienzo.DrawRect(x, y, ancho, alto, pintura);
    }

    /// <summary>¿Es este color, con el margen que deja el JPEG?</summary>
    public static bool Parece(SKColor real, SKColor esperado, int margen = 24)
        => Math.Abs(real.Red - esperado.Red) <= margen && Math.Abs(real.Green - esperado.Green) <= margen
           && Math.Abs(real.Blue - esperado.Blue) <= margen;

    /// <summary>Cuántos píxeles oscuros hay en la zona: lo que pinta el texto en negro.</summary>
    public static int Oscuros(SKBitmap mapa, SKRectI zona)
    {
        var n = 0;
        for (var y = zona.Top; y < zona.Bottom; y++)
            for (var x = zona.Left; x < zona.Right; x++)
                if (mapa.GetPixel(x, y) is var c && c.Red + c.Green + c.Blue < 200) n++;
        return n;
    }

    /// <summary>El texto del código QR de la imagen, leído con ZXing; null si no hay.</summary>
    public static string? LeerQr(SKBitmap mapa)
    {
        var luz = new byte[mapa.Width * mapa.Height];
        for (var y = 0; y < mapa.Height; y++)
            for (var x = 0; x < mapa.Width; x++)
                luz[y * mapa.Width + x] = (byte)((mapa.GetPixel(x, y) is var c ? c.Red + c.Green + c.Blue : 0) / 3);
        var fuente = new RGBLuminanceSource(luz, mapa.Width, mapa.Height, RGBLuminanceSource.BitmapFormat.Gray8);
        // decode gives null when no code is found, so the method returns null instead of throwing.
        return new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(fuente)))?.Text;
    }
}
