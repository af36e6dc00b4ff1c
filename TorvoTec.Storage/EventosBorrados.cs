using System.Text.Json;



namespace TorvoTec.Storage;

/// <summary>
/// Los eventos que se han borrado, con su fecha y el nombre que llevaban.
///
/// <para>Para que un evento que <b>no</b> está en el equipo no se pueda
/// «descubrir» al escanear, o para poder dar un mensaje claro cuando alguien lo abre.</para>
///
/// <para>Caduca a <see cref="SeOlvidaA"/>: pasado eso, el evento deja de constar como
/// borrado y la lista no crece indefinidamente.</para>
/// </summary>
public sealed class EventosBorrados
{
    /// <summary>
    /// Entries older than 90 days are dropped on every read. For example, an event noted 100 days
    /// ago no longer counts as deleted.
    /// </summary>
    private static readonly TimeSpan SeOlvidaA = TimeSpan.FromDays(90);
    private const string Fichero = "eventos-borrados.json";

    private static readonly JsonSerializerOptions Opciones = new() { WriteIndented = true, };

    private readonly string _carpetaDeDatos;

    public EventosBorrados(string carpetaDeDatos)
    {
        _carpetaDeDatos = carpetaDeDatos;
    }

    private string Ruta => Path.Combine(_carpetaDeDatos, Fichero);

    /// <summary>Apunta un evento como borrado (si ya constaba, se actualiza).</summary>
    public void Anotar(string id, string nombre)
    {
        // A blank id is ignored and the file is not touched.
        if (string.IsNullOrWhiteSpace(id)) return;
        try
        {
            var lista = Leer();
            // Removing before adding keeps one entry per id (ordinal, case-sensitive). Noting an
            // event again refreshes its date and restarts the 90 days.
            lista.RemoveAll(b => b.Id == id);
            lista.Add(new Borrado
            {
                Id = id,
                Nombre = nombre,
                Cuando = DateTimeOffset.Now,
                Equipo = Environment.MachineName,
            });
            Escribir(lista);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Que no se pueda apuntar no es motivo para no poder borrar el evento.
        }
    }

    /// <summary>El registro del evento si está en la lista (borrado y no caducado).</summary>
    public Borrado? Consultar(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Expired entries are already filtered out by Leer, so they return null here.
        return Leer().FirstOrDefault(b => b.Id == id);
    }

    /// <summary>Los ids apuntados como borrados (los filtra del escaneo).</summary>
    public IReadOnlyCollection<string> Ids() => Leer().Select(b => b.Id).ToArray();

    /// <summary>
    /// Quita el evento de la lista (porque se ha vuelto a usar).
    /// </summary>
    public void Olvidar(string id)
    {
        try
        {
            var lista = Leer();
            // The file is only rewritten when something was removed. Expired entries stay in the
            // file until the next write, which only Anotar or a successful Olvidar performs.
            if (lista.RemoveAll(b => b.Id == id) > 0) Escribir(lista);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sin más: a lo sumo se puede volver a abrir y preguntar una vez.
        }
    }

    private List<Borrado> Leer()
    {
        try
        {
            // A file containing just "null" deserializes to null and counts as an empty list.
            var lista = GuardadoSeguro.LeerConvertido(Ruta, t => JsonSerializer.Deserialize<List<Borrado>>(t, Opciones)) ?? [];
            var limite = DateTimeOffset.Now - SeOlvidaA;
            return lista.Where(b => b.Cuando > limite).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Sin el fichero todavía (o ilegible): no hay ningún evento borrado apuntado.
            return [];
        }
    }

    private void Escribir(List<Borrado> lista)
    {
        // La carpeta de datos puede que aún no exista.
        Directory.CreateDirectory(_carpetaDeDatos);
        GuardadoSeguro.Escribir(Ruta, JsonSerializer.Serialize(lista, Opciones));
    }

    public sealed class Borrado
    {
        public DateTimeOffset Cuando { get; set; }

        public string Id { get; set; } = string.Empty;

        public string Nombre { get; set; } = string.Empty;

        public string Equipo { get; set; } = string.Empty;
    }
}
