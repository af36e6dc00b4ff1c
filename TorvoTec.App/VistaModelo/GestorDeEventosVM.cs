using System.Collections.ObjectModel;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;
using TorvoTec.Storage;

namespace TorvoTec.App.VistaModelo;

/// <summary>
/// Event list screen. It rebuilds every card from disk on each search, filter or order change, and
/// keeps the selection across rebuilds by event id.
/// </summary>
public sealed class GestorDeEventosVM : ObjetoObservable
{
    private readonly RepositorioDeEventos _repositorio;
    private readonly RepositorioDePlantillas _plantillas;
    private OrdenDeEventos _orden;
    private FiltroDeEventos _filtro;
    private FichaDeEvento? _seleccionado;
    private EstadoDeCamara? _estadoDeLaCamara;
    private string _busqueda = string.Empty;
    private bool _enSeleccion;

    public ObservableCollection<FichaDeEvento> Eventos { get; } = new();

    public GestorDeEventosVM(RepositorioDeEventos repositorio)
    {
        _repositorio = repositorio;
        _plantillas = new RepositorioDePlantillas(repositorio.CarpetaDeDatos);
        CrearEvento = new Comando(() => Crear(new FichaDelEvento(Textos.T("Cab_EventoNuevo"),
            DateOnly.FromDateTime(DateTime.Today), null, null, null)));
        DuplicarEvento = new Comando(Duplicar, () => Seleccionado != null);
        EliminarEvento = new Comando(Eliminar, () => Seleccionado != null);
        Recargar();
    }

    public Comando CrearEvento { get; }
    public Comando DuplicarEvento { get; }
    public Comando EliminarEvento { get; }

    /// <summary>La cámara reportada por la conexión, o nula si ninguna.</summary>
    public void MostrarCamara(EstadoDeCamara? estado)
    {
        _estadoDeLaCamara = estado;
        Avisar(nameof(EstadoCamara));
        Avisar(nameof(CamaraNombre));
        Avisar(nameof(CamaraEstadoTexto));
    }

    /// <summary>
    /// No report, or a search still running, is Desconocido. SinConexion means the search gave up
    /// without finding a camera.
    /// </summary>
    public EstadoDeImpresora EstadoCamara => _estadoDeLaCamara is not { } estado
        ? EstadoDeImpresora.Desconocido
        : estado.Conectada
            ? EstadoDeImpresora.Conectada
            : estado.BusquedaAgotada
                ? EstadoDeImpresora.SinConexion
                : EstadoDeImpresora.Desconocido;

    /// <summary>Fabricante y modelo cuando una cámara responde; si no, lo que se busca o falta.</summary>
    public string CamaraNombre => _estadoDeLaCamara is not { } estado || !estado.Conectada
        ? Textos.T(EstadoDeCamara.SeEstaBuscando(_estadoDeLaCamara)
            ? "Hud_Camara_Buscando" : "Edi_Sin_Camara")
        : $"{estado.Fabricante} {estado.Nombre}".Trim();

    /// <summary>Conectada o desconectada, sin paréntesis; nada si no responde ninguna.</summary>
    public string CamaraEstadoTexto => EstadoCamara switch
    {
        EstadoDeImpresora.Conectada => Textos.T("Edi_Estado_Conectada").Trim('(', ')'),
        EstadoDeImpresora.SinConexion => Textos.T("Edi_Estado_Desconectada").Trim('(', ')'),
        _ => string.Empty,
    };

    /// <summary>Si hay una búsqueda puesta.</summary>
    public bool HayBusqueda => !string.IsNullOrWhiteSpace(_busqueda);

    /// <summary>Filtra la lista por el nombre del evento.</summary>
    public string Busqueda
    {
        get => _busqueda;
        set
        {
            if (Establecer(ref _busqueda, value))
            {
                Recargar();
                Avisar(nameof(HayBusqueda));
            }
        }
    }

    public FichaDeEvento? Seleccionado
    {
        get => _seleccionado;
        set
        {
            if (!Establecer(ref _seleccionado, value))
                return;
            Avisar(nameof(HaySeleccion));
            // Every new selection probes its DNP printers in the background.
            value?.ComprobarLaDnp();
            DuplicarEvento.Revisar();
            EliminarEvento.Revisar();
        }
    }

    /// <summary>Para que los textos sigan al idioma: las etiquetas de la lista.</summary>
    public void RefrescarTextos()
    {
        // La cabecera y el resto de la ventana llevan sus textos encima.
        Avisar(string.Empty);
        foreach (FichaDeEvento evento in Eventos)
            evento.RefrescarTextos();
    }

    public bool HaySeleccion => Seleccionado != null;

    /// <summary>Si la lista está en modo de marcar varias para borrarlas.</summary>
    public bool EnSeleccion
    {
        get => _enSeleccion;
        set
        {
            if (!Establecer(ref _enSeleccion, value))
                return;
            // Leaving selection mode unmarks every card, so marks do not carry into the next
            // selection.
            if (!value)
                foreach (FichaDeEvento evento in Eventos)
                    evento.Marcado = false;
        }
    }

