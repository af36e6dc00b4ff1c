using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using TorvoTec.Core;

namespace TorvoTec.Storage;

/// <summary>Lo que hay antes de desinstalar: cuánto ocupan el programa y los datos, y cuántos eventos hay.</summary>
public sealed record ResumenDeDatos(long BytesDelPrograma, long BytesDeDatos, int Eventos, string CarpetaDeDatos)
{
    /// <summary>
    /// Either measure is enough: a single event folder counts as data even if its size is zero.
    /// </summary>
    public bool HayDatos => BytesDeDatos > 0 || Eventos > 0;
}

/// <summary>
/// El asistente de desinstalación: qué datos hay, su copia en un ZIP, su borrado y, al final, el
/// desinstalador de Windows (el <c>Update.exe</c> que deja el instalador junto a la carpeta del programa).
/// Son datos todo lo de la raíz de datos menos el programa, y de una carpeta de eventos elegida fuera
/// de ella sólo los eventos y lo que la app guarda con ellos: lo demás de esa carpeta no es nuestro.
/// </summary>
public sealed class Desinstalacion
{
    /// <summary>El argumento con el que Windows abre este asistente en lugar del desinstalador.</summary>
    public const string Argumento = "--torvotec-uninstall";

    private const string ClaveDeDesinstalacion = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TorvoTec";
    private const string Desinstalador = "Update.exe";

    private readonly string _raiz;
    private readonly string _programa;
    private readonly string _preferencias;
    private readonly string _temporal;
    private string? _eventos;

    /// <param name="raizDeDatos">La carpeta de datos de la app (ajustes, registros, biblioteca…).</param>
    /// <param name="carpetaDelPrograma">Donde está el programa: nunca cuenta como datos.</param>
    /// <param name="rutaDePreferencias">Las preferencias que dejó el instalador.</param>
    /// <param name="carpetaTemporal">Desde donde corre el desinstalador, para no retener la carpeta del programa.</param>
    public Desinstalacion(string raizDeDatos, string carpetaDelPrograma, string rutaDePreferencias, string carpetaTemporal)
    {
        // Both paths are made absolute here so the comparisons in Dentro and Igual work on the
        // same form.
        _raiz = Path.GetFullPath(raizDeDatos);
        _programa = Path.GetFullPath(carpetaDelPrograma);
        _preferencias = rutaDePreferencias;
        _temporal = carpetaTemporal;
    }

    public static Desinstalacion DeEsteEquipo() =>
        new(RutasDeDatos.Raiz, AppContext.BaseDirectory, RutasDeDatos.RutaDePreferencias, Path.GetTempPath());

    /// <summary>El desinstalador del instalador: junto a la carpeta del programa (o dentro, si no hay versiones).</summary>
    private string? RutaDelDesinstalador =>
        new[] { Path.Combine(_programa, "..", Desinstalador), Path.Combine(_programa, Desinstalador) }
            .Select(Path.GetFullPath).FirstOrDefault(File.Exists);

    public bool HayDesinstaladorNativo => RutaDelDesinstalador is not null;

    /// <summary>Cuánto ocupan el programa y los datos, con la carpeta de eventos en uso.</summary>
    public ResumenDeDatos Resumir(string carpetaDeEventos)
    {
        // Resumir must run before exporting or deleting. Until it does, _eventos is null and an
        // events folder outside the root is ignored.
        _eventos = Path.GetFullPath(carpetaDeEventos);
        // Only folders that hold the event file count as events; folders starting with '_' belong
        // to the app.
        var eventos = Directory.Exists(_eventos)
            ? Directory.EnumerateDirectories(_eventos).Count(c => !Path.GetFileName(c).StartsWith('_')
                && File.Exists(Path.Combine(c, RepositorioDeEventos.FicheroDelEvento)))
            : 0;
        return new ResumenDeDatos(Tamano(_programa), DatosEnDisco().Sum(Tamano), eventos, _eventos);
    }

