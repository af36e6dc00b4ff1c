using System.Diagnostics;
using System.Text;

namespace TorvoTec.Media;

/// <summary>
/// El programa FFmpeg: se busca junto a la aplicación o en el PATH y se le pasan
/// los argumentos tal cual, ya entrecomillados.
/// </summary>
public sealed class Ffmpeg
{
    private const string CodificadorDeWindows = "-c:v h264_mf";
    private const string CodificadorLibre = "-c:v libx264";

    private static readonly string Nombre = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
    /// <summary>
    /// The encoder probe is cached for the whole process after first use and shared by all
    /// instances, even if a different FFmpeg is found later.
    /// </summary>
    private static Task<bool>? _tieneH264Mf;

    /// <summary>Si hay un FFmpeg que arrancar.</summary>
    public static bool Disponible => Ruta() is not null;

    /// <summary>
    /// Ejecuta FFmpeg y recoge su salida. El codificador de Windows (h264_mf) se
    /// cambia por libx264 donde el FFmpeg que hay no lo trae. Si se cancela, se
    /// termina FFmpeg y se lanza <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task<ResultadoDeFfmpeg> EjecutarAsync(string argumentos, CancellationToken ct = default)
    {
        var ruta = Ruta();
        // A missing FFmpeg comes back as an error result, not as an exception.
        if (ruta is null) return new ResultadoDeFfmpeg("no se encuentra FFmpeg", string.Empty);

        // Only the exact text "-c:v h264_mf" is detected and replaced.
        if (argumentos.Contains(CodificadorDeWindows, StringComparison.Ordinal) &&
            !await (_tieneH264Mf ??= TieneCodificadorAsync(ruta, "h264_mf")).ConfigureAwait(false))
            argumentos = argumentos.Replace(CodificadorDeWindows, CodificadorLibre, StringComparison.Ordinal);

        // -nostdin keeps FFmpeg from waiting on console input; -hide_banner trims the captured
        // output.
        var (codigo, salida) = await CorrerAsync(ruta, "-nostdin -hide_banner " + argumentos, ct).ConfigureAwait(false);
        // Any non-zero exit becomes an error message; the output is returned either way.
        return new ResultadoDeFfmpeg(codigo == 0 ? null : $"FFmpeg terminó con el código {codigo}.", salida);
    }

    private static async Task<bool> TieneCodificadorAsync(string ruta, string codificador)
    {
        try
        {
            var (_, salida) = await CorrerAsync(ruta, "-hide_banner -encoders", CancellationToken.None).ConfigureAwait(false);
            // In the -encoders listing each line is a flags column followed by the name. A line
            // like "V....D h264_mf …" matches on its second token.
            return salida.Split('\n').Any(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [_, var nombre, ..] && nombre == codificador);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // If the process cannot start, the encoder counts as absent, so libx264 is used.
            return false;
        }
    }

    private static async Task<(int Codigo, string Salida)> CorrerAsync(string ruta, string argumentos, CancellationToken ct)
    {
        using var proceso = new Process
        {
            StartInfo = new ProcessStartInfo(ruta, argumentos)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        var salida = new StringBuilder();
        // stdout and stderr feed one buffer; the lock is needed because their events arrive on
        // different threads.
        void Anotar(object _, DataReceivedEventArgs e)
        {
            // Null data marks the end of a stream.
            if (e.Data is null) return;
            lock (salida) salida.AppendLine(e.Data);
        }
        proceso.OutputDataReceived += Anotar;
        proceso.ErrorDataReceived += Anotar;

        proceso.Start();
        proceso.BeginOutputReadLine();
        proceso.BeginErrorReadLine();
        try
        {
            await proceso.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Un FFmpeg cancelado no sigue escribiendo a medias.
            try { proceso.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Waits for the killed process before rethrowing the cancellation.
            await proceso.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        // The parameterless wait also waits for the redirected streams to drain, which the async
        // wait may return before.
        proceso.WaitForExit(); // hasta que se haya leído toda la salida
        lock (salida) return (proceso.ExitCode, salida.ToString());
    }

    /// <summary>Primero junto a la aplicación; si no, en el PATH.</summary>
    private static string? Ruta()
    {
        // The copy next to the application wins; after that, PATH folders are checked in order and
        // the first hit is used.
        var junto = Path.Combine(AppContext.BaseDirectory, Nombre);
        if (File.Exists(junto)) return junto;

        foreach (var carpeta in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // PATH entries may be quoted; the quotes are stripped before combining.
            var ruta = Path.Combine(carpeta.Trim('"'), Nombre);
            if (File.Exists(ruta)) return ruta;
        }
        return null;
    }
}
