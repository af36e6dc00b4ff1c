using System.Text.Json;

namespace TorvoTec.Storage;

/// <summary>
/// Qué equipo tiene abierto un evento. La cabina deja una marca en la carpeta del evento al
/// abrirlo, la refresca mientras lo usa y la quita al dejarlo; una marca vieja (de una cabina
/// que se cerró de golpe) no cuenta.
/// </summary>
public static class MarcaDeUso
{
    public const string Fichero = "en-uso.json";

    /// <summary>Cada cuánto se refresca la marca.</summary>
    public static TimeSpan Refresco { get; } = TimeSpan.FromMinutes(1);

    /// <summary>Pasado esto sin refrescarse, la marca ya no dice nada.</summary>
    private static TimeSpan Caduca => Refresco * 3;

    private sealed record Marca(string Equipo, DateTimeOffset Cuando);

    public static void Tomar(string carpeta)
    {
        // Una carpeta que ya no está (evento borrado) no se vuelve a crear por la marca.
        if (!Directory.Exists(carpeta)) return;
        try
        {
            // Overwrites any existing mark, including one from another machine.
            File.WriteAllText(Path.Combine(carpeta, Fichero),
                JsonSerializer.Serialize(new Marca(Environment.MachineName, DateTimeOffset.UtcNow)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Quita la marca si es de este equipo.</summary>
    public static void Soltar(string carpeta)
    {
        // A missing or unreadable mark compares as null, so only a readable mark from this machine
        // is deleted.
        if (Leer(carpeta)?.Equipo != Environment.MachineName) return;
        try { File.Delete(Path.Combine(carpeta, Fichero)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>El equipo que tiene el evento abierto, si es otro y su marca sigue viva; si no, null.</summary>
    public static string? AbiertoEnOtraMaquina(string? carpeta)
    {
        if (carpeta is null || Leer(carpeta) is not { } marca) return null;
        // This machine's own mark never counts, however fresh it is. Machines are compared by name
        // only.
        return marca.Equipo != Environment.MachineName && DateTimeOffset.UtcNow - marca.Cuando < Caduca
            ? marca.Equipo
            : null;
    }

    private static Marca? Leer(string carpeta)
    {
        try
        {
            var ruta = Path.Combine(carpeta, Fichero);
            // A file containing JSON "null" also gives null.
            return File.Exists(ruta) ? JsonSerializer.Deserialize<Marca>(File.ReadAllText(ruta)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
