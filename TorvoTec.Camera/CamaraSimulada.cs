using SkiaSharp;
using TorvoTec.Imaging;

namespace TorvoTec.Camera;

/// <summary>
/// Cámara de demostración sin hardware ni driver: genera una imagen sintética y evoluciona la vista en vivo. Sirve para probar el programa completo (y la API) cuando no hay cámara conectada.
/// </summary>
public sealed class CamaraSimulada : IFuenteDeCamara, IAsyncDisposable
{
    /// Si la variable de entorno `TORVOTEC_FOTO_SIMULADA` apunta a una foto real, la simulación utiliza esa imagen. Si la variable no existe o el archivo no está, se utiliza el sujeto sintético habitual.
    static readonly Lazy<SKBitmap?> FotoDeMuestra = new(() =>
    {
        // Read once per process through the Lazy, so changing the variable later has no effect.
        // The default Lazy mode decodes only once, even when live view and a capture render at the
        // same time.
        var ruta = Environment.GetEnvironmentVariable("TORVOTEC_FOTO_SIMULADA");
        // If the file exists but cannot be decoded, Decode yields null and the synthetic subject
        // is used instead.
        return string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta) ? null : SKBitmap.Decode(ruta);
    });

    CancellationTokenSource? _vistaEnVivo;
    int _capturas;

    const int AnchoVistaEnVivo = 960;
    const int AltoVistaEnVivo = 640;

    /// Estado actual de la fuente simulada de cámara.
    public event Action<EstadoDeCamara>? EstadoCambiado;
    /// Nuevo fotograma de la vista en vivo.
    public event Action<byte[]>? FotogramaRecibido;
    /// Mensaje operativo o de diagnóstico emitido por la fuente.
    public event Action<string>? Registro;
    /// Se emite cuando la captura simulada dispara.
    public event Action? Disparado;

    /// Señala la cámara simulada de demostración como conectada y emite su estado inicial. No requiere driver, cámara física ni operaciones de red.
    public Task IniciarAsync(CancellationToken ct = default)
    {
        EstadoCambiado?.Invoke(new EstadoDeCamara
        {
            Conectada = true,
            // Dos cámaras: una de foto y una webcam, para que la elección de cámara se pruebe de verdad. La webcam lleva la vista en vivo, lo mismo que una webcam real.
            Nombre = "Cámara simulada",
            Fabricante = "TorvoTec",
            NumeroDeSerie = "SIMULADA",
            Id = "SIMULADA",
            Camaras =
            [
                new CamaraConectada("SIMULADA", "Cámara simulada", EsWebcam: false),
                new CamaraConectada("WEBCAM", "Webcam integrada", EsWebcam: true)
            ],
            Modo = "M",
            TieneVistaEnVivo = true,
            Obturador = "1/80",
            Apertura = "5.6",
            Iso = "1600",
            BalanceDeBlanco = "Auto",
            ObturadoresPosibles = ["1/60", "1/80", "1/125", "1/200"],
            AperturasPosibles = ["2.8", "4.0", "5.6", "8.0"],
            IsosPosibles = ["400", "800", "1600", "3200"],
            BalancesPosibles = ["Auto", "Luz de día", "Tungsteno"],
            Mensaje = "Modo demostración: las fotos son generadas, no hay cámara conectada."
        });
        Registro?.Invoke("Cámara simulada lista.");
        return Task.CompletedTask;
    }

    /// Inicia la emisión periódica de fotogramas sintéticos por `FotogramaRecibido`. Es idempotente: una llamada posterior mientras la vista sigue activa no duplica productores.
    public Task IniciarVistaEnVivoAsync()
    {
        // A non-null source means a producer is already running. PararVistaEnVivoAsync clears it
        // so a new start is possible.
        if (_vistaEnVivo != null) return Task.CompletedTask;
        _vistaEnVivo = new CancellationTokenSource();
        var testigo = _vistaEnVivo.Token;
        _ = Task.Run(async () =>
        {
            var cuadro = 0;
            try
            {
                while (!testigo.IsCancellationRequested)
                {
                    // With no subscriber, the null-conditional call skips its argument, so no
                    // frame is rendered and cuadro does not advance.
                    FotogramaRecibido?.Invoke(Fotograma(cuadro++));
                    // This gives at most about 25 frames per second: 40 ms between frames plus
                    // render time. Stopping ends the delay with OperationCanceledException, which
                    // is caught below.
                    await Task.Delay(40, testigo);
                }
            }
            catch (OperationCanceledException) { }
        }, testigo);
        return Task.CompletedTask;
    }

    /// Detiene y elimina el productor de vista en vivo, liberando la cancelación. No es error llamarlo sin vista activa.
    public Task PararVistaEnVivoAsync()
    {
        _vistaEnVivo?.Cancel();
        _vistaEnVivo?.Dispose();
        _vistaEnVivo = null;
        return Task.CompletedTask;
    }

    /// Simula una captura asincrónica aplicando un retraso breve, generando una imagen JPEG con marca de agua, y emitiendo `Disparado` antes de guardarla. Devuelve la misma ruta solicitada.
    public async Task<string> CapturarAsync(string rutaDestino, CancellationToken ct = default)
    {
        // A cancelled ct throws here, before the counter moves and before any file is written.
        await Task.Delay(400, ct);
        // The count is also the animation step, so consecutive captures give different images.
        _capturas++;
        // El disparo se anuncia cuando la foto ya está tomada, con el retraso hecho, y antes de terminar de escribirla.
        Disparado?.Invoke();
        using var imagen = Lienzo(1800, 1200, _capturas, conMarcaDeAgua: true);
        Nitidez.GuardarJpeg(imagen, rutaDestino, 95);
        return rutaDestino;
    }

    byte[] Fotograma(int cuadro)
    {
        using var lienzo = Lienzo(AnchoVistaEnVivo, AltoVistaEnVivo, cuadro, conMarcaDeAgua: false);
        using var datos = lienzo.Encode(SKEncodedImageFormat.Jpeg, 70);
        return datos.ToArray();
    }

    /// Fabrica el fotograma sintético o, si existe `TORVOTEC_FOTO_SIMULADA`, esa foto real con un zoom leve y cíclico por paso. En el sintético, si conMarcaDeAgua, estampa "FOTO DE DEMOSTRACIÓN".
    static SKBitmap Lienzo(int ancho, int alto, int paso, bool conMarcaDeAgua)
    {
        var lienzo = new SKBitmap(ancho, alto);
        using (var canvas = new SKCanvas(lienzo))
        {
            // La foto llena el lienzo y se recorta por el centro.
            if (FotoDeMuestra.Value is { } foto)
            {
                // Cover scale: the larger ratio fills both sides. Example: a 4000x3000 photo drawn
                // into 960x640 gives max(0.24, 0.213) = 0.24. That is multiplied by a factor
                // swinging between 1.01 and 1.03, so the photo is about 979x734, centred, with the
                // excess cropped. The sine repeats every 126 steps, about 5 s of live view.
                var zoom = Math.Max(ancho / (float)foto.Width, alto / (float)foto.Height)
                    * (1.02f + (float)(Math.Sin(paso * 0.05) * 0.01));
                var altoFoto = foto.Height * zoom;
                var anchoFoto = foto.Width * zoom;
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
                canvas.DrawBitmap(foto,
                    new SKRect((ancho - anchoFoto) / 2, (alto - altoFoto) / 2, (ancho + anchoFoto) / 2, (alto + altoFoto) / 2),
                    paint);
            }
            else
            {
                var fase = paso * 0.04;
                // Channels stay within 20..220 for c1 and 0..120 for c2, so the byte cast never
                // wraps.
                var c1 = new SKColor((byte)(120 + 100 * Math.Sin(fase)), (byte)(120 + 100 * Math.Sin(fase + 2)), (byte)(120 + 100 * Math.Sin(fase + 4)));
                var c2 = new SKColor((byte)(60 + 60 * Math.Sin(fase + 1)), (byte)(60 + 60 * Math.Sin(fase + 3)), (byte)(60 + 60 * Math.Sin(fase + 5)));
                using (var shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(ancho, alto), new[] { c1, c2 }, null, SKShaderTileMode.Clamp))
                using (var paint = new SKPaint { Shader = shader })
                    canvas.DrawRect(0, 0, ancho, alto, paint);

                // The centre stays within ancho/3 and alto/4 of the middle, so it never leaves the
                // image.
                var x = ancho / 2f + (float)(ancho / 3f * Math.Sin(fase));
                var y = alto / 2f + (float)(alto / 4f * Math.Cos(fase * 1.3));
                using (var paint = new SKPaint { Color = SKColors.White.WithAlpha(70), IsAntialias = true })
                    canvas.DrawCircle(x, y, alto / 5f, paint);

                if (conMarcaDeAgua)
                {
                    using var paint = new SKPaint
                    {
                        Color = SKColors.White.WithAlpha(200),
                        TextSize = alto / 12f,
                        IsAntialias = true,
                        TextAlign = SKTextAlign.Center,
                        Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
                    };
                    // The baseline sits one tenth of the height above the bottom. At 1800x1200
                    // that is y = 1080, with 100 px text.
                    canvas.DrawText("FOTO DE DEMOSTRACIÓN", ancho / 2f, alto - alto / 10f, paint);
                }
            }
        }
        return lienzo;
    }

    /// Detiene la vista en vivo y libera sus recursos. Devuelve una tarea ya completada; llamarlo sin vista en curso no lanza.
    public ValueTask DisposeAsync()
    {
        _vistaEnVivo?.Cancel();
        _vistaEnVivo?.Dispose();
        return ValueTask.CompletedTask;
    }
}
