using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Material.Icons;
using TorvoTec.Imaging;

namespace TorvoTec.App.Controles;

/// <summary>
///     Convierte un contenido en la imagen de su código QR, con la insignia de
///     su tipo en el centro, y la entrega como un <see cref="BitmapImage" />
///     congelado que se puede usar desde cualquier hilo.
///     El dibujo del PNG es de la librería <c>TorvoTec.Imaging</c>; las
///     insignias se crean una vez por tipo y se guardan.
/// </summary>
public static class ImagenDeQr
{
    private static readonly ConcurrentDictionary<TipoDeQr, InsigniaDeQr> _insignias = new();

    public static BitmapImage Crear(string contenido, int pixelesPorModulo = 8,
        TipoDeQr tipo = TipoDeQr.Sesion)
    {
        var png = GeneradorDeQr.Png(contenido, pixelesPorModulo, Insignia(tipo));
        if (png is null) return null;

        var imagen = new BitmapImage();
        imagen.BeginInit();
        imagen.CacheOption = BitmapCacheOption.OnLoad;   // copia los píxeles y libera el flujo
        imagen.StreamSource = new MemoryStream(png);
        imagen.EndInit();
        imagen.Freeze();                                 // sirve desde otro hilo, como el resto
        return imagen;
    }

    /// <summary>
    ///     La insignia de cada tipo de QR: un icono de Material para los demás
    ///     tipos y la marca de TorvoTec para el de sesión. Si la marca no se
    ///     puede leer, la insignia de sesión va sin bytes.
    /// </summary>
    public static InsigniaDeQr Insignia(TipoDeQr tipo) => _insignias.GetOrAdd(tipo, t => t switch
    {
        TipoDeQr.Galeria => new InsigniaDeQr(DatosDelIcono(MaterialIconKind.Image)),
        TipoDeQr.Mando => new InsigniaDeQr(DatosDelIcono(MaterialIconKind.ImageCheck)),
        TipoDeQr.Wifi => new InsigniaDeQr(DatosDelIcono(MaterialIconKind.Wifi)),
        TipoDeQr.Prueba => new InsigniaDeQr(DatosDelIcono(MaterialIconKind.Camera)),
        _ => new InsigniaDeQr(null, MarcaDeTorvoTec()),
    });

    private static string DatosDelIcono(MaterialIconKind icono) => MaterialIconDataProvider.GetData(icono);

    /// <summary>
    ///     Los bytes del PNG de la marca que va como recurso del programa, o null
    ///     si no se puede leer. La librería no sabe nada de recursos del
    ///     programa: recibe los bytes y se los lee ella.
    /// </summary>
    private static byte[] MarcaDeTorvoTec()
    {
        try
        {
            var recurso = Application.GetResourceStream(
                new Uri("pack://application:,,,/Recursos/torvotec.png"));
            if (recurso is null) return null;
            using var origen = recurso.Stream;
            using var copia = new MemoryStream();
            origen.CopyTo(copia);
            return copia.ToArray();
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UriFormatException)
        {
            return null;
        }
    }
}
