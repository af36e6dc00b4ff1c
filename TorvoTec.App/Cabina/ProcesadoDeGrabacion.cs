using System.IO;
using SkiaSharp;
using TorvoTec.Core.Modelo;
using TorvoTec.Media;

namespace TorvoTec.App.Cabina;

/// <summary>
/// Procesa los fotogramas de la vídeo-cabina en segundo plano: aplica el espejo y el giro, la
/// pantalla verde con su superposición y los efectos de retoque, y se los entrega a la grabadora.
/// Así la grabación guarda el vídeo ya retocado.
/// </summary>
public sealed class ProcesadoDeGrabacion : IDisposable
{
    private readonly Evento _evento;
    private readonly Efectos _efectos;
    private readonly PantallaVerde _verde;
    private readonly object _candado = new();

    private SKBitmap? _fondo;
    private SKBitmap? _superposicion;
    private int _ocupado;
    private bool _cerrado;

    public int Procesados { get; private set; }
    public int Descartados { get; private set; }
    public int Fallidos { get; private set; }

    public ProcesadoDeGrabacion(Evento evento, Efectos efectos, PantallaVerde verde,
        string? fondo, string? superposicion)
    {
        _evento = evento;
        _efectos = efectos;
        _verde = verde;

        // A background that is null or missing leaves the green screen off. The overlay is only
        // drawn through the composition, so without a background it never appears.
        if (fondo != null && File.Exists(fondo))
            _fondo = Imaging.Imagenes.Abrir(fondo);
        if (!string.IsNullOrWhiteSpace(superposicion) && File.Exists(superposicion))
            _superposicion = Imaging.Imagenes.Abrir(superposicion);
    }

    /// <summary>
    /// Encola un fotograma de la sesión: se procesa en segundo plano y, ya listo, se le entrega
    /// a la grabadora.
    /// </summary>
    public void Encolar(GrabadorDeVistaEnVivo grabador, byte[] jpeg)
    {
        if (_cerrado || !grabador.QuiereFotograma())
            return;

        // Si aún se está procesando el anterior, este se descarta: mejor perder alguno que
        // dejar que se acumulen.
        if (Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0)
        {
            Descartados++;
            return;
        }

        // The flag is cleared in finally, so a throwing Recibir cannot leave the gate closed and
        // drop every later frame.
        _ = Task.Run(() =>
        {
            try
            {
                var retocado = Procesar(jpeg);
                if (retocado != null)
                    grabador.Recibir(retocado);
            }
            finally
            {
                Volatile.Write(ref _ocupado, 0);
            }
        });
    }

    /// <summary>
    /// Procesa un fotograma de forma síncrona y devuelve el JPEG retocado.
    /// </summary>
    public byte[]? ProcesarAhora(byte[] jpeg) => Procesar(jpeg);

    private byte[]? Procesar(byte[] jpeg)
    {
        // Each intermediate bitmap has its own variable so the finally block can dispose all of
        // them. actual only ever points at one of these, never at _fondo or _superposicion.
        SKBitmap? original = null, espejada = null, girado = null, fondo = null, retocado = null;

        // The lock serialises this with ProcesarAhora and Dispose. Checking _cerrado inside it
        // keeps the shared bitmaps from being used after Dispose has released them.
        lock (_candado)
        {
            try
            {
                if (_cerrado)
                    return null;

                original = SKBitmap.Decode(jpeg);
                if (original == null)
                    return null;

                var actual = original;

                if (_evento.Pantallas.Captura.CapturaEnEspejo)
                {
                    espejada = new SKBitmap(actual.Width, actual.Height, actual.ColorType, actual.AlphaType);
                    using var canvas = new SKCanvas(espejada);
                    // Shift by the width, then flip x. With a width of 640, a pixel at x=10 lands
                    // at x=630.
                    canvas.Translate(actual.Width, 0);
                    canvas.Scale(-1f, 1f);
                    canvas.DrawBitmap(actual, 0, 0);
                    actual = espejada;
                }

                // A null result keeps the current bitmap, unrotated.
                girado = Imaging.RotacionDeFoto.Girar(actual, _evento.Pantallas.Captura.RotacionVistaEnVivo);
                if (girado != null)
                    actual = girado;

                if (_fondo != null)
                {
                    fondo = Imaging.ClaveDeColor.Componer(actual, _fondo, _verde.Ajustes,
                        _verde.Encaje, _superposicion);
                    if (fondo != null)
                        actual = fondo;
                }

                if (Imaging.Retoque.HayAlgoQueHacer(_efectos))
                {
                    retocado = Imaging.Retoque.Aplicar(actual, _efectos);
                    if (retocado != null)
                        actual = retocado;
                }

                using var imagen = SKImage.FromBitmap(actual);
                using var datos = imagen.Encode(SKEncodedImageFormat.Jpeg, 90);
                var bytes = datos.ToArray();
                // Only successful encodes are counted. A JPEG that fails to decode counts as
                // neither processed nor failed.
                Procesados++;
                return bytes;
            }
            catch (Exception)
            {
                Fallidos++;
                return null;
            }
            finally
            {
                original?.Dispose();
                espejada?.Dispose();
                girado?.Dispose();
                fondo?.Dispose();
                retocado?.Dispose();
            }
        }
    }

    public void Dispose()
    {
        // This is set before taking the lock so Encolar stops starting work while a frame already
        // inside finishes.
        _cerrado = true;
        lock (_candado)
        {
            _fondo?.Dispose();
            _fondo = null;
            _superposicion?.Dispose();
            _superposicion = null;
        }
    }
}
