using TorvoTec.Core.Modelo;

namespace TorvoTec.Storage;

/// <summary>
/// Los eventos de la carpeta de datos: cada uno en su carpeta (con el nombre del evento), con
/// su ficha en <c>evento.json</c>, su miniatura, sus sesiones y su material. Las carpetas que
/// empiezan por «_» son de la app (plantillas, actividad…), no eventos.
/// </summary>
public sealed class RepositorioDeEventos
{
    public const string FicheroDelEvento = "evento.json";
    public const string NombreDeLaMiniatura = "miniatura";

    /// <summary>La cuenta con la que se ha entrado: sólo se ven sus eventos (y los que no tienen dueño pasan a ser suyos).</summary>
    public static string? CuentaActual { get; set; }

    /// <summary>Sin cuenta no se ve nada (la app con acceso); si no, sin cuenta se ve todo.</summary>
    public static bool ExigeCuenta { get; set; }

    /// <summary>Lo que se le hace a cada evento al leerlo (la app le pone los dispositivos del equipo).</summary>
    public static Action<Evento>? AlLeer { get; set; }

    private readonly EventosBorrados _borrados;

    public RepositorioDeEventos(string carpetaDeDatos)
    {
        CarpetaDeDatos = carpetaDeDatos;
        _borrados = new EventosBorrados(carpetaDeDatos);
    }

    public string CarpetaDeDatos { get; }

    /// <summary>Al guardar un evento que otro equipo ha borrado: no se vuelve a crear.</summary>
    public event Action<EventosBorrados.Borrado>? SeIntentoGuardarUnoBorrado;

    /// <summary>
    /// Materialised because Eventos is lazy and may write to disk while it is enumerated.
    /// </summary>
    public IReadOnlyList<Evento> Listar() => [.. Eventos()];

    /// <summary>Los eventos de la cuenta actual, leídos de disco.</summary>
    public IEnumerable<Evento> Eventos()
    {
        if (!Directory.Exists(CarpetaDeDatos)) yield break;
        // When an account is required and none is set, nothing is listed.
        if (ExigeCuenta && CuentaActual is null) yield break;
        var borrados = _borrados.Ids();
        // Sorted case-insensitively by folder name so the listing order is stable.
        foreach (var carpeta in Directory.EnumerateDirectories(CarpetaDeDatos).Order(StringComparer.OrdinalIgnoreCase))
        {
            if (Path.GetFileName(carpeta).StartsWith('_')) continue;
            // Falls back to the backup when evento.json is damaged.
            var evento = GuardadoSeguro.LeerConvertido(Path.Combine(carpeta, FicheroDelEvento), JsonTorvoTec.Deserializar<Evento>);
            if (evento is null || !EsDeLaCuentaActual(evento)) continue;
            // The folder comes from where the event actually sits, not from the JSON, so a moved
            // folder still works.
            evento.CarpetaDeDatos = carpeta;
            // Apuntado como borrado y otra vez en disco (vuelto de la papelera): se vuelve a usar.
            if (borrados.Contains(evento.Id)) _borrados.Olvidar(evento.Id);
            if (evento.Cuenta is null && CuentaActual is not null)
            {
                // Un evento sin dueño pasa a ser de la cuenta actual.
                evento.Cuenta = CuentaActual;
                // Save failures are swallowed; the event is still listed with its new owner in
                // memory.
                try { Guardar(evento); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* mejor verlo */ }
            }
            // Runs after ownership is assigned; changes made by the hook are not saved here.
            AlLeer?.Invoke(evento);
            yield return evento;
        }
    }

    private static bool EsDeLaCuentaActual(Evento evento) =>
        CuentaActual is null || evento.Cuenta is null || evento.Cuenta == CuentaActual;

    /// <summary>
    /// Rereads every event from disk on each call, including the ownership writes.
    /// </summary>
    public Evento? PorId(string id) => Eventos().FirstOrDefault(e => e.Id == id);

    public Evento Crear(string nombre)
    {
        var evento = new Evento
        {
            Id = Guid.NewGuid().ToString("N"),
            Nombre = nombre,
            Cuenta = CuentaActual,
            Equipo = Environment.MachineName,
        };
        Guardar(evento);
        return evento;
    }

    public void Guardar(Evento evento)
    {
        // An event never saved yet gets a free folder named after it.
        var carpeta = evento.CarpetaDeDatos ?? CarpetaLibre(evento.Nombre);
        var fichero = Path.Combine(carpeta, FicheroDelEvento);
        // Borrado en otro equipo (o en otra ventana): una cabina abierta no lo resucita.
        if (!File.Exists(fichero) && _borrados.Consultar(evento.Id) is { } borrado)
        {
            SeIntentoGuardarUnoBorrado?.Invoke(borrado);
            return;
        }
        // Set before writing so later saves reuse the same folder.
        evento.CarpetaDeDatos = carpeta;
        evento.Cuenta ??= CuentaActual;
        evento.Equipo ??= Environment.MachineName;
        // Local time, not UTC.
        evento.FechaDeModificacion = DateTimeOffset.Now;
        Directory.CreateDirectory(carpeta);
        GuardadoSeguro.Escribir(fichero, JsonTorvoTec.Serializar(evento));
    }

