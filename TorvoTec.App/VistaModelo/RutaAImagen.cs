using System.Globalization;
using System.Windows.Data;
using TorvoTec.App.Cabina;

namespace TorvoTec.App.VistaModelo;

/// <summary>
/// Convierte la ruta de una miniatura en su imagen. Una plantilla guarda
/// la ruta de cada imagen y aquí se carga, con tope de tamaño para las
/// del disco de cada uno.
/// </summary>
public sealed class RutaAImagen : IValueConverter
{
    private const int AnchoMaximo = 800;

    /// <summary>
    /// Anything that is not a string, null included, yields null, so the binding shows no image
    /// instead of failing.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string ruta ? PintorDePantalla.Cargar(ruta, AnchoMaximo) : null;

    /// <summary>
    /// Only one-way bindings are supported; writing back always throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
