using SkiaSharp;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Imaging;

/// <summary>
/// Las copias de una sesión para imprimir: la tira compuesta (1x), la hoja de montaje con sus
/// tiras (2x) y la miniatura para la galería.
/// </summary>
public sealed class GeneradorDeImpresion
{
    /// <summary>Lado mayor de la miniatura, en píxeles.</summary>
    public const int LadoDeLaMiniatura = 600;

    private readonly CompositorDePlantilla _compositor = new();

    /// <summary>
    /// Compone la tira, le pone la marca de agua si la hay y la nitidez de impresión, y escribe
    /// la tira, la hoja y la miniatura en JPEG.
    /// </summary>
    public ResultadoDeImpresion Generar(Plantilla plantilla, IReadOnlyList<string> fotos, ContextoDeSesion contexto,
        NivelNitidez nitidez, string ruta1x, string ruta2x, string rutaMiniatura, Action<SKBitmap>? marca,
        HojaDeImpresion hoja)
    {
        using var compuesta = _compositor.Componer(plantilla, fotos, contexto);
        // The mark is drawn on the composed strip before sharpening, so it gets the print
        // sharpening too.
        marca?.Invoke(compuesta);

        // With no sharpening this returns compuesta itself. The finally block then disposes tira
        // only when it is a different bitmap, because the using already disposes compuesta.
        var tira = Nitidez.Aplicar(compuesta, nitidez);
        try
        {
            Nitidez.GuardarJpeg(tira, ruta1x);

            using (var montada = _compositor.ComponerHoja(tira, hoja))
                Nitidez.GuardarJpeg(montada, ruta2x);

            // Fits the longer side to 600. For an 1800x1200 strip the scale is 1/3, giving
            // 600x400; Max(1, …) stops a very thin strip from dropping to zero pixels.
            var escala = (float)LadoDeLaMiniatura / Math.Max(tira.Width, tira.Height);
            using var miniatura = tira.Resize(
                new SKImageInfo(Math.Max(1, (int)(tira.Width * escala)), Math.Max(1, (int)(tira.Height * escala))),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            Nitidez.GuardarJpeg(miniatura, rutaMiniatura, 85);
        }
        finally
        {
            if (!ReferenceEquals(tira, compuesta)) tira.Dispose();
        }

        return new ResultadoDeImpresion(ruta1x, ruta2x, rutaMiniatura);
    }
}
