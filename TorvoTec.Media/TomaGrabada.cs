using System.IO;

namespace TorvoTec.Media;

/// <summary>
/// Las imágenes de una toma: la carpeta en la que está cada una con su
/// número, la cantidad que hay y el borrado conjunto de todo ello.
/// </summary>
public sealed class TomaGrabada : IDisposable
{
    public TomaGrabada(string carpeta, int cantidad)
    {
        Carpeta = carpeta;
        Cantidad = cantidad;
    }

    public string Carpeta { get; }

    public int Cantidad { get; }

    /// <summary>
    /// Removes the whole folder with all its images. IO and permission errors are swallowed, so
    /// those never escape Dispose. Other exceptions still propagate.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (Directory.Exists(Carpeta))
                Directory.Delete(Carpeta, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Se dejan los restos.
        }
    }
}
