using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Channels;
using SkiaSharp;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Media;

/// <summary>
/// Graba tomas de vista previa y convierte la serie en un video. La velocidad
/// del video sale del número de imágenes guardadas y del tiempo grabado.
/// </summary>
public sealed partial class GrabadorDeVistaEnVivo
{
    /// <summary>
    /// Por encima de esta velocidad no pasamos aunque la cámara vaya más deprisa.
    /// </summary>
    private const double MaximoPorSegundo = 40d;

    private int _contador;


    private Channel<(int indice, byte[] jpeg)>? _cola;
    private readonly object _candado = new();
    private readonly Stopwatch _reloj = new();
    private readonly TimeSpan _margenDePausaAbsoluto;
    private bool _grabando;
    private bool _terminar;


    private int _tope;
    private TimeSpan? _ultimoGuardado;

    public GrabadorDeVistaEnVivo(TimeSpan? margenDePausaAbsoluto = null)
    {
        _margenDePausaAbsoluto = margenDePausaAbsoluto ?? TimeSpan.FromMinutes(3);
        _tope = 2400;
    }

    /// <summary>
    /// Cuántas imágenes ha guardado el grabador hasta el momento.
    /// </summary>
    public int Fotogramas
    {
        get { lock (_candado) return _contador; }
    }

    public int UltimoRecuento {
        get;
        private set;
    }

    public TimeSpan Grabado
    {
        get { lock (_candado) return _reloj.Elapsed; }
    }

    /// <summary>
    /// Si la grabación está en pausa: lo que se recibe mientras se tira.
    /// </summary>
    public bool EnPausa
    {
        get { lock (_candado) return _grabando && !_reloj.IsRunning; }
    }

    /// <summary>
    /// Pone la grabación en pausa: a partir de aquí lo que llega se tira.
    /// Pausar dos veces no vale nada.
    /// </summary>
    public void Pausar()
    {
        lock (_candado)
            if (_grabando) _reloj.Stop();
    }

    /// <summary>
    /// Reanuda la grabación tras una pausa.
    /// </summary>
    public void Reanudar()
    {
        lock (_candado)
            if (_grabando) _reloj.Start();
    }

    /// <summary>
    /// Pide que acabe la toma en curso.
    /// </summary>
    public void Terminar()
    {
        lock (_candado)
            _terminar = true;
    }

    /// <summary>
    /// Guarda una vista previa en la grabación; lo que llega sin estar
    /// grabando se ignora. Deja pasar como mucho una imagen cada 25 ms: por más
    /// que la cámara entregue muchas más, la toma no pasa de 40 por segundo.
    /// </summary>
    public void Recibir(byte[] jpeg)
    {
        lock (_candado)
        {
            if (!_grabando || !_reloj.IsRunning) return;
            if (_contador >= _tope) return;

            // 25 ms son los 40 por segundo del límite.
            var ahora = _reloj.Elapsed;
            if (_ultimoGuardado is { } ultimo && ahora - ultimo < TimeSpan.FromSeconds(0.025))
                return;

            _ultimoGuardado = ahora;
            _cola?.Writer.TryWrite((++_contador, jpeg));
        }
    }

    /// <summary>
    /// Dice si ahora mismo merece la pena pedir otra imagen: no sin grabar, en
    /// pausa, con el tope alcanzado ni antes de 25 ms desde la última guardada.
    /// </summary>
    public bool QuiereFotograma()
    {
        lock (_candado)
        {
            if (!_grabando || !_reloj.IsRunning) return false;
            if (_contador >= _tope) return false;

            return _ultimoGuardado is not { } ultimo ||
                   _reloj.Elapsed - ultimo >= TimeSpan.FromSeconds(0.025);
        }
    }

