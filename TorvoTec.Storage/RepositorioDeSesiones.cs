using System.Text.Json;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;

namespace TorvoTec.Storage;

/// <summary>
/// Las sesiones de un evento, en <c>sesiones.jsonl</c> dentro de su carpeta: una línea por cada
/// vez que se guarda una sesión; al leer, cuenta la última línea de cada una. Con registro, cada
/// sesión y cada hoja se apuntan también en el <see cref="RegistroDeActividad"/>.
/// </summary>
public sealed class RepositorioDeSesiones
{
    public const string Fichero = "sesiones.jsonl";

    /// <summary>
    /// The lock is static, so writes to every event's file go through one lock, even across
    /// instances.
    /// </summary>
    private static readonly object Candado = new();

    private readonly string _fichero;
    private readonly RegistroDeActividad? _registro;
    private readonly string? _nombreDelEvento;

    public RepositorioDeSesiones(string carpeta) : this(carpeta, null, null) { }

    public RepositorioDeSesiones(string carpeta, RegistroDeActividad registro) : this(carpeta, registro, null) { }

    public RepositorioDeSesiones(string carpeta, RegistroDeActividad? registro, string? nombreDelEvento)
    {
        _fichero = Path.Combine(carpeta, Fichero);
        _registro = registro;
        _nombreDelEvento = nombreDelEvento;
    }

    /// <summary>Las sesiones del evento, de la más antigua a la más reciente.</summary>
    public IReadOnlyList<Sesion> Listar()
    {
        lock (Candado)
        {
            return [.. Leer().OrderBy(s => s.Inicio)];
        }
    }

    public int Contar() => Listar().Count;

    /// <summary>Las hojas impresas de todo el evento.</summary>
    public int HojasImpresas() => Listar().Sum(s => s.HojasImpresas);

    /// <summary>El número de la próxima sesión: uno más que el mayor de los nombres guardados.</summary>
    public int SiguienteNumero() => Listar()
        .Select(s => int.TryParse(s.Id[(s.Id.LastIndexOf('_') + 1)..], out var n) ? n : 0)
        .DefaultIfEmpty(0).Max() + 1;

    public void Guardar(Sesion sesion)
    {
        lock (Candado)
        {
            Anadir(sesion);
        }
        // The activity log is written outside the lock.
        _registro?.ApuntarSesion(sesion, _nombreDelEvento ?? string.Empty);
    }

    /// <summary>Suma hojas impresas (una reimpresión, una copia más) a una sesión guardada.</summary>
    public void SumarHojas(string idSesion, int hojas = 1)
    {
        if (hojas <= 0) return;
        Sesion? sesion;
        lock (Candado)
        {
            sesion = Leer().FirstOrDefault(s => s.Id == idSesion);
            if (sesion is null) return;
            sesion.HojasImpresas += hojas;
            // The whole updated session is appended as a new line, and Leer keeps only the last
            // one.
            Anadir(sesion);
        }
        _registro?.ApuntarHojas(sesion.IdEvento, idSesion, hojas);
    }

    /// <summary>Quita esas sesiones del índice; devuelve cuántas había.</summary>
    internal int Quitar(IReadOnlySet<string> ids)
    {
        lock (Candado)
        {
            var sesiones = Leer();
            var quedan = sesiones.Where(s => !ids.Contains(s.Id)).ToList();
            if (quedan.Count == sesiones.Count) return 0;
            // Rewriting keeps one line per remaining session, which also compacts the older
            // versions.
            GuardadoSeguro.Escribir(_fichero, string.Concat(quedan.Select(s => Linea(s) + Environment.NewLine)));
            return sesiones.Count - quedan.Count;
        }
    }

    /// <summary>La carpeta del evento se ha movido: las rutas completas del índice pasan a la nueva.</summary>
    internal void Mudar(string vieja, string nueva)
    {
        // This is the folder with a trailing separator, JSON-escaped and without its quotes. For
        // example, C:\ev becomes C:\\ev\\, so "C:\ev2" is not matched. The replacement is textual
        // across the whole file.
        static string EnJson(string carpeta) => JsonTorvoTec.Serializar(carpeta + Path.DirectorySeparatorChar)[1..^1];
        lock (Candado)
        {
            if (File.Exists(_fichero))
                GuardadoSeguro.Escribir(_fichero, File.ReadAllText(_fichero).Replace(EnJson(vieja), EnJson(nueva)));
        }
    }

    private void Anadir(Sesion sesion)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_fichero)!);
        File.AppendAllText(_fichero, Linea(sesion) + Environment.NewLine);
    }

    private static string Linea(Sesion sesion) =>
        JsonTorvoTec.Serializar(sesion).Replace("\r", string.Empty).Replace("\n", string.Empty);

    /// <summary>La última línea de cada sesión, en el orden en que aparecieron.</summary>
    private List<Sesion> Leer()
    {
        var porId = new Dictionary<string, Sesion>();
        var orden = new List<string>();
        if (!File.Exists(_fichero)) return [];
        foreach (var linea in File.ReadLines(_fichero))
        {
            if (string.IsNullOrWhiteSpace(linea)) continue;
            Sesion? sesion;
            try { sesion = JsonTorvoTec.Deserializar<Sesion>(linea); }
            catch (JsonException) { continue; } // una línea a medias no tumba el resto
            if (sesion is null) continue;
            // Order follows first appearance, while the value comes from the last line for that
            // id.
            if (!porId.ContainsKey(sesion.Id)) orden.Add(sesion.Id);
            porId[sesion.Id] = sesion;
        }
        return [.. orden.Select(id => porId[id])];
    }
}
