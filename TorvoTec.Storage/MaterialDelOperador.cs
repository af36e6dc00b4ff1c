using System.Security.Cryptography;
using TorvoTec.Core;

namespace TorvoTec.Storage;

/// <summary>
///     Las imágenes que el operador elige para un evento (fondos de croma, logos…): se copian a una
///     carpeta propia de TorvoTec, para que el evento no dependa de que el original siga donde estaba.
/// </summary>
public static class MaterialDelOperador
{
    /// <summary>La carpeta del material, dentro de la raíz de datos.</summary>
    public static string Carpeta => Path.Combine(RutasDeDatos.Raiz, "Material");

    /// <summary>Deja lista la carpeta del material.</summary>
    public static void Preparar() => Directory.CreateDirectory(Carpeta);

    /// <summary>
    ///     Copia <paramref name="origen"/> a la subcarpeta y devuelve la ruta de la copia. La copia se
    ///     nombra por su contenido, así que la misma imagen da siempre la misma ruta; una que ya está
    ///     en la subcarpeta se devuelve tal cual.
    /// </summary>
    public static string Guardar(string origen, string subcarpeta)
    {
        var carpeta = Path.Combine(Carpeta, subcarpeta);
        // A file already in the subfolder is returned unchanged, with its path normalised, and is
        // not copied.
        if (EstaDentro(origen, carpeta)) return Path.GetFullPath(origen);

        Directory.CreateDirectory(carpeta);
        string huella;
        using (var lectura = File.OpenRead(origen))
            huella = Convert.ToHexString(SHA256.HashData(lectura))[..12].ToLowerInvariant();
        var destino = Path.Combine(carpeta, $"{Path.GetFileNameWithoutExtension(origen)}-{huella}{Path.GetExtension(origen)}");
        // Same name and same content reuse the existing copy. The same content under different
        // names gives separate files.
        if (!File.Exists(destino)) File.Copy(origen, destino);
        return destino;
    }

    /// <summary>Borra la copia, si es de la subcarpeta; lo que esté fuera del material no se toca.</summary>
    public static void Retirar(string ruta, string subcarpeta)
    {
        // Anything outside the subfolder is never deleted, including the operator's original file.
        if (!EstaDentro(ruta, Path.Combine(Carpeta, subcarpeta))) return;
        try { File.Delete(ruta); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The trailing separator keeps "Fondos2" from counting as inside "Fondos"; the comparison
    /// ignores case.
    /// </summary>
    private static bool EstaDentro(string ruta, string carpeta) =>
        Path.GetFullPath(ruta).StartsWith(Path.GetFullPath(carpeta) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