    /// <summary>Un ZIP con los datos; el error si no se pudo.</summary>
    public Task<string?> ExportarAsync(string destino) => Task.Run(() => Intentar(() =>
    {
        var final = Path.GetFullPath(destino);
        // The archive is built under a temporary name and renamed at the end, so a failed export
        // never leaves a half-written ZIP at the destination.
        var temporal = final + ".tmp";
        try
        {
            using var zip = ZipFile.Open(temporal, ZipArchiveMode.Create);
            foreach (var ruta in DatosEnDisco())
            {
                // Paths inside the root go under "TorvoTec/" in the archive; the rest come from
                // the events folder and go under "Eventos/".
                var (baseDeLaRuta, prefijo) = Dentro(ruta, _raiz) ? (_raiz, "TorvoTec") : (_eventos!, "Eventos");
                IEnumerable<string> ficheros = File.Exists(ruta) ? [ruta] : Directory.EnumerateFiles(ruta, "*", SearchOption.AllDirectories);
                // The target and its temporary file are left out, in case the destination lies
                // inside the data being exported.
                foreach (var fichero in ficheros.Where(f => !Igual(f, final) && !Igual(f, temporal)))
                {
                    // ZIP entry names use '/', so Windows separators are replaced.
                    var nombre = Path.Combine(prefijo, Path.GetRelativePath(baseDeLaRuta, fichero)).Replace('\\', '/');
                    zip.CreateEntryFromFile(fichero, nombre, CompressionLevel.Fastest);
                }
            }
        }
        catch
        {
            // The using variable is disposed when control leaves the try block, so the temporary
            // file is closed when this delete runs.
            File.Delete(temporal);
            throw;
        }
        File.Move(temporal, final, overwrite: true);
    }));

    /// <summary>Borra los datos (y las carpetas que se quedan vacías); el error si no se pudo.</summary>
    public Task<string?> BorrarDatosAsync() => Task.Run(() => Intentar(() =>
    {
        foreach (var ruta in DatosEnDisco())
        {
            if (Directory.Exists(ruta)) Directory.Delete(ruta, recursive: true);
            else File.Delete(ruta);
        }
        // The installer's preferences are deleted together with the data.
        if (File.Exists(_preferencias)) File.Delete(_preferencias);
        foreach (var carpeta in new[] { _eventos, _raiz })
        {
            // The events folder and the root are removed only if they are empty, so files that are
            // not the app's keep their folder.
            if (carpeta is not null && Directory.Exists(carpeta) && !Directory.EnumerateFileSystemEntries(carpeta).Any())
                Directory.Delete(carpeta);
        }
    }));

    /// <summary>Arranca el desinstalador de Windows; false si no está o no arranca.</summary>
    public bool LanzarDesinstaladorNativo()
    {
        if (RutaDelDesinstalador is not { } desinstalador) return false;
        try
        {
            // The working directory is the temporary folder so the uninstaller does not hold the
            // program folder open.
            Process.Start(new ProcessStartInfo(desinstalador, "--uninstall")
            {
                UseShellExecute = false,
                WorkingDirectory = Directory.Exists(_temporal) ? _temporal : Path.GetTempPath(),
            });
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return false;
        }
    }

    /// <summary>Si corre otra TorvoTec además de esta (la que hay que cerrar antes de desinstalar).</summary>
    public static bool HayOtraCopiaAbierta()
    {
        using var esta = Process.GetCurrentProcess();
        // Copies are matched by process name; this process is excluded by Id, and every Process
        // object is disposed.
        var otras = Process.GetProcessesByName(esta.ProcessName);
        try { return otras.Any(p => p.Id != esta.Id); }
        finally { foreach (var p in otras) p.Dispose(); }
    }

