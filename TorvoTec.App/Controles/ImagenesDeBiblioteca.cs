using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace TorvoTec.App.Controles;

/// <summary>
///     Cache acotado de las fotos que pinta la consola. Entrega un
///     <see cref="BitmapSource" /> congelado y ya decodificado, de modo que una
///     foto o su miniatura que se vuelve a pedir no se decodifica otra vez.
///     Se decodifica con <see cref="SKCodec" />, y cuando se pide un lado
///     máximo la foto se reduce antes de pasarla a WPF.
///     La fecha del archivo forma parte de la clave, así que una foto que se
///     sobrescribe en la misma ruta se vuelve a leer. Lo usado hace menos
///     tiempo sale primero cuando el cache se llena; <see cref="Vaciar" /> lo
///     suelta todo.
/// </summary>
public static class ImagenesDeBiblioteca
{
    /// <summary>
    ///     El lado mayor, en píxeles, de las miniaturas.
    /// </summary>
    public const int LadoDeMiniatura = 192;

    /// <summary>
    /// 96 MiB budget, counted as decoded pixels, not file size.
    /// </summary>
    private const long BytesEnCache = 96L << 20;

    private static readonly object Cerrojo = new();
    /// <summary>
    /// Indice and Uso share the same nodes, and the front of Uso is the most recently used. Paths
    /// are compared ignoring case.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Clave, BitmapSource Imagen)>> Indice =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly LinkedList<(string Clave, BitmapSource Imagen)> Uso = new();
    private static long _bytes;

    /// <summary>
    ///     Los píxeles de la imagen, o null si el archivo no existe o no se lee.
    /// </summary>
    /// <param name="ladoMaximo">
    ///     Acota el lado mayor en píxeles. 0 para toda la resolución.
    /// </param>
    public static BitmapSource Cargar(string ruta, int ladoMaximo = 0)
    {
        if (string.IsNullOrWhiteSpace(ruta)) return null;
        DateTime visita;
        try
        {
            if (!File.Exists(ruta)) return null;
            visita = File.GetLastWriteTimeUtc(ruta);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // La marca de la fecha entra en la clave: si la foto cambia en el
        // disco pesan dos claves distintas, la vieja deja de pedirse y no hay
        // que sacarla de aquí a mano.
        var clave = $"{ruta}|{ladoMaximo}|{visita.Ticks}";
        lock (Cerrojo)
        {
            if (Indice.TryGetValue(clave, out var nodo))
            {
                Uso.Remove(nodo);
                Uso.AddFirst(nodo);
                return nodo.Value.Imagen;
            }
        }

        // Decoding happens outside the lock so one slow file does not block other callers. Two
        // threads may decode the same key at once.
        var imagen = Decodificar(ruta, ladoMaximo);
        if (imagen is null) return null;

        lock (Cerrojo)
        {
            var bytes = Bytes(imagen);
            // Una foto que ocupa más de la cuarta parte del cache no se guarda:
            // echaría de él a demasiadas otras.
            if (!Indice.ContainsKey(clave) && bytes <= BytesEnCache / 4)
            {
                Indice[clave] = Uso.AddFirst((clave, imagen));
                _bytes += bytes;
                // Evicts from the least recently used end until the total is back under budget.
                while (_bytes > BytesEnCache)
                {
                    var mas_vieja = Uso.Last;
                    if (mas_vieja is null) break;
                    _bytes -= Bytes(mas_vieja.Value.Imagen);
                    Indice.Remove(mas_vieja.Value.Clave);
                    Uso.RemoveLast();
                }
            }
        }
        return imagen;
    }

    /// <summary>La miniatura del filmstrip.</summary>
    public static BitmapSource Miniatura(string ruta) => Cargar(ruta, LadoDeMiniatura);

    /// <summary>
    ///     Suelta todas las imágenes guardadas.
    /// </summary>
    public static void Vaciar()
    {
        // Images already handed out remain usable. Only the cache's references are dropped.
        lock (Cerrojo)
        {
            Indice.Clear();
            Uso.Clear();
            _bytes = 0;
        }
    }

    /// <summary>
    /// Four bytes per pixel, matching Pbgra32.
    /// </summary>
    private static long Bytes(BitmapSource imagen) => (long)imagen.PixelWidth * imagen.PixelHeight * 4L;

    /// <summary>
    ///     La decodificación real. Un archivo que no se lee, una foto escrita a
    ///     medias o una memoria que no alcanza dan <c>null</c> en vez de lanzar.
    /// </summary>
    private static BitmapSource Decodificar(string ruta, int ladoMaximo)
    {
        try
        {
            using var codec = SKCodec.Create(ruta);
            if (codec is null) return null;
            var info = codec.Info;

            // BGRA premultiplicado: la misma disposición que Pbgra32, así los
            // píxeles pasan tal cual.
            using var original = SKBitmap.Decode(codec,
                new SKImageInfo(info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            if (original is null) return null;

            SKBitmap hasta_pintar = original;
            SKBitmap escalado = null;
            var lado = Math.Max(original.Width, original.Height);
            if (ladoMaximo > 0 && lado > ladoMaximo)
            {
                // For example, 4000×3000 with ladoMaximo 192 gives a scale of 0.048, so the result
                // is 192×144.
                var escala = (double)ladoMaximo / lado;
                var ancho = Math.Max(1, (int)Math.Round(original.Width * escala));
                var alto = Math.Max(1, (int)Math.Round(original.Height * escala));
                escalado = original.Resize(
                    new SKImageInfo(ancho, alto, SKColorType.Bgra8888, SKAlphaType.Premul),
                    SKFilterQuality.High);
                // If Resize fails, the full-resolution bitmap is used instead.
                if (escalado is not null) hasta_pintar = escalado;
            }

            try
            {
                var imagen = BitmapSource.Create(hasta_pintar.Width, hasta_pintar.Height,
                    96, 96, PixelFormats.Pbgra32, null,
                    hasta_pintar.GetPixels(), hasta_pintar.ByteCount, hasta_pintar.RowBytes);
                imagen.Freeze();   // sin congelar no sirve desde otro hilo
                return imagen;
            }
            finally
            {
                // The original is released by its using; only the resized copy needs disposing
                // here.
                escalado?.Dispose();
            }
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or ArgumentException
                or InvalidOperationException or OutOfMemoryException)
        {
            return null;
        }
    }
}
