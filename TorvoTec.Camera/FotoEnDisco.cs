using System;
using System.IO;
using System.Linq;

namespace TorvoTec.Camera;

/// <summary>
/// Lo elemental sobre el fichero que la cámara acaba de entregarnos, comprobado en
/// el disco y no dado por bueno a ciegas.
/// </summary>
public static class FotoEnDisco
{
    /// <summary>
    /// ¿Está el fichero ya completo? Solo cuenta que existe y que pesa algo: no se
    /// decodifica.
    /// </summary>
    public static bool EstaCompleta(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta)) return false;
        try
        {
            var fichero = new FileInfo(ruta);
            // A file that exists but has no bytes yet counts as incomplete. A partly written file
            // with any bytes counts as complete, since nothing is decoded.
            return fichero.Exists && fichero.Length > 0;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // El sistema de ficheros respondió de mala manera: de momento no podemos
            // decir que la foto esté ahí.
            return false;
        }
    }

    /// <summary>
    /// Dice dónde escribir la foto: el destino tal cual si su ruta es ASCII y, si no,
    /// un nombre nuevo en la primera de las carpetas candidatas cuya ruta sea ASCII.
    /// </summary>
    public static string RutaDeTransferencia(string destino, params string[] carpetasCandidatas)
    {
        if (EsAscii(destino)) return destino;
        foreach (var carpeta in carpetasCandidatas)
            if (!string.IsNullOrWhiteSpace(carpeta) && EsAscii(carpeta))
                return Path.Combine(carpeta, Guid.NewGuid().ToString("N") + Path.GetExtension(destino));

        // Ninguna candidata vale: se entrega el destino tal cual.
        return destino;
    }

    /// <summary>
    /// An empty string passes, because All is true when there are no characters.
    /// </summary>
    private static bool EsAscii(string ruta) => ruta.All(c => c < 128);

    /// <summary>
    /// Borra el fichero si ha quedado sin un solo byte.
    /// </summary>
    public static bool BorrarSiEstaVacia(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta)) return false;
        try
        {
            var fichero = new FileInfo(ruta);
            // A missing file and a file with content both return false. Only an existing zero-byte
            // file is deleted.
            if (!fichero.Exists || fichero.Length > 0) return false;
            fichero.Delete();
            return true;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
