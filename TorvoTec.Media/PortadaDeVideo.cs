using System.IO;

namespace TorvoTec.Media;

/// <summary>
/// La imagen de vista previa de un vídeo terminado: se saca con FFmpeg del
/// primer fotograma.
/// </summary>
public sealed class PortadaDeVideo
{
    private readonly Ffmpeg _ffmpeg;

    public PortadaDeVideo(Ffmpeg? ffmpeg = null) => _ffmpeg = ffmpeg ?? new Ffmpeg();

    /// <summary>
    /// Escribe la vista previa del vídeo en el destino y dice si ha salido;
    /// la galería se queda sin ella si FFmpeg o el archivo fallan.
    /// </summary>
    public async Task<bool> CrearAsync(string video, string destino, CancellationToken ct = default)
    {
        // Returns false without launching FFmpeg when the video is missing or FFmpeg is
        // unavailable.
        if (!File.Exists(video) || !Ffmpeg.Disponible) return false;

        // The output folder must exist before FFmpeg writes there. Destino must include a
        // directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        // Takes one frame and scales it to 640 wide with an even height that keeps the aspect,
        // e.g. 1920x1080 becomes 640x360. -y overwrites an existing preview.
        var resultado = await _ffmpeg.EjecutarAsync(
            $"-y -i \"{video}\" -frames:v 1 -q:v 3 -vf scale=640:-2 \"{destino}\"",
            ct).ConfigureAwait(false);

        return resultado.Correcto && File.Exists(destino);
    }
}
