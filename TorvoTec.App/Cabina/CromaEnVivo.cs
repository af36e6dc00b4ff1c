using SkiaSharp;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;

namespace TorvoTec.App.Cabina;

/// <summary>
/// Aplica a la vista previa el fondo elegido y los efectos para que la persona se vea ya
/// sobre el escenario en vez de delante de su croma desnudo. Mientras se procesa un fotograma,
/// los que llegan se descartan; si no se puede procesar, el fotograma pasa tal cual.
///
/// Los fotogramas más anchos que el ancho de trabajo se reducen antes de componerlos.
/// </summary>
public sealed class CromaEnVivo : IDisposable
{
    private const int AnchoDeTrabajo = 960;
    private readonly PantallaVerde _verde;
    private SKBitmap? _fondo;
    private string? _rutaDelFondo;
    private int _ocupado;
    private bool _cerrado;
    private readonly bool _espejo;
    private readonly int _grados;
    private readonly object _candado = new();

    // Se cambia desde otro hilo que el del procesado: se lee y se escribe con Volatile.
    private EfectosEnVivo _efectos = EfectosEnVivo.Ninguno;

    public CromaEnVivo(PantallaVerde verde, Efectos? efectos = null, bool espejo = false, int grados = 0)
    {
        _verde = verde;
        _espejo = espejo;
        // Any angle, negative ones included, is normalised into 0..359: -90 becomes 270 and 450
        // becomes 90.
        _grados = ((grados % 360) + 360) % 360;
        if (efectos is not null) ActualizarEfectos(efectos);
    }

    /// <summary>Lleva el mismo giro y el mismo espejo que el vídeo en directo: se hace una sola vez al elegir el fondo y no en cada fotograma.</summary>
    private SKBitmap? OrientarElFondo(SKBitmap? fondo)
    {
        if (fondo is null || (!_espejo && _grados == 0)) return fondo;
        var acostado = _grados is 90 or 270;
        // Quarter turns swap the sides, so a 1920x1080 background becomes 1080x1920.
        var (ancho, alto) = acostado ? (fondo.Height, fondo.Width) : (fondo.Width, fondo.Height);
        var orientado = new SKBitmap(ancho, alto, fondo.ColorType, fondo.AlphaType);
        using (var lienzo = new SKCanvas(orientado))
        {
            // The canvas is rotated and mirrored about its centre, and the bitmap is drawn centred
            // so it fills the new canvas.
            lienzo.Translate(ancho / 2f, alto / 2f);
            if (_espejo) lienzo.Scale(-1, 1);
            lienzo.RotateDegrees(-_grados);
            lienzo.DrawBitmap(fondo, -fondo.Width / 2f, -fondo.Height / 2f);
        }
        // This method takes ownership: the input bitmap is disposed and only the oriented copy
        // survives.
        fondo.Dispose();
        return orientado;
    }

    public void ActualizarEfectos(Efectos efectos)
    {
        // Solo se quedan los efectos que valen para la vista en vivo.
        var paraElVivo = Retoque.ParaLaVistaEnVivo(efectos);
        Volatile.Write(ref _efectos, new EfectosEnVivo(paraElVivo, Retoque.HayAlgoQueHacer(paraElVivo)));
    }

    public string? Fondo
    {
        get => _rutaDelFondo;
        set
        {
            lock (_candado)
            {
                if (_rutaDelFondo == value) return;
                _rutaDelFondo = value;
                // The background is swapped under the same lock Procesar holds, so a frame never
                // composites over a disposed background.
                _fondo?.Dispose();
                // Se orienta aquí una sola vez: hacerlo en cada fotograma sería tirar.
                _fondo = OrientarElFondo(Imagenes.Abrir(value));
            }
        }
    }

    public bool HayAlgoQueProcesar => _fondo is not null || Volatile.Read(ref _efectos).Hay;

    public bool Puede => !_cerrado && HayAlgoQueProcesar && Volatile.Read(ref _ocupado) == 0;

    // Si todavía se está procesando el fotograma anterior, este se descarta.
    public void Encolar(byte[] jpeg, Action<byte[]> pintar)
    {
        // This is a single-slot gate: the change from 0 to 1 claims the slot. A frame arriving
        // while it is 1 is dropped, not queued.
        if (Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0) return;
        _ = Task.Run(() =>
        {
            // pintar runs on a pool thread. The finally frees the slot even if Procesar or pintar
            // throws.
            try { pintar(Procesar(jpeg) ?? jpeg); }
            finally { Volatile.Write(ref _ocupado, 0); }
        });
    }

    private byte[]? Procesar(byte[] jpeg)
    {
        SKBitmap? original = null, reducido = null, compuesto = null, retocado = null;
        // The effects are read once, so the whole frame uses one set even if ActualizarEfectos
        // runs in the meantime.
        var efectos = Volatile.Read(ref _efectos);
        lock (_candado)
        {
            try
            {
                if (_cerrado) return null;
                original = SKBitmap.Decode(jpeg);
                if (original is null) return null;
                var fotograma = original;
                if (original.Width > AnchoDeTrabajo)
                {
                    // The aspect ratio is kept, so 1920x1080 is reduced to 960x540.
                    var alto = (int)(original.Height * (AnchoDeTrabajo / (double)original.Width));
                    reducido = original.Resize(new SKImageInfo(AnchoDeTrabajo, alto), SKFilterQuality.Medium);
                    fotograma = reducido;
                }
                if (_fondo is { } fondo)
                {
                    compuesto = ClaveDeColor.Componer(fotograma, fondo, _verde.AjustesDeLaVistaPrevia, _verde.Encaje);
                    // Si no se pudo componer se sigue con el fotograma tal cual.
                    if (compuesto is not null) fotograma = compuesto;
                }
                // El retoque va el último y a la resolución del fotograma reducido, igual que el fondo.
                if (efectos.Hay)
                {
                    retocado = Retoque.Aplicar(fotograma, efectos.Efectos);
                    if (retocado is not null) fotograma = retocado;
                }

                // Calidad 82: basta para la vista previa.
                using var imagen = SKImage.FromBitmap(fotograma);
                using var enJpeg = imagen.Encode(SKEncodedImageFormat.Jpeg, 82);
                return enJpeg.ToArray();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException)
            {
                return null;
            }
            finally
            {
                // fotograma always points to one of these bitmaps. The JPEG is already encoded
                // before they are freed.
                original?.Dispose();
                reducido?.Dispose();
                compuesto?.Dispose();
                retocado?.Dispose();
            }
        }
    }

    public void Dispose()
    {
        // The flag is set before waiting for the lock, so a frame blocked on the lock returns null
        // instead of touching the disposed background.
        _cerrado = true;
        lock (_candado)
        {
            _fondo?.Dispose();
            _fondo = null;
        }
    }

    private sealed record EfectosEnVivo(Efectos? Efectos, bool Hay)
    {
        public static readonly EfectosEnVivo Ninguno = new(null, false);
    }
}
