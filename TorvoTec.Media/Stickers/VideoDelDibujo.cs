using SkiaSharp;

namespace TorvoTec.Media.Stickers;

/// <summary>
/// El vídeo del dibujo: la caricatura con sus trazos pintándose poco a poco.
/// </summary>
public static partial class VideoDelDibujo
{
    /// <summary>Lo que dura el vídeo entero, en segundos.</summary>
    public static double Duracion => Blanco + Lapiz + Color + Final;

    /// <summary>Velocidad de cuadro y ancho del vídeo.</summary>
    public const int Fps = 30, Ancho = 720;

    /// <summary>Lo que dura cada parte, en segundos.</summary>
    private const double Blanco = 0.4, Lapiz = 6.5, Color = 1.4, Final = 2.5;

    // Color del trazo.
    private static readonly SKColor Tinta = new(34, 34, 38);

    /// <summary>
    /// Hace el vídeo a partir de la caricatura y su dibujo y lo deja en el destino.
    /// Devuelve nada si ha ido bien, o lo que ha fallado.
    /// </summary>
    public static async Task<string?> CrearAsync(string caricatura, DibujoEnTrazos dibujo, string destino, CancellationToken ct = default)
    {
        using var en_color = SKBitmap.Decode(caricatura);
        if (en_color is null) return "La caricatura no es una imagen.";
        // The height keeps the aspect ratio and is rounded to an even number, which yuv420p
        // requires. For example, 1000×1333 gives 959.76, which becomes 960.
        var alto = (int)Math.Round(Ancho * (double)en_color.Height / en_color.Width / 2) * 2;

        // A unique folder per call keeps frames from concurrent runs apart.
        var fotogramas = Path.Combine(Path.GetTempPath(), "torvotec_video_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fotogramas);
        try
        {
            await Task.Run(() => PintarFotogramas(en_color, dibujo, Ancho, alto, fotogramas, ct), ct).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            // FFmpeg reads the frames through the f%04d.jpg pattern, so they must be named that
            // way.
            var resultado = await new Ffmpeg().EjecutarAsync(
                $"-y -framerate {Fps} -i \"{Path.Combine(fotogramas, "f%04d.jpg")}\" -c:v h264_mf -b:v 3000k -pix_fmt yuv420p " +
                $"-movflags +faststart \"{destino}\"", ct).ConfigureAwait(false);
            // Null means success. That requires both a correct run and the output file existing.
            return resultado.Correcto && File.Exists(destino) ? null : resultado.Error ?? "FFmpeg no dejó el vídeo.";
        }
        finally
        {
            // Only IOException is swallowed, so other cleanup errors still propagate.
            try { Directory.Delete(fotogramas, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Pinta los trazos hasta recorrer la longitud dada: los enteros, y el último
    /// cortado a mitad de camino.
    /// </summary>
    private static void DibujarHasta(SKCanvas lienzo, (float[] Trazo, double Largo)[] trazos, double avance, float escala, SKPaint linea)
    {
        var recorrido = 0d;
        using var camino = new SKPath();
        foreach (var (trazo, largo) in trazos)
        {
            // Strokes are consumed in order until the requested length is covered.
            if (recorrido >= avance) break;
            var quedaTrazo = avance - recorrido;
            // Each stroke opens its own subpath so that consecutive strokes are not joined.
            camino.MoveTo(trazo[0] * escala, trazo[1] * escala);
            for (var i = 2; i + 1 < trazo.Length; i += 2)
            {
                var segmento = Math.Sqrt((trazo[i] - trazo[i - 2]) * (trazo[i] - trazo[i - 2]) + (trazo[i + 1] - trazo[i - 1]) * (trazo[i + 1] - trazo[i - 1]));
                if (segmento >= quedaTrazo)
                {
                    // El trazo se para a mitad de camino, en su punta.
                    var proporcion = (float)(quedaTrazo / Math.Max(segmento, 1e-6));
                    camino.LineTo((trazo[i - 2] + (trazo[i] - trazo[i - 2]) * proporcion) * escala,
                        (trazo[i - 1] + (trazo[i + 1] - trazo[i - 1]) * proporcion) * escala);
                    lienzo.DrawPath(camino, linea);
                    return;
                }
                camino.LineTo(trazo[i] * escala, trazo[i + 1] * escala);
                quedaTrazo -= segmento;
            }
            // The precomputed length must match the per-segment sum above, or the cut point
            // drifts.
            recorrido += largo;
        }
        lienzo.DrawPath(camino, linea);
    }
}
