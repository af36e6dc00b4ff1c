using SkiaSharp;

namespace TorvoTec.Imaging;

/// <summary>
/// Las pastillitas de la tira descriptora, sacadas de la <b>misma</b> foto de muestra.
///
/// <para>
/// No son una miniatura decorativa: son el promo del filtro. Enseñar a la vez la foto
/// y su versión con el filtro dice <i>de un vistazo</i> qué se gana. Todas las pastillas
/// salen del mismo decodificado de la muestra.
/// </para>
///
/// <para>
/// SkiaSharp puro, sin Android ni cámara.
/// </para>
/// </summary>
public sealed class VistaPreviaDeFiltros : IDisposable
{
    private readonly SKBitmap _muestra;

    /// <param name="foto">La foto de muestra, en JPEG o PNG.</param>
    /// <param name="ancho">El ancho de las pastillas. Son miniaturas: no hace falta más.</param>
    public VistaPreviaDeFiltros(byte[] foto, int ancho = 220)
    {
        using var original = SKBitmap.Decode(foto)
            ?? throw new ArgumentException("La foto de muestra no se puede leer.", nameof(foto));

        // Keeps the aspect ratio: 4000x3000 at width 220 gives 165. Max(1) keeps very wide photos
        // from a zero height.
        int alto = Math.Max(1, (int)Math.Round(original.Height * (ancho / (double)original.Width)));

        // Every pill starts from this one resized copy in a fixed format. The full-size decode is
        // freed when the constructor ends.
        _muestra = original.Resize(new SKImageInfo(ancho, alto, SKColorType.Bgra8888, SKAlphaType.Premul),
                                   SKFilterQuality.High)
          ?? throw new InvalidOperationException("No se pudo reducir la foto de muestra.");
    }

    /// <summary>La muestra con el filtro de fábrica <paramref name="nombre"/>, en PNG.</summary>
    public byte[] DeFabrica(string nombre, int intensidad = 100)
        => Codificar(CatalogoDeFiltros.Crear(nombre, intensidad));

    private byte[] Codificar(SKColorFilter? filtro)
    {
        // A fresh bitmap per call, so _muestra is never painted on.
        using var pintura = new SKBitmap(_muestra.Width, _muestra.Height, SKColorType.Bgra8888, SKAlphaType.Premul);

        using (var hoja = new SKCanvas(pintura))
        using (var pincel = new SKPaint { ColorFilter = filtro })
        {
            hoja.DrawBitmap(_muestra, 0, 0, pincel);
        }
        // Codificar takes ownership of the filter and disposes it. Null draws the sample
        // unfiltered.
        filtro?.Dispose();

        return Png(pintura);
    }

    private static byte[] Png(SKBitmap mapa)
    {
        using var imagen = SKImage.FromBitmap(mapa);
        // PNG y no JPEG: sin ruido de compresión sobre las miniaturas.
        using var png = imagen.Encode(SKEncodedImageFormat.Png, 90);
        return png.ToArray();
    }

    public void Dispose() => _muestra.Dispose();
}
