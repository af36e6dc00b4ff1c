using QRCoder;
using QRCoder.Exceptions;
using SkiaSharp;

namespace TorvoTec.Imaging;

/// <summary>
/// Dibuja el código QR de un texto en PNG, negro sobre blanco con su margen, y con la insignia en
/// el centro si la lleva.
/// </summary>
public static class GeneradorDeQr
{
    /// <summary>La insignia de los QR que no piden otra: la de las tiras impresas.</summary>
    public static InsigniaDeQr InsigniaDeLaMarca { get; set; } = new(null);

    /// <summary>Lado de la insignia respecto al del código, sin el margen.</summary>
    private const float LadoDeLaInsignia = 0.22f;

    /// <summary>
    /// El PNG del código de <paramref name="contenido"/>, a <paramref name="pixelesPorModulo"/>
    /// píxeles por módulo; null si no hay contenido o no cabe en un QR.
    /// </summary>
    public static byte[]? Png(string contenido, int pixelesPorModulo, InsigniaDeQr insignia)
    {
        // Null or empty content gives no QR.
        if (string.IsNullOrEmpty(contenido)) return null;
        // The badge counts if it has either an icon or brand bytes. With both null the QR is plain
        // and uses level M.
        var conInsignia = insignia is { Icono: not null } or { Marca: not null };

        QRCodeData datos;
        try
        {
            // La insignia tapa módulos del centro: con ella se pide la corrección más alta.
            using var generador = new QRCodeGenerator();
            datos = generador.CreateQrCode(contenido,
                conInsignia ? QRCodeGenerator.ECCLevel.H : QRCodeGenerator.ECCLevel.M);
        }
        catch (DataTooLongException)
        {
            // Level H holds less data than M, so a text that fits without a badge may not fit with
            // one. Both cases return null.
            return null;
        }

        using (datos)
        {
            var modulos = datos.ModuleMatrix; // ya trae el margen de cuatro módulos
            var ppm = Math.Max(1, pixelesPorModulo);
            // With 37 rows (margin included) at 4 px per module, the PNG is 148 px square.
            var lado = modulos.Count * ppm;

            using var mapa = new SKBitmap(lado, lado, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var pincel = new SKCanvas(mapa))
            {
                pincel.Clear(SKColors.White);
                using var negro = new SKPaint { Color = SKColors.Black };
                for (var y = 0; y < modulos.Count; y++)
                    for (var x = 0; x < modulos[y].Length; x++)
                        if (modulos[y][x]) pincel.DrawRect(x * ppm, y * ppm, ppm, ppm, negro);

                if (conInsignia)
                {
                    // Subtracting 8 drops the four-module margin on each side, so the badge is
                    // sized against the code itself. For 37 modules at 4 px, codigo is 116 and the
                    // badge is about 25.5 px square, centred.
                    var codigo = (modulos.Count - 8) * ppm;
                    var medio = codigo * LadoDeLaInsignia / 2;
                    var caja = new SKRect(lado / 2f - medio, lado / 2f - medio, lado / 2f + medio, lado / 2f + medio);
                    PintarInsignia(pincel, caja, insignia);
                }
            }

            using var imagen = SKImage.FromBitmap(mapa);
            using var png = imagen.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }
    }

    /// <summary>Un cuadro blanco redondeado con el icono o la marca dentro.</summary>
    private static void PintarInsignia(SKCanvas pincel, SKRect caja, InsigniaDeQr insignia)
    {
        using (var fondo = new SKPaint { Color = SKColors.White, IsAntialias = true })
            pincel.DrawRoundRect(caja, caja.Width * 0.15f, caja.Width * 0.15f, fondo);

        // Leaves a 12% inset on each side of the white box.
        var dentro = SKRect.Inflate(caja, -caja.Width * 0.12f, -caja.Height * 0.12f);

        // Brand bytes take precedence over the icon when both are set.
        if (insignia.Marca is { } bytes)
        {
            using var marca = SKBitmap.Decode(bytes);
            // An image that cannot be decoded, or has zero size, leaves only the white box.
            if (marca is null || marca.Width == 0 || marca.Height == 0) return;
            // Fits inside while keeping the aspect ratio. A 200x100 mark in a 20 px box scales by
            // 0.1 to 20x10, centred vertically.
            var escala = Math.Min(dentro.Width / marca.Width, dentro.Height / marca.Height);
            var ancho = marca.Width * escala;
            var alto = marca.Height * escala;
            using var pintura = new SKPaint { IsAntialias = true };
            using var imagen = SKImage.FromBitmap(marca);
            pincel.DrawImage(imagen,
                new SKRect(dentro.MidX - ancho / 2, dentro.MidY - alto / 2, dentro.MidX + ancho / 2, dentro.MidY + alto / 2),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), pintura);
            return;
        }

        // This point is reached only when Marca is null, and the badge was then counted only
        // because Icono is not null.
        using var trazado = SKPath.ParseSvgPathData(insignia.Icono);
        if (trazado is null || trazado.IsEmpty) return;

        // Los iconos vienen dibujados en una caja de 24 por 24.
        var factor = dentro.Width / 24f;
        // Save and Restore keep the icon's translate and scale from leaking into later drawing on
        // the canvas.
        pincel.Save();
        pincel.Translate(dentro.Left, dentro.Top);
        pincel.Scale(factor);
        using (var tinta = new SKPaint { Color = SKColors.Black, IsAntialias = true })
            pincel.DrawPath(trazado, tinta);
        pincel.Restore();
    }
}
