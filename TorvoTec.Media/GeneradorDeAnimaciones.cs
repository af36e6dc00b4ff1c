using System.Globalization;
using SkiaSharp;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Media;

/// <summary>
/// Arma el GIF y el MP4 que se entregan para compartir.
/// Cada formato se genera por su lado: si uno falla el otro sigue en pie.
/// </summary>
public sealed class GeneradorDeAnimaciones
{
    private readonly Ffmpeg _ffmpeg;

    public GeneradorDeAnimaciones(Ffmpeg? ffmpeg = null) => _ffmpeg = ffmpeg ?? new Ffmpeg();

    /// <param name="marcaDeAgua">Si se pasa, se dibuja el logo en un cuadro aparte
    /// que se convierte en una capa más que FFmpeg superpone.</param>
    public async Task<ResultadoDeAnimacion> GenerarAsync(
        IReadOnlyList<string> fotos, ModoGif ajustes, string rutaGif, string rutaMp4,
        CancellationToken ct = default, Action<SKBitmap>? marcaDeAgua = null)
    {
        // Both checks run before the temporary folder is created.
        if (fotos.Count == 0)
            return new ResultadoDeAnimacion(null, null, "No hay fotos para animar.");
        if (!Ffmpeg.Disponible)
            return new ResultadoDeAnimacion(null, null, "FFmpeg no está disponible.");

        // A unique folder per call keeps concurrent generations from mixing their frames.
        var temporal = Path.Combine(Path.GetTempPath(), "TorvoTec",
            "animacion_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporal);

        try
        {
            int cuadros = PrepararCuadros(fotos, ajustes.Reverso, temporal);
            var (ancho, alto) = Medidas(ajustes.Tamano);
            // fps = 1000 / delay, with the delay at least 20 ms, clamped to 0.5–30. 200 ms gives 5
            // fps, 10 ms gives 30, and 5000 ms gives 0.5.
            double fps = Math.Clamp(1000d / Math.Max(20, ajustes.RetardoEntreCuadrosMs), 0.5, 30);

            var capas = new List<string>();
            // Only the first overlay image that exists is used.
            string? capa = ajustes.ImagenesSuperpuestas.FirstOrDefault(File.Exists);
            if (capa is not null) capas.Add(capa);       // la capa del perfil
            if (marcaDeAgua is not null)
                capas.Add(MarcaDeAguaDelClip.Crear(marcaDeAgua, ancho, alto, temporal));

            ResultadoDeFfmpeg gif = await GenerarGifAsync(
                temporal, fps, ancho, alto, capas, rutaGif, ct);
            // A failed run may leave a partial file, so it is removed.
            if (gif.Error is not null) BorrarSiExiste(rutaGif);

            // The MP4 still runs after the GIF has failed.
            ResultadoDeFfmpeg mp4 = await GenerarMp4Async(
                temporal, fps, ancho, alto, capas, rutaMp4, ct);
            if (mp4.Error is not null) BorrarSiExiste(rutaMp4);

            // El GIF puede fallar sin que el video se pierda, y al revés.
            if (gif.Error is not null && mp4.Error is not null)
                return new ResultadoDeAnimacion(null, null, gif.Error);
            // When only one format fails, its path is null and no error is returned.
            return new ResultadoDeAnimacion(
                gif.Error is null ? rutaGif : null,
                mp4.Error is null ? rutaMp4 : null, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes both outputs, including one already finished.
            BorrarSiExiste(rutaGif);
            BorrarSiExiste(rutaMp4);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            BorrarSiExiste(rutaGif);
            BorrarSiExiste(rutaMp4);
            return new ResultadoDeAnimacion(null, null, ex.Message);
        }
        finally
        {
            try { if (Directory.Exists(temporal)) Directory.Delete(temporal, true); }
            catch (IOException) { }
        }
    }

    private static void BorrarSiExiste(string ruta)
    {
        // File.Delete does not throw when the file is missing.
        try { File.Delete(ruta); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static int PrepararCuadros(IReadOnlyList<string> fotos, bool reverso, string carpeta)
    {
        // El giro repite las de en medio en orden inverso, sin la última ni la primera.
        var cuadros = new List<string>(fotos);
        // With photos A B C D the frames are A B C D C B. Two or fewer photos get no return leg.
        if (reverso && fotos.Count > 2)
            cuadros.AddRange(fotos.Reverse().Skip(1).Take(fotos.Count - 2));

        for (int i = 0; i < cuadros.Count; i++)
            File.Copy(cuadros[i], Path.Combine(carpeta, $"cuadro_{i + 1:D3}.jpg"), true);
        return cuadros.Count;
    }

    private async Task<ResultadoDeFfmpeg> GenerarGifAsync(
        string carpeta, double fps, int ancho, int alto,
        IReadOnlyList<string> capas, string destino, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        string entrada = Path.Combine(carpeta, "cuadro_%03d.jpg");
        string paleta = Path.Combine(carpeta, "paleta.png");
        string porSegundo = fps.ToString(CultureInfo.InvariantCulture);
        // Scales to cover the frame and then crops the excess. A 4000x3000 photo going to 720x480
        // scales to 720x540 and loses 60 rows.
        string escala = $"scale={ancho}:{alto}:force_original_aspect_ratio=increase,crop={ancho}:{alto}";

        // Dos pasadas: primero se calcula la paleta y luego se arma el GIF con ella. Los cuadros pueden
        // venir de dos tamaños (vista en vivo y foto): el grafo no se rehace, el escalado los iguala.
        ResultadoDeFfmpeg paletaCalculada = await _ffmpeg.EjecutarAsync(
            $"-y -framerate {porSegundo} -reinit_filter 0 -i \"{entrada}\"{Entradas(capas)} " +
            $"-filter_complex \"{Superponer(escala, ancho, alto, capas.Count, 1)};" +
            $"[c{capas.Count}]palettegen=stats_mode=full\" \"{paleta}\"", ct);
        if (!paletaCalculada.Correcto) return paletaCalculada;

        // Here the palette is input 1, so the overlay layers start at input 2. In the first pass
        // they start at 1.
        return await _ffmpeg.EjecutarAsync(
            $"-y -framerate {porSegundo} -reinit_filter 0 -i \"{entrada}\" -i \"{paleta}\"{Entradas(capas)} " +
            $"-filter_complex \"{Superponer(escala, ancho, alto, capas.Count, 2)};" +
            $"[c{capas.Count}][1:v]paletteuse=dither=bayer:bayer_scale=3\" " +
            $"-loop 0 \"{destino}\"", ct);
    }

    private async Task<ResultadoDeFfmpeg> GenerarMp4Async(
        string carpeta, double fps, int ancho, int alto,
        IReadOnlyList<string> capas, string destino, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        string entrada = Path.Combine(carpeta, "cuadro_%03d.jpg");

        // H.264 pide medidas pares.
        int par = ancho - ancho % 2, impar = alto - alto % 2;
        string escala = $"scale={par}:{impar}:force_original_aspect_ratio=increase,crop={par}:{impar}";
        // -map selects the last overlay's output. h264_mf may be swapped for libx264 inside
        // Ffmpeg; faststart moves the index to the front of the file.
        return await _ffmpeg.EjecutarAsync(
            $"-y -framerate {fps.ToString(CultureInfo.InvariantCulture)} " +
            $"-i \"{entrada}\"{Entradas(capas)} -filter_complex \"{Superponer(escala, par, impar, capas.Count, 1)}\" " +
            $"-map \"[c{capas.Count}]\" -c:v h264_mf -pix_fmt yuv420p -b:v 4000k " +
            $"-movflags +faststart \"{destino}\"", ct);
    }

    // Capas superpuestas: todas pasan por "scale" y van fundidas encima de los
    // cuadros. primera es el índice de la primera capa entre las entradas de FFmpeg.
    private static string Entradas(IReadOnlyList<string> capas) =>
        string.Concat(capas.Select(c => $" -i \"{c}\""));

    private static string Superponer(string escala, int ancho, int alto, int capas, int primera)
    {
        // c0 holds the scaled frames, and overlay i produces c{i+1}. Callers reference the last
        // label, c{capas}. With two layers and primera 1: [c0][m0] gives c1, then [c1][m1] gives
        // c2.
        var grafo = new System.Text.StringBuilder($"[0:v]{escala}[c0]");
        for (int i = 0; i < capas; i++)
            grafo.Append($";[{primera + i}:v]scale={ancho}:{alto}[m{i}];" +
                         $"[c{i}][m{i}]overlay=0:0[c{i + 1}]");
        return grafo.ToString();
    }

    /// <summary>
    /// Any size other than Pequeno or Mediano gives 1080x720.
    /// </summary>
    public static (int Ancho, int Alto) Medidas(TamanoAnimacion tamano) => tamano switch
    {
        TamanoAnimacion.Pequeno => (480, 320),
        TamanoAnimacion.Mediano => (720, 480),
        _ => (1080, 720),
    };
}
