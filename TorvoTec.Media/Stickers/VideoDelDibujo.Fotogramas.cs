using SkiaSharp;

namespace TorvoTec.Media.Stickers;

public static partial class VideoDelDibujo
{
    /// <summary>
    /// Deja en la carpeta los fotogramas del vídeo, f0001.jpg en adelante: el lienzo
    /// en blanco, los trazos pintándose a ritmo constante, el fundido del dibujo a
    /// la caricatura en color y la caricatura quieta al final.
    /// </summary>
    private static void PintarFotogramas(SKBitmap enColor, DibujoEnTrazos dibujo, int ancho, int alto, string carpeta, CancellationToken ct)
    {
        var trazos = dibujo.Trazos.Select(t => (t, DibujoEnTrazos.LargoDe(t))).ToArray();
        var largo = dibujo.Largo;
        var escala = ancho / (float)dibujo.Ancho;
        var caja = new SKRect(0, 0, ancho, alto);

        using var linea = new SKPaint
        {
            Color = Tinta, IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(2f, ancho / 300f), StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
        };
        using var fundido = new SKPaint();
        using var caricatura = SKImage.FromBitmap(enColor);
        var muestreo = new SKSamplingOptions(SKCubicResampler.Mitchell);
        using var lienzoBitmap = new SKBitmap(ancho, alto, false);
        using var lienzo = new SKCanvas(lienzoBitmap);
        var numero = 0;

        void Guardar()
        {
            ct.ThrowIfCancellationRequested();
            lienzo.Flush();
            using var imagen = SKImage.FromBitmap(lienzoBitmap);
            using var jpeg = imagen.Encode(SKEncodedImageFormat.Jpeg, 90);
            File.WriteAllBytes(Path.Combine(carpeta, $"f{++numero:D4}.jpg"), jpeg.ToArray());
        }

        int Cuadros(double segundos) => (int)Math.Round(segundos * Fps);

        // El lienzo en blanco.
        for (var i = 0; i < Cuadros(Blanco); i++)
        {
            lienzo.Clear(SKColors.White);
            Guardar();
        }

        // Los trazos, a la misma longitud por fotograma de principio a fin.
        var lapiz = Cuadros(Lapiz);
        for (var i = 1; i <= lapiz; i++)
        {
            lienzo.Clear(SKColors.White);
            DibujarHasta(lienzo, trazos, largo * i / lapiz, escala, linea);
            Guardar();
        }

        // Del dibujo acabado a la caricatura en color.
        var color = Cuadros(Color);
        for (var i = 1; i <= color; i++)
        {
            lienzo.Clear(SKColors.White);
            DibujarHasta(lienzo, trazos, largo, escala, linea);
            fundido.Color = SKColors.White.WithAlpha((byte)Math.Round(255d * i / color));
            lienzo.DrawImage(caricatura, caja, muestreo, fundido);
            Guardar();
        }

        // La caricatura, quieta.
        for (var i = 0; i < Cuadros(Final); i++)
        {
            lienzo.Clear(SKColors.White);
            lienzo.DrawImage(caricatura, caja, muestreo, fundido);
            Guardar();
        }
    }
}
