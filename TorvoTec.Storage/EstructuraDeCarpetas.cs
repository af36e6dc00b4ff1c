using System.Globalization;

namespace TorvoTec.Storage;

/// <summary>
/// Cómo se reparte el material en la carpeta de un evento: las copias impresas, los originales
/// de la cámara, las fotos sueltas ya tratadas, las animaciones y los vídeos. Las mismas
/// subcarpetas que usa la exportación en tiempo real. Cada fichero lleva delante el nombre de
/// su sesión.
/// </summary>
public sealed class EstructuraDeCarpetas
{
    public EstructuraDeCarpetas(string carpetaDelEvento)
    {
        Raiz = carpetaDelEvento;
    }

    public string Raiz { get; }
    public string Prints => Path.Combine(Raiz, "Prints");
    public string PrintsThumb => Path.Combine(Prints, "Miniaturas");
    public string Originals => Path.Combine(Raiz, "Originals");
    public string Singles => Path.Combine(Raiz, "Singles");
    public string Animated => Path.Combine(Raiz, "GIF");
    public string Videos => Path.Combine(Raiz, "Videos");

    /// <summary>
    /// Only the top-level material folders; thumbnails live inside Prints, so the presence check in
    /// CarpetaVisibleDeMaterial never looks at them on their own.
    /// </summary>
    private string[] DeMaterial => [Prints, Originals, Singles, Animated, Videos];

    public void Crear()
    {
        foreach (var carpeta in DeMaterial)
        {
            Directory.CreateDirectory(carpeta);
        }
        // Not part of DeMaterial, so it is created separately.
        Directory.CreateDirectory(PrintsThumb);
    }

    /// <summary>El nombre de una sesión: su hora y su número, p. ej. 20250614_183012_007.</summary>
    public static string NombreDeSesion(DateTimeOffset cuando, int numero) =>
        string.Create(CultureInfo.InvariantCulture, $"{cuando:yyyyMMdd_HHmmss}_{numero:000}");

    public string RutaImpresion1x(string sesion) => Path.Combine(Prints, sesion + "_1x.jpg");
    public string RutaImpresion2x(string sesion) => Path.Combine(Prints, sesion + "_2x.jpg");
    public string RutaMiniatura(string sesion) => Path.Combine(PrintsThumb, sesion + ".jpg");
    public string RutaVideo(string sesion) => Path.Combine(Videos, sesion + ".mp4");
    /// <summary>
    /// The extension may come with or without its dot: "gif" and ".gif" both give
    /// 20250614_183012_007.gif.
    /// </summary>
    public string RutaAnimacion(string sesion, string extension) => Path.Combine(Animated, $"{sesion}.{extension.TrimStart('.')}");

    /// <summary>La foto tal como la da la cámara: sólo estas van a Originals.</summary>
    public string RutaOriginalLibre(string sesion, int foto) => Path.Combine(Originals, $"{sesion}_{foto}.jpg");

    // Los pasos del tratamiento de cada foto van a Singles, con el paso en el nombre.
    public string RutaDeTrabajo(string sesion, int foto) => Suelta(sesion, foto, "trabajo");
    public string RutaEnEspejo(string sesion, int foto) => Suelta(sesion, foto, "espejo");
    public string RutaRotada(string sesion, int foto) => Suelta(sesion, foto, "rotada");
    public string RutaConFondo(string sesion, int foto) => Suelta(sesion, foto, "fondo");
    public string RutaConEfectos(string sesion, int foto) => Suelta(sesion, foto, "efectos");
    public string AiResultPath(string sesion, int foto, bool esPng) => Suelta(sesion, foto, "ia", esPng ? ".png" : ".jpg");

    /// <summary>
    /// Example: session 20250614_183012_007, photo 2, step "espejo" gives
    /// Singles/20250614_183012_007_2_espejo.jpg.
    /// </summary>
    private string Suelta(string sesion, int foto, string paso, string extension = ".jpg") =>
        Path.Combine(Singles, $"{sesion}_{foto}_{paso}{extension}");

    /// <summary>La carpeta que se le enseña al operador, con los ficheros internos ocultos; null si aún no hay material.</summary>
    public string? CarpetaVisibleDeMaterial()
    {
        // Any material folder counts, even an empty one.
        if (!DeMaterial.Any(Directory.Exists)) return null;
        OcultarFicherosInternos();
        return Raiz;
    }

    /// <summary>Oculta lo que la app guarda en la raíz del evento (ficha, índice de sesiones, marcas, miniatura).</summary>
    public void OcultarFicherosInternos()
    {
        if (!Directory.Exists(Raiz)) return;
        foreach (var fichero in Directory.EnumerateFiles(Raiz).Where(EsInterno))
        {
            // A failure on one file is ignored so the remaining files still get hidden; the
            // existing attributes are kept and Hidden is added.
            try { File.SetAttributes(fichero, File.GetAttributes(fichero) | FileAttributes.Hidden); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static bool EsInterno(string ruta)
    {
        var nombre = Path.GetFileName(ruta);
        // Matches case-insensitively. It covers the .tmp and .backup files left by GuardadoSeguro
        // and the thumbnail under any extension ("miniatura.png", "miniatura.jpg").
        return nombre.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            || nombre.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase)
            || nombre.EndsWith(".backup", StringComparison.OrdinalIgnoreCase)
            || nombre.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            || nombre.StartsWith(RepositorioDeEventos.NombreDeLaMiniatura + ".", StringComparison.OrdinalIgnoreCase);
    }
}
