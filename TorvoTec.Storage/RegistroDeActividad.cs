using System.Collections.Concurrent;
using System.Text.Json;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;

namespace TorvoTec.Storage;

/// <summary>Una sesión como dato del registro.</summary>
public sealed record SesionRegistrada(Sesion Sesion, string NombreDelEvento);

/// <summary>
/// Registro global de actividad. Las sesiones ya viven atadas a su evento (cada evento va a
/// su carpeta), pero sus metadatos se BORRAN con la carpeta: una sesión impresa no se recordaría
/// después. Este registro append-only es el rastro durable de las impresiones, apuntado en cada
/// momento clave.
///
/// Dos niveles de datos: las SESIONES y su NÚMERO DE HOJAS. Están desacoplados a propósito: el
/// recuento de hojas CRECE con el tiempo, así que con dos líneas "sesion" la lectura se queda con
/// la última — y las hojas de la primera fila más las de las líneas "hojas"; las hojas de las
/// filas "sesion" posteriores NO se recontabilizan.
/// </summary>
public sealed class RegistroDeActividad
{
    /// <summary>
    /// One lock per full file path, shared by every instance in this process. It does not
    /// coordinate separate processes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Candados = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _fichero;
    private readonly object _candado;

    /// <summary>Una línea del registro.</summary>
    private sealed record Apunte(
        string Tipo, string? Cuenta, string EventoId, string? Evento,
        Sesion? Sesion, string SesionId, int Hojas, DateTimeOffset Fecha);

    public RegistroDeActividad(string carpetaDeDatos)
    {
        _fichero = Path.Combine(carpetaDeDatos, "_actividad", "actividad.jsonl");
        // GetFullPath makes relative and absolute spellings of the same file share one lock.
        _candado = Candados.GetOrAdd(Path.GetFullPath(_fichero), _ => new object());
    }

    /// <summary>Una sesión recién confirmada. Lo demás, asociado a ella, se apunta aparte.</summary>
    public void ApuntarSesion(Sesion sesion, string nombreDelEvento) =>
        Escribir(new Apunte("sesion", RepositorioDeEventos.CuentaActual,
            sesion.IdEvento, nombreDelEvento, sesion, sesion.Id, sesion.HojasImpresas, DateTimeOffset.Now));

    /// <summary>Hojas adicionales de una sesión ya apuntada.</summary>
    public void ApuntarHojas(string idEvento, string idSesion, int hojas)
    {
        // Negative counts are dropped along with zero.
        if (hojas <= 0)
        {
            return; // 0 no aporta nada (un aumento de 0 no es un apunte)
        }
        Escribir(new Apunte("hojas", RepositorioDeEventos.CuentaActual,
            idEvento, null, null, idSesion, hojas, DateTimeOffset.Now));
    }

    /// <summary>
    /// Sesiones definitivas: por cada (evento, sesión) la ÚLTIMA fila de sesión, con las HOJAS
    /// ACUMULADAS de todas sus líneas de hojas. Filas de partida del mismo ID (crasheo) dan una.
    /// </summary>
    public IReadOnlyList<SesionRegistrada> Sesiones(string? cuenta)
    {
        List<Apunte> lineas;
        lock (_candado)
        {
            // Reading under the same lock keeps a read from interleaving with a write from this
            // process.
            lineas = Leer();
        }

        // Hojas rows are summed by (evento, sesión) without the account filter.
        var hojasDespues = lineas.Where(a => a.Tipo == "hojas")
            .GroupBy(a => (a.EventoId, a.SesionId))
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Hojas));

        // Rows with no account match any cuenta, and a null cuenta matches all rows.
        return [.. lineas.Where(a => a.Tipo == "sesion" && a.Sesion is not null
                && (cuenta is null || a.Cuenta is null || a.Cuenta == cuenta))
            .GroupBy(a => (a.EventoId, a.SesionId))
            .Select(g =>
            {
                // The count starts from the first row and the data from the last. For example, a
                // first row with 3, a later row with 5 and hojas rows of 2 and 4 give 3 + 2 + 4 =
                // 9; the 5 is ignored.
                var primera = g.First();
                var sesion = JsonTorvoTec.Clonar(g.Last().Sesion!);
                sesion.HojasImpresas = primera.Hojas + hojasDespues.GetValueOrDefault(g.Key);
                // The event name comes from the last row, or is empty if it was not stored.
                return new SesionRegistrada(sesion, g.Last().Evento ?? string.Empty);
            })];
    }

    private void Escribir(Apunte apunte)
    {
        lock (_candado)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_fichero)!);
                // Una línea exacta: ningún salto que un editor o script trate como EOL.
                var json = JsonSerializer.Serialize(apunte, JsonTorvoTec.Opciones)
                    .Replace("\r", string.Empty).Replace("\n", string.Empty);
                // Append with FileShare.ReadWrite, so an open reader does not block the write.
                using var fichero = new FileStream(_fichero, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var escritor = new StreamWriter(fichero);
                escritor.WriteLine(json);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // El registro es un apunte auxiliar: nunca rompe el flujo del fotógrafo.
            }
        }
    }

    private List<Apunte> Leer()
    {
        var lista = new List<Apunte>();
        if (!File.Exists(_fichero)) return lista;
        try
        {
            using var fichero = new FileStream(_fichero, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var lector = new StreamReader(fichero);
            string? linea;
            // A partly written last line fails to parse and is skipped.
            while ((linea = lector.ReadLine()) is not null)
            {
                if (string.IsNullOrWhiteSpace(linea)) continue;
                try
                {
                    var apunte = JsonSerializer.Deserialize<Apunte>(linea, JsonTorvoTec.Opciones);
                    if (apunte is not null) lista.Add(apunte);
                }
                catch (JsonException) { /* una línea dañada no tumba el resto */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // After an I/O error, the lines parsed before it are still returned.
        return lista;
    }
}