    /// <summary>Cambia el nombre y, si se puede, también el de su carpeta.</summary>
    public void Renombrar(Evento evento, string nombre)
    {
        evento.Nombre = nombre;
        // Moves the folder only when the safe name differs. The comparison ignores case, so a
        // case-only rename keeps the folder.
        if (evento.CarpetaDeDatos is { } actual && Directory.Exists(actual)
            && !string.Equals(Path.GetFileName(actual), NombreDeCarpetaSeguro(nombre), StringComparison.OrdinalIgnoreCase))
        {
            // May return a " (2)" variant if the plain name is taken.
            var nueva = CarpetaLibre(nombre);
            try
            {
                Directory.Move(actual, nueva);
                evento.CarpetaDeDatos = nueva;
                new RepositorioDeSesiones(nueva).Mudar(actual, nueva);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // En uso (una foto abierta): se queda en su carpeta, con el nombre nuevo.
            }
        }
        Guardar(evento);
    }

    /// <summary>Vuelca la ficha sobre el evento y lo guarda con ese nombre.</summary>
    public void ActualizarFicha(Evento evento, FichaDelEvento ficha, string nombre)
    {
        ficha.AplicarA(evento);
        // Renombrar also saves, so there is a single save on either path.
        if (evento.Nombre != nombre) Renombrar(evento, nombre);
        else Guardar(evento);
    }

