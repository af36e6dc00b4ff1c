using System.Windows.Media;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App.Controles;

/// <summary>
///     La familia de letra de WPF para el nombre que guarda una plantilla: la que viene con TorvoTec
///     (carpeta Fuentes, al lado del ejecutable) si es una de ellas, si no la del sistema con ese nombre.
/// </summary>
public static class FamiliaDeFuente
{
    private static readonly Dictionary<string, FontFamily> _hechas = new(StringComparer.OrdinalIgnoreCase);

    public static FontFamily De(string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) nombre = FuentesDePlantilla.Respaldo;
        lock (_hechas)
        {
            if (_hechas.TryGetValue(nombre, out var hecha)) return hecha;
            var ruta = FuentesDePlantilla.Ruta(nombre, negrita: false);
            var familia = ruta is null
                ? new FontFamily(nombre)
                : new FontFamily(new Uri(Path.GetDirectoryName(Path.GetFullPath(ruta))! + Path.DirectorySeparatorChar), "./#" + nombre);
            return _hechas[nombre] = familia;
        }
    }
}