    public OrdenDeEventos Orden
    {
        get => _orden;
        set
        {
            if (Establecer(ref _orden, value))
                Recargar();
        }
    }

    public FiltroDeEventos Filtro
    {
        get => _filtro;
        set
        {
            if (Establecer(ref _filtro, value))
                Recargar();
        }
    }

    /// <summary>
    /// Counts the cards after search and filter, not every event on disk.
    /// </summary>
    public string Resumen => Eventos.Count switch
    {
        0 => Textos.T("Cab_SinEventos"),
        1 => Textos.T("Cab_DesinstUnEvento"),
        { } n => Textos.T("Cab_DesinstEventos", n),
    };

    /// <summary>Deja la app sin evento activo ni lista cargada.</summary>
    public void Vaciar()
    {
        // Primero el activo: si seguía seleccionado, Recargar lo volvería a llenar.
        Seleccionado = null;
        Eventos.Clear();
    }

    /// <summary>Vuelve a leer los eventos de disco y los ordena.</summary>
    public void Recargar()
    {
        // Kept by id because Recargar builds new cards, so the old card is not in the new list.
        string? anterior = Seleccionado?.Evento.Id;
        Eventos.Clear();
        IEnumerable<Evento> eventos = _repositorio.Listar()
            .Where(evento => string.IsNullOrWhiteSpace(Busqueda)
                || evento.Nombre.Contains(Busqueda, StringComparison.OrdinalIgnoreCase));
        DateOnly hoy = DateOnly.FromDateTime(DateTime.Today);
        // Los de cada evento y también los base: elegir uno antes de entrar.
        List<Plantilla> disponibles = _plantillas.Listar()
            .Concat(PlantillasPredeterminadas.Todas).ToList();
        // One template list is shared by every card so that none of them lists the repository
        // again.
        List<FichaDeEvento> fichas = eventos
            .Select(evento => new FichaDeEvento(evento, _plantillas, disponibles))
            .ToList();
        if (Filtro != FiltroDeEventos.Todos)
            fichas = fichas.Where(f => ReglasDelEvento.Cumple(f.Evento, Filtro,
                Filtro is FiltroDeEventos.SinFotos or FiltroDeEventos.ConFotos ? f.Sesiones : 0, hoy)).ToList();
        // With today as day 10, upcoming events on days 15 and 12 sort 12, 15. Past events on days
        // 3 and 9 come after them as 9, 3, because negated day numbers put the most recent past
        // first.
        IOrderedEnumerable<FichaDeEvento> ordenados = Orden switch
        {
            // Primero los que vienen, el más cercano arriba; los pasados detrás.
            OrdenDeEventos.FechaDelEvento => fichas
                .OrderBy(f => ReglasDelEvento.FechaEfectiva(f.Evento) < hoy)
                .ThenBy(f => ReglasDelEvento.FechaEfectiva(f.Evento) < hoy
                    ? -ReglasDelEvento.FechaEfectiva(f.Evento).DayNumber
                    : ReglasDelEvento.FechaEfectiva(f.Evento).DayNumber)
                .ThenBy(f => f.Evento.Hora ?? TimeOnly.MinValue),
            OrdenDeEventos.Nombre => fichas
                .OrderBy(f => f.Nombre, StringComparer.CurrentCultureIgnoreCase),
            _ => fichas.OrderByDescending(f => f.Evento.FechaDeModificacion),
        };
        foreach (FichaDeEvento evento in ordenados)
            Eventos.Add(evento);
        // Falls back to the first card when the previous one is gone or filtered out, and to null
        // on an empty list. Setting it also starts a DNP probe.
        Seleccionado = Eventos.FirstOrDefault(f => f.Evento.Id == anterior) ?? Eventos.FirstOrDefault();
        Avisar(nameof(Resumen));
    }

    /// <summary>
    /// Crea un evento con esa ficha y lo deja seleccionado, para que
    /// quien lo llama pueda seguir poniendo cosas. Si el nombre ya existe
    /// le pone el siguiente libre. Devuelve un aviso de la miniatura, si falló algo con ella.
    /// </summary>
    public string? Crear(FichaDelEvento ficha, string? miniatura = null)
    {
        if (ReglasDelEvento.Validar(ficha.Nombre, ficha.Fecha, ficha.Descripcion) is { } error)
            return error;
        string nombre = NombreLibre(ficha.Nombre.Trim());
        Evento? creado = null;
        try
        {
            creado = _repositorio.Crear(nombre);
            _repositorio.ActualizarFicha(creado, ficha, nombre);
            string? aviso = miniatura == null ? null : _repositorio.PonerMiniatura(creado, miniatura);
            Recargar();
            // Recargar restores the previous selection, so the new event is selected explicitly.
            Seleccionado = Eventos.FirstOrDefault(f => f.Evento.Id == creado.Id);
            return aviso;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // No quedarse a medias: si el evento se creó y luego fallaron los datos que vienen encima
            // (miniatura incluida), se quita el directorio. Sin esto el evento aparece vacío en la lista.
            if (creado != null)
            {
                try { _repositorio.Eliminar(creado); }
                catch (Exception limpieza) when (limpieza is IOException or UnauthorizedAccessException) { /* limpieza mejor-esfuerzo: el error original es el que cuenta */ }
            }
            // Reloaded even on failure, so the list matches what is left on disk.
            Recargar();
            return Textos.T("Vis_NoSePudoGuardarElEvento", e.Message);
        }
    }