    /// <summary>
    /// Graba la vista previa durante un tiempo y monta las imágenes en un
    /// vídeo en el destino, con la imagen superpuesta y la marca de agua si
    /// las hay. Devuelve la ruta del vídeo o el error.
    /// </summary>
    public async Task<(string? MontajeTemporal, string? Error)> GrabarAsync(
        TimeSpan duracion,
        string destino,
        ModoCaptura modo,
        ConfiguracionCaptura captura,
        CancellationToken ct,
        Action<SKBitmap>? marcaDeAgua = null)
    {
        if (!Ffmpeg.Disponible)
            return (null, "no se encuentra FFmpeg");

        TomaGrabada toma;
        try
        {
            toma = await TomarAsync(duracion, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, ex.Message);
        }

        try
        {
            if (toma.Cantidad < 2)
                return (null, "la cámara no ha dado imagen de vista en vivo durante la grabación");

            var carpeta = toma.Carpeta;

            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            var terminado = false;
            try
            {
                if (modo == ModoCaptura.Boomerang)
                    AnadirLaVueltaDelBoomerang(toma, modo);

                var fotogramasPorSegundo = FotogramasPorSegundo(toma.Cantidad, Grabado);

                // En vídeo las imágenes van a su tamaño; si no, se reescalan al tamaño de salida elegido.
                var nativo = modo == ModoCaptura.Video;
                int ancho = 0, alto = 0;
                if (!nativo)
                    (ancho, alto) = GeneradorDeAnimaciones.Medidas(captura.Boomerang.Tamano);
                var calidad = modo == ModoCaptura.Video ? Math.Clamp(captura.Video.Calidad, 0, 100) : 80;

                var bitrateKbps = 1000 + (int)Math.Round(calidad / 100d * 7000d);

                // Se usa la primera imagen superpuesta que exista.
                var previews = modo == ModoCaptura.Boomerang ? captura.Boomerang.ImagenesSuperpuestas : captura.Video.ImagenesSuperpuestas;
                var marco = previews.FirstOrDefault(File.Exists);

                var montaje = destino;
                var entrada = $"-i \"{Path.Combine(carpeta, "%05d.jpg")}\"";

                // yuv420p pide medidas pares.
                var porSegundoTexto = fotogramasPorSegundo.ToString("0.##", CultureInfo.InvariantCulture);
                var escalaBase = nativo
                    ? "scale=trunc(iw/2)*2:trunc(ih/2)*2"
                    : $"scale={ancho}:{alto}:force_original_aspect_ratio=increase,crop={ancho}:{alto}";

                string? marca = null;
                if (marcaDeAgua is not null)
                {
                    var (anchoMarco, altoMarco) = (ancho, alto);

                    // En vídeo la marca de agua toma la medida par de las imágenes grabadas.
                    if (nativo)
                    {
                        var medida = MarcaDeAguaDelClip.Medidas(Path.Combine(carpeta, "00001.jpg"));
                        if (medida is null) return (null, "no se pudo leer la medida del vídeo para la marca de agua");
                        var (anchoVideo, altoVideo) = medida.Value;
                        var anchoPar = anchoVideo - anchoVideo % 2;
                        var altoPar = altoVideo - altoVideo % 2;
                        (anchoMarco, altoMarco) = (anchoPar, altoPar);
                    }

                    marca = MarcaDeAguaDelClip.Crear(marcaDeAgua, anchoMarco, altoMarco, carpeta);
                }

                // Si falla con la imagen superpuesta, se prueba sin ella.
                var resultado = await new Ffmpeg().EjecutarAsync(
                    Argumentos(marco),
                    ct);
                if (!resultado.Correcto && marco is not null)
                    resultado = await new Ffmpeg().EjecutarAsync(
                        Argumentos(null),
                        ct);

                if (!resultado.Correcto)
                {
                    var ultima = UltimaLinea(resultado.Salida);
                    return (null, string.IsNullOrWhiteSpace(ultima)
                        ? resultado.Error ?? "FFmpeg no pudo montar el clip"
                        : $"{resultado.Error} {ultima}");
                }

                terminado = true;
                return (montaje, null);

                // El mismo filtro en cadena sirve para el montaje sin marco, solo quitando la entrada
                // de la superpuesta.
                string Argumentos(string? superpuesta)
                {
                    var entradas = entrada;
                    var filtro = $"[0:v]{escalaBase}[b0]";
                    var n = 0;
                    foreach (var imagen in new[] { superpuesta, marca }.OfType<string>())
                    {
                        entradas += $" -i \"{imagen}\"";
                        n++;
                        filtro += nativo
                            ? $";[{n}:v][b{n - 1}]scale2ref=w=iw:h=ih[m{n}][r{n}];[r{n}][m{n}]overlay=0:0[b{n}]"
                            : $";[{n}:v]scale={ancho}:{alto}[m{n}];[b{n - 1}][m{n}]overlay=0:0[b{n}]";
                    }
                    return $"-y -framerate {porSegundoTexto} {entradas} -filter_complex " +
                           $"\"{filtro};[b{n}]format=yuv420p[v]\" -map \"[v]\" " +
                           $"-c:v h264_mf -b:v {bitrateKbps}k -movflags +faststart \"{destino}\"";
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return (null, ex.Message);
            }
            finally
            {
                // Un vídeo a medias no sirve para nada.
                if (!terminado)
                {
                    try { File.Delete(destino); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* a medias */ }
                }
            }
        }
        finally
        {
            toma.Dispose();
        }
    }

    private static string UltimaLinea(string salida)
    {
        var lineas = salida.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lineas is { Length: > 0 } ? lineas[^1] : string.Empty;
    }

    private static void AnadirLaVueltaDelBoomerang(TomaGrabada toma, ModoCaptura modo)
    {
        if (modo != ModoCaptura.Boomerang) return;

        // Tras la ida se copian las imágenes en orden inverso, sin repetir la última ni la primera.
        var total = toma.Cantidad;
        for (var i = toma.Cantidad - 1; i >= 2; i--)
            File.Copy(Path.Combine(toma.Carpeta, $"{i:D5}.jpg"), Path.Combine(toma.Carpeta, $"{++total:D5}.jpg"));
    }

    private static async Task EscribirSegunLlegan(
        Channel<(int, byte[])> cola, string carpeta)
    {
        try
        {
            await foreach (var (indice, jpeg) in cola.Reader.ReadAllAsync())
                await File.WriteAllBytesAsync(
                    Path.Combine(carpeta, $"{indice:D5}.jpg"), jpeg);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            cola.Writer.TryComplete(ex);
            throw;
        }
    }


    /// <summary>
    /// La velocidad del video: imágenes entre segundos grabados (al menos medio
    /// segundo), entre 1 y el máximo por segundo.
    /// </summary>
    public static double FotogramasPorSegundo(int fotogramas, TimeSpan grabado) =>
        Math.Clamp(fotogramas / Math.Max(0.5, grabado.TotalSeconds), 1, MaximoPorSegundo);
}