    /// <summary>
    /// «Desinstalar» en Windows abre este asistente: la entrada que deja el instalador apunta a este
    /// programa con <see cref="Argumento"/>. Sin instalador (una copia suelta) no se toca nada.
    /// </summary>
    public static void RegistrarElAsistente()
    {
        var asistente = DeEsteEquipo();
        // Only a Windows install with the installer's uninstaller present is registered; a loose
        // copy keeps the default entry.
        if (!OperatingSystem.IsWindows() || !asistente.HayDesinstaladorNativo || Environment.ProcessPath is not { } programa)
            return;
        try
        {
            using var clave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClaveDeDesinstalacion, writable: true);
            // The path is quoted because the program path may contain spaces.
            var orden = $"\"{programa}\" {Argumento}";
            // The value is written only when it differs, so each start does not rewrite the
            // registry.
            if (clave is not null && clave.GetValue("UninstallString") as string != orden)
                clave.SetValue("UninstallString", orden);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Sin permiso, Windows sigue abriendo el desinstalador de siempre.
        }
    }

    /// <summary>
    /// Lo que el desinstalador pide justo antes de quitar el programa: los registros y los temporales,
    /// que son del programa. Los datos los decide el asistente. Tiene que ser rápido.
    /// </summary>
    public static void LimpiarAlDesinstalar()
    {
        foreach (var carpeta in new[] { RutasDeDatos.Registros, Path.Combine(Path.GetTempPath(), "TorvoTec") })
        {
            // Each folder has its own try, so a log folder in use does not stop the temporary
            // folder from being deleted.
            try { if (Directory.Exists(carpeta)) Directory.Delete(carpeta, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* lo que esté en uso se queda */ }
        }
    }

    /// <summary>
    /// Lo que son datos: lo de la raíz menos el programa y el instalador; y de una carpeta de eventos
    /// fuera de la raíz, sus eventos, las carpetas de la app («_…») y la lista de eventos borrados.
    /// </summary>
    private List<string> DatosEnDisco()
    {
        var rutas = new List<string>();
        if (Directory.Exists(_raiz))
        {
            // Entries that contain the program or sit inside it are left out, as are Update.exe
            // and "packages", which belong to the installer.
            rutas.AddRange(Directory.EnumerateFileSystemEntries(_raiz).Where(r => !Dentro(_programa, r)
                && !Dentro(r, _programa)
                && Path.GetFileName(r) is not (Desinstalador or "packages")));
        }
        // An events folder inside the root is already covered by the root entries; listing it
        // again would count it twice.
        if (_eventos is not null && Directory.Exists(_eventos) && !Dentro(_eventos, _raiz))
        {
            // Prefix matching also takes files whose names continue after "eventos-borrados.json".
            rutas.AddRange(Directory.EnumerateFileSystemEntries(_eventos).Where(r =>
                Directory.Exists(r)
                    ? Path.GetFileName(r).StartsWith('_') || File.Exists(Path.Combine(r, RepositorioDeEventos.FicheroDelEvento))
                    : Path.GetFileName(r).StartsWith("eventos-borrados.json", StringComparison.OrdinalIgnoreCase)));
        }
        return rutas;
    }

    private static long Tamano(string ruta) =>
        File.Exists(ruta) ? new FileInfo(ruta).Length
        : Directory.Exists(ruta) ? new DirectoryInfo(ruta).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
        : 0;

    /// <summary>Si la ruta es esa carpeta o está dentro de ella.</summary>
    private static bool Dentro(string ruta, string carpeta)
    {
        // "." means the same folder. A result beginning with ".." or one that is rooted (another
        // drive) means outside.
        var relativa = Path.GetRelativePath(carpeta, ruta);
        return relativa == "." || (!relativa.StartsWith("..") && !Path.IsPathRooted(relativa));
    }

    private static bool Igual(string a, string b) =>
        string.Equals(Path.GetFullPath(a), b, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Only I/O, access and invalid-data errors become a message; any other exception propagates.
    /// </summary>
    private static string? Intentar(Action accion)
    {
        try
        {
            accion();
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return e.Message;
        }
    }
}