    /// <summary>Copia la imagen como miniatura del evento. Devuelve el aviso si no vale; null si queda puesta.</summary>
    public string? PonerMiniatura(Evento evento, string ruta)
    {
        var extension = Path.GetExtension(ruta).ToLowerInvariant();
        // Validated before anything is written.
        if (ReglasDelEvento.ValidarMiniatura(extension, new FileInfo(ruta).Length) is { } aviso) return aviso;
        // Saving first gives an event with no folder yet somewhere to put the file.
        if (evento.CarpetaDeDatos is null) Guardar(evento);
        var carpeta = evento.CarpetaDeDatos!;
        var destino = Path.Combine(carpeta, NombreDeLaMiniatura + extension);
        // Picking the current thumbnail again skips the copy; otherwise the delete below would
        // remove the source.
        if (!string.Equals(Path.GetFullPath(ruta), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
        {
            // Copied to a temporary file first, so the old thumbnail is deleted only once the new
            // copy exists. The delete is needed because the extension may change (.png to .jpg).
            var temporal = destino + ".tmp";
            File.Copy(ruta, temporal, overwrite: true);
            BorrarMiniatura(evento);
            // Overwrite covers a stray file with this name that Miniatura does not reference.
            File.Move(temporal, destino, overwrite: true);
        }
        evento.Miniatura = Path.GetFileName(destino);
        Guardar(evento);
        return null;
    }

    public void QuitarMiniatura(Evento evento)
    {
        BorrarMiniatura(evento);
        evento.Miniatura = null;
        Guardar(evento);
    }

    private static void BorrarMiniatura(Evento evento)
    {
        // Exceptions from File.Delete propagate to the caller.
        if (RutaDeMiniatura(evento) is { } anterior) File.Delete(anterior);
    }

    /// <summary>La miniatura propia del evento, si la tiene y está en disco.</summary>
    public static string? RutaDeMiniatura(Evento evento)
    {
        if (evento.CarpetaDeDatos is null || string.IsNullOrWhiteSpace(evento.Miniatura)) return null;
        // GetFileName drops any directories in the stored value, so only files in the event folder
        // are ever returned.
        var ruta = Path.Combine(evento.CarpetaDeDatos, Path.GetFileName(evento.Miniatura));
        return File.Exists(ruta) ? ruta : null;
    }

    /// <summary>Una copia con otro nombre: la configuración y la miniatura, sin sesiones ni material.</summary>
    public Evento Duplicar(Evento evento, string nombre)
    {
        var copia = evento.Duplicar(nombre, Guid.NewGuid().ToString("N"));
        copia.Cuenta = CuentaActual ?? evento.Cuenta;
        copia.Equipo = Environment.MachineName;
        copia.Miniatura = null;
        // Saved with no thumbnail first, so the copy has a folder and never points at the
        // original's file.
        Guardar(copia);
        if (RutaDeMiniatura(evento) is { } miniatura)
        {
            File.Copy(miniatura, Path.Combine(copia.CarpetaDeDatos!, Path.GetFileName(miniatura)));
            copia.Miniatura = Path.GetFileName(miniatura);
            Guardar(copia);
        }
        return copia;
    }

    /// <summary>Borra el evento (a la papelera si se puede) y lo apunta como borrado.</summary>
    public void Eliminar(Evento evento)
    {
        // Recorded before deleting, so even if the deletion fails a save from another window
        // cannot recreate the event. Eventos forgets the mark if the folder is still on disk.
        _borrados.Anotar(evento.Id, evento.Nombre);
        if (evento.CarpetaDeDatos is { } carpeta && Directory.Exists(carpeta) && !Papelera.Enviar(carpeta))
        {
            // When the recycle bin cannot be used, the deletion is permanent.
            Directory.Delete(carpeta, recursive: true);
        }
    }

    /// <summary>Quita todas las sesiones y su material (a la papelera si se puede); el evento sigue.</summary>
    public void VaciarFotos(Evento evento)
    {
        if (evento.CarpetaDeDatos is not { } carpeta || !Directory.Exists(carpeta)) return;
        var estructura = new EstructuraDeCarpetas(carpeta);
        var sesiones = Path.Combine(carpeta, RepositorioDeSesiones.Fichero);
        // Includes the session index's backup; PrintsThumb goes along with Prints.
        var rutas = new[] { estructura.Prints, estructura.Originals, estructura.Singles, estructura.Animated, estructura.Videos, sesiones, sesiones + ".backup" };
        BorrarRutas(rutas);
    }

    /// <summary>
    /// Borra esas sesiones del evento: del índice y sus ficheros. Devuelve cuántas estaban en
    /// el índice (0: no se borró ninguna).
    /// </summary>
    public static int BorrarSesiones(Evento evento, IEnumerable<string> idsDeSesion)
    {
        if (evento.CarpetaDeDatos is not { } carpeta || !Directory.Exists(carpeta)) return 0;
        var ids = idsDeSesion.ToHashSet();
        var borradas = new RepositorioDeSesiones(carpeta).Quitar(ids);
        // If nothing left the index, no files are touched.
        if (borradas == 0) return 0;
        var estructura = new EstructuraDeCarpetas(carpeta);
        // Files match by session-name prefix. Each session's Stickers and Caricatures folders
        // under Prints are added too.
        var rutas = new[] { estructura.Prints, estructura.PrintsThumb, estructura.Originals, estructura.Singles, estructura.Animated, estructura.Videos }
            .Where(Directory.Exists)
            .SelectMany(c => ids.SelectMany(id => Directory.EnumerateFiles(c, id + "*")))
            .Concat(ids.SelectMany(id => new[] { Path.Combine(estructura.Prints, "Stickers", id), Path.Combine(estructura.Prints, "Caricatures", id) }))
            .ToList();
        BorrarRutas(rutas);
        return borradas;
    }

    /// <summary>A la papelera; donde no la hay (o falla), se borran.</summary>
    private static void BorrarRutas(IEnumerable<string> rutas)
    {
        var existentes = rutas.Where(r => File.Exists(r) || Directory.Exists(r)).ToList();
        // The recycle bin is tried first with all paths at once; only if that fails are they
        // deleted one by one.
        if (existentes.Count == 0 || Papelera.Enviar(existentes)) return;
        foreach (var ruta in existentes)
        {
            if (Directory.Exists(ruta)) Directory.Delete(ruta, recursive: true);
            else File.Delete(ruta);
        }
    }

    /// <summary>Un nombre de carpeta válido en cualquier sistema; «evento» si no queda nada.</summary>
    public static string NombreDeCarpetaSeguro(string nombre)
    {
        // Drops control characters and characters reserved on Windows, then trailing dots and
        // spaces. Example: "Fiesta: 2x1?" becomes "Fiesta 2x1".
        var limpio = string.Concat(nombre.Where(c => c >= ' ' && !"<>:\"/\\|?*".Contains(c))).Trim().TrimEnd('.', ' ');
        // Trimmed again after cutting, so the cut cannot leave a trailing dot or space.
        if (limpio.Length > ReglasDelEvento.LargoMaximoDelNombre) limpio = limpio[..ReglasDelEvento.LargoMaximoDelNombre].TrimEnd('.', ' ');
        return limpio.Length > 0 ? limpio : "evento";
    }

    /// <summary>La carpeta para un evento con ese nombre; con « (2)», « (3)»… si ya hay otra.</summary>
    private string CarpetaLibre(string nombre)
    {
        // Sin «_» delante: esas carpetas son de la app.
        var baseDelNombre = NombreDeCarpetaSeguro(nombre).TrimStart('_');
        // A name made only of underscores falls back to "evento".
        if (baseDelNombre.Length == 0) baseDelNombre = "evento";
        var carpeta = Path.Combine(CarpetaDeDatos, baseDelNombre);
        // Example: if "Fiesta" exists, this tries "Fiesta (2)", then "Fiesta (3)", and so on.
        for (var n = 2; Directory.Exists(carpeta); n++)
        {
            carpeta = Path.Combine(CarpetaDeDatos, $"{baseDelNombre} ({n})");
        }
        return carpeta;
    }
}