    /// <summary>
    /// Guarda la ficha de un evento. Devuelve un aviso sobre la miniatura, o null si fue bien.
    /// </summary>
    public string? Actualizar(FichaDeEvento ficha, FichaDelEvento datos, string? miniatura)
    {
        if (ReglasDelEvento.Validar(datos.Nombre, datos.Fecha, datos.Descripcion) is { } error)
            return error;
        string nombre = datos.Nombre.Trim();
        // Keeping the same name, even with different casing, is not a clash with itself; otherwise
        // the event would be renamed to "Name (2)".
        if (!string.Equals(nombre, ficha.Evento.Nombre, StringComparison.OrdinalIgnoreCase))
            nombre = NombreLibre(nombre);
        string id = ficha.Evento.Id;
        try
        {
            _repositorio.ActualizarFicha(ficha.Evento, datos, nombre);
            string? aviso = null;
            // An empty string removes the thumbnail; null leaves it unchanged.
            if (miniatura == string.Empty)
                _repositorio.QuitarMiniatura(ficha.Evento);
            else if (miniatura != null)
                aviso = _repositorio.PonerMiniatura(ficha.Evento, miniatura);
            Recargar();
            Seleccionado = Eventos.FirstOrDefault(f => f.Evento.Id == id);
            return aviso;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Recargar();
            return Textos.T("Vis_NoSePudoGuardarElEvento", e.Message);
        }
    }

    /// <summary>Vuelve a mirar si la impresora está en cada tarjeta visible.</summary>
    public void RefrescarEstadoDeImpresoras()
    {
        // Las demás olvidan su estado para mirarlo de nuevo; la seleccionada se mira ahora.
        foreach (FichaDeEvento evento in Eventos.Where(f => f != Seleccionado))
            evento.OlvidarEstadoDeImpresora();
        // The selected card is queried now, and its DNP printers are probed again.
        Seleccionado?.RefrescarEstadoDeImpresora();
        Seleccionado?.ComprobarLaDnp();
    }

    /// <summary>Repinta los colores del mapa del evento activo, que dependen del tema.</summary>
    public void RefrescarColoresDeTema()
    {
        foreach (FichaDeEvento evento in Eventos)
            evento.RefrescarColoresDeTema();
    }

    public void VaciarFotos(FichaDeEvento ficha)
    {
        _repositorio.VaciarFotos(ficha.Evento);
        Recargar();
    }

    private void Duplicar()
    {
        if (Seleccionado == null)
            return;
        Duplicar(Seleccionado, Textos.T("Cab_NombreCopia", Seleccionado.Evento.Nombre));
    }

    /// <summary>Hace una copia de la ficha con ese nombre y la deja seleccionada.</summary>
    public void Duplicar(FichaDeEvento ficha, string nombre)
    {
        Evento copia = _repositorio.Duplicar(ficha.Evento, NombreLibre(nombre));
        Recargar();
        Seleccionado = Eventos.FirstOrDefault(f => f.Evento.Id == copia.Id);
    }

    private void Eliminar()
    {
        if (Seleccionado == null)
            return;
        Eliminar(new[] { Seleccionado });
    }

    /// <summary>Borra los eventos dados.</summary>
    public void Eliminar(IEnumerable<FichaDeEvento> fichas)
    {
        // The sequence is copied first, so a lazy query is evaluated once before anything is
        // deleted.
        foreach (FichaDeEvento ficha in fichas.ToList())
            _repositorio.Eliminar(ficha.Evento);
        Recargar();
    }

    /// <summary>
    /// Sobre cuáles se actúa: los marcados si los hay, y si no, el que se está mirando.
    /// </summary>
    public IReadOnlyList<FichaDeEvento> Objetivo()
    {
        List<FichaDeEvento> marcados = Eventos.Where(f => f.Marcado).ToList();
        // Marked cards win over the selection. The result is empty when there are neither.
        return marcados.Count > 0 ? marcados : Seleccionado != null ? new[] { Seleccionado } : Array.Empty<FichaDeEvento>();
    }

    /// <summary>El nombre propuesto o el primero libre con su número detrás.</summary>
    private string NombreLibre(string propuesto)
    {
        // Names are compared case-insensitively. With "Boda" and "Boda (2)" taken, "Boda" becomes
        // "Boda (3)".
        HashSet<string> usados = _repositorio.Listar()
            .Select(e => e.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!usados.Contains(propuesto))
            return propuesto;
        // Suffixes 2 to 999 are tried. After that a GUID suffix is used without checking it again.
        for (int i = 2; i < 1000; i++)
        {
            string candidato = $"{propuesto} ({i})";
            if (!usados.Contains(candidato))
                return candidato;
        }
        return $"{propuesto} {Guid.NewGuid():N}";
    }
}
