using System.Text;
using System.Text.Json;

namespace TorvoTec.Storage;

/// <summary>
/// Escritura atómica de un fichero de datos: se escribe entero al lado y se cambia por el
/// anterior, que queda como <c>.backup</c>. Al leer, si el fichero falta o no se entiende,
/// se usa esa copia.
/// </summary>
public static class GuardadoSeguro
{
    private const string Copia = ".backup";

    public static void Escribir(string ruta, string texto)
    {
        // Fixed temporary name; a leftover from an earlier attempt is truncated by
        // FileMode.Create.
        var temporal = ruta + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta))!);
        using (var fichero = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fichero.Write(Encoding.UTF8.GetBytes(texto));
            // En el disco antes del cambio: un corte de luz no deja el fichero a medias.
            fichero.Flush(flushToDisk: true);
        }
        if (File.Exists(ruta))
        {
            // The previous file becomes the .backup, replacing any older backup.
            File.Replace(temporal, ruta, ruta + Copia, ignoreMetadataErrors: true);
        }
        else
        {
            // On the first save there is nothing to back up.
            File.Move(temporal, ruta);
        }
    }

    /// <summary>Lee y convierte el fichero; si falta, falla o da null, la copia. Null si ninguno vale.</summary>
    public static T? LeerConvertido<T>(string ruta, Func<string, T?> convertir)
    {
        foreach (var candidata in new[] { ruta, ruta + Copia })
        {
            try
            {
                // A converter that returns null falls through to the backup. Exceptions other than
                // those listed propagate.
                if (File.Exists(candidata) && convertir(File.ReadAllText(candidata)) is { } valor)
                {
                    return valor;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                // Dañado o ilegible: se prueba con la copia.
            }
        }
        // Null for reference types, and the type's default value for value types.
        return default;
    }
}
