/*
 * Wraps one Evento as a bindable card: most properties derive display text straight from the
 * event, while a few cache costly results (session count, template preview, template list).
 * Printer state has two sources. One is a driver read that the printer getters start lazily
 * through RefrescarEstadoDeImpresora. The other is an optional DNP reachability probe from
 * ComprobarLaDnp, whose result only replaces a Configurada state. Both end by raising change
 * notifications for the printer properties, and OlvidarEstadoDeImpresora drops the stored reads so
 * the next getter call queries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;
using TorvoTec.Printing;
using TorvoTec.Storage;

namespace TorvoTec.App.VistaModelo;

public sealed class FichaDeEvento : ObjetoObservable
{
    /// <summary>
    /// Null means no template preview: CalcularMiniatura returns null and Plantillas stays empty.
    /// </summary>
    private readonly RepositorioDePlantillas? _repositorioDePlantillas;
    /// <summary>
    /// Either supplied by the caller, which skips loading, or filled on first use by Plantillas.
    /// </summary>
    private IReadOnlyList<Plantilla>? _listaDePlantillas;
    private bool _marcado;
    /// <summary>
    /// Cached session count; null until Sesiones first runs.
    /// </summary>
    private int? _sesiones;
    private string? _miniatura;
    /// <summary>
    /// Last completed driver reads; null means not read yet or forgotten, which makes the printer
    /// getters start a refresh.
    /// </summary>
    private LecturaDeImpresora? _lecturaPrincipal;
    private LecturaDeImpresora? _lecturaSecundaria;
    private readonly QueryGeneration _consultaDeImpresoras;
    /// <summary>
    /// True while a refresh is in flight, so repeated getter calls during it don't start more
    /// refreshes.
    /// </summary>
    private bool _leyendoImpresoras;

    /// <summary>
    /// DNP probe results; null when not probed or when that side is not a configured DNP printer,
    /// which leaves the driver state as is.
    /// </summary>
    private EstadoDeImpresora? _dnpPrincipal;
    private EstadoDeImpresora? _dnpSecundaria;

    public FichaDeEvento(Evento evento,
        RepositorioDePlantillas? plantillas = null,
        IReadOnlyList<Plantilla>? listaDePlantillas = null)
    {
        _repositorioDePlantillas = plantillas;
        _listaDePlantillas = listaDePlantillas;
        Evento = evento;
        _consultaDeImpresoras = new QueryGeneration();
    }

    public Evento Evento { get; }

    public bool Marcado { get => _marcado; set => Establecer(ref _marcado, value); }
    public string Nombre => Evento.Nombre;
    public string Equipo => Evento.Equipo ?? "—";
    public string Antiguedad => DescribirAntiguedad(DateTimeOffset.Now - Evento.FechaDeModificacion);
    public string PieDeTarjeta => $"{Antiguedad}  |  {Equipo}";

    public string FechaTexto
    {
        get
        {
            // Without an explicit date, the effective date is shown as a creation date; with one,
            // the hour is appended only when it is set.
            var fecha = ReglasDelEvento.FechaEfectiva(Evento);
            var dia = Textos.FechaConDia(fecha.ToDateTime(TimeOnly.MinValue));
            if (Evento.Fecha is null) return Textos.T("Cab_CreadoEl", dia);
            var hora = Evento.Hora is { } hh ? Textos.Hora(hh) : null;
            return hora is null ? dia : $"{dia} · {hora}";
        }
    }

    public string? Cuenta
    {
        get
        {
            if (Evento.Fecha is not { } fecha) return null;
            // Whole-day difference from today: past dates give negatives and, like anything beyond
            // 30 days, no countdown; e.g. an event on the 20th viewed on the 13th gives 7, so
            // Cab_EnDias with 7.
            var dias = fecha.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber;
            return dias switch
            {
                0 => Textos.T("Ui_Hoy"),
                1 => Textos.T("Cab_Manana"),
                > 1 and <= 30 => Textos.T("Cab_EnDias", dias),
                _ => null,
            };
        }
    }

    public bool TieneCuenta => Cuenta is not null;
    public string? Descripcion => Evento.Descripcion;
    public bool TieneDescripcion => !string.IsNullOrWhiteSpace(Evento.Descripcion);
    public string Categoria => ReglasDelEvento.NombreMostrado(Evento);

    public string ColorDeCategoria => Evento.Categoria switch
    {
        CategoriaDeEvento.Empresa => "#FFF0734E",
        CategoriaDeEvento.Infantil => "#FFF2A93B",
        CategoriaDeEvento.Bautizo => "#FF4DA3FF",
        CategoriaDeEvento.Boda => "#FF9B8AFB",
        CategoriaDeEvento.Cumpleanos => "#FF3FBF7F",
        _ => "#FFB9B9BC",
    };

    public int Sesiones
    {
        get
        {
            // Counted once per card by opening the session repository; a missing or unset data
            // folder counts as 0, and sessions added later are not reflected by this card.
            if (_sesiones.HasValue) return _sesiones.Value;
            var carpeta = Evento.CarpetaDeDatos;
            var total = carpeta is not null && Directory.Exists(carpeta)
                ? new RepositorioDeSesiones(carpeta).Contar()
                : 0;
            return (_sesiones = total).Value;
        }
    }

    public void RefrescarTextos() => Avisar(string.Empty);

    public string SesionesTexto => Sesiones == 1 ? Textos.T("Cab_UnaSesion") : Textos.T("Cab_Sesiones", Sesiones);

    /// <summary>
    /// The event's own thumbnail wins; the template preview is only the fallback.
    /// </summary>
    public string? RutaDeMiniatura => RepositorioDeEventos.RutaDeMiniatura(Evento) ?? RutaDePlantilla;
    public bool TieneMiniaturaPropia => RepositorioDeEventos.RutaDeMiniatura(Evento) is not null;
    /// <summary>
    /// A null result is not kept by ??=, so a card without a preview recomputes it on every read.
    /// </summary>
    public string? RutaDePlantilla => _miniatura ??= CalcularMiniatura();
    /// <summary>
    /// Repository templates come before the built-in ones, so an Id present in both resolves to the
    /// repository's copy in CalcularMiniatura.
    /// </summary>
    private IReadOnlyList<Plantilla> Plantillas => _listaDePlantillas ??= _repositorioDePlantillas is null
        ? [] : [.. _repositorioDePlantillas.Listar(), .. PlantillasPredeterminadas.Todas];

    private string? CalcularMiniatura()
    {
        if (_repositorioDePlantillas is null) return null;
        // Falls back to the first template when the active Id matches none; an empty list yields
        // no preview.
        var plantilla = Plantillas.FirstOrDefault(p => p.Id == Evento.PlantillaActiva)
            ?? Plantillas.FirstOrDefault();
        return plantilla is null
            ? null
            : VistaPreviaDePlantilla.Obtener(plantilla, _repositorioDePlantillas.CarpetaDe(plantilla), 150);
    }

    public bool TieneFoto => Evento.ModosActivos.Contains(ModoCaptura.Foto);
    public bool TieneGif => Evento.ModosActivos.Contains(ModoCaptura.Gif);
    public bool TieneBoomerang => Evento.ModosActivos.Contains(ModoCaptura.Boomerang);
    public bool TieneVideo => Evento.ModosActivos.Contains(ModoCaptura.Video);
    public bool HasStickers => Evento.ModosActivos.Contains(ModoCaptura.Sticker);
    public bool HasCaricature => Evento.ModosActivos.Contains(ModoCaptura.Caricatura);
    public string Modos => string.Join("  ", Evento.ModosActivos.Select(Textos.ModeName));
    public bool HayFiltros => Evento.Efectos.Filtros.Habilitado;

    public bool HayFondo => Evento.Efectos.PantallaVerde.Habilitado;

    public bool HasAiEffect => Evento.Captura.AiPhoto.Enabled;
    public bool MostrarBotonImprimir => Evento.Impresion.MostrarBotonImprimir;

    /// <summary>
    /// Driver state, replaced by the DNP probe result only when the driver reports Configurada.
    /// </summary>
    public EstadoDeImpresora EstadoImpresoraPrincipal =>
        ConLaDnpComprobada(Lectura(_lecturaPrincipal, Evento.Impresion.Principal).Estado, _dnpPrincipal);

    public string ImpresoraPrincipal =>
        TextoDeImpresora(Evento.Impresion.Principal, EstadoImpresoraPrincipal);

    public string EstadoImpresoraPrincipalTexto => EstadoImpresoraPrincipal switch
    {
        EstadoDeImpresora.Conectada => Textos.T("Edi_Estado_Conectada").Trim('(', ')'),
        EstadoDeImpresora.SinConexion => Textos.T("Edi_Estado_Desconectada").Trim('(', ')'),
        _ => string.Empty,
    };

    public string DetalleImpresoraPrincipal =>
        Lectura(_lecturaPrincipal, Evento.Impresion.Principal).Detalle;

    public bool TieneDetalleImpresoraPrincipal => !string.IsNullOrEmpty(DetalleImpresoraPrincipal);

    public bool TieneImpresoraSecundaria => RepartoDeImpresion.UsaLaSecundaria(Evento.Impresion);

    public EstadoDeImpresora EstadoImpresoraSecundaria =>
        ConLaDnpComprobada(Lectura(_lecturaSecundaria, Evento.Impresion.Secundaria).Estado, _dnpSecundaria);

    public string ImpresoraSecundaria =>
        TextoDeImpresora(Evento.Impresion.Secundaria, EstadoImpresoraSecundaria);

    public string EstadoImpresoraSecundariaTexto => EstadoImpresoraSecundaria switch
    {
        EstadoDeImpresora.Conectada => Textos.T("Edi_Estado_Conectada").Trim('(', ')'),
        EstadoDeImpresora.SinConexion => Textos.T("Edi_Estado_Desconectada").Trim('(', ')'),
        _ => string.Empty,
    };

    public string DetalleImpresoraSecundaria =>
        Lectura(_lecturaSecundaria, Evento.Impresion.Secundaria).Detalle;

    public bool TieneDetalleImpresoraSecundaria => !string.IsNullOrEmpty(DetalleImpresoraSecundaria);

    private LecturaDeImpresora Lectura(LecturaDeImpresora? leida, Impresora impresora)
    {
        // Reading from a getter starts the asynchronous refresh once, and the fallback below is
        // returned meanwhile; _leyendoImpresoras is set before any await, so bindings re-reading
        // during the refresh don't start another.
        if (leida is null && !_leyendoImpresoras) RefrescarEstadoDeImpresora();
        // Fallback order: the stored read, then an answer that needs no driver query, then
        // Configurada with the Imp_Dnp_Comprobando text until the read arrives.
        return leida ?? SinPreguntar(impresora)
            ?? new LecturaDeImpresora(EstadoDeImpresora.Configurada, Textos.T("Imp_Dnp_Comprobando"));
    }

    private static LecturaDeImpresora? SinPreguntar(Impresora impresora)
    {
        // DNP WCM printers take their state from ServicioDeImpresion.EstadoActual with no detail
        // text; a named printer returns null, meaning the driver must be queried; a blank name is
        // reported as unconfigured.
        if (impresora.Tipo == TipoDeImpresora.DnpWcm)
        {
            return new LecturaDeImpresora(
                ServicioDeImpresion.EstadoActual(impresora),
                string.Empty);
        }
        return !string.IsNullOrWhiteSpace(impresora.Nombre)
            ? null
            : new LecturaDeImpresora(EstadoDeImpresora.SinConfigurar, TextosDelNucleo.T("NImp_Estado_SinConfigurar"));
    }

    private static async Task<LecturaDeImpresora> LeerAsync(Impresora impresora) =>
        SinPreguntar(impresora) ?? await PrinterQuery.RunAsync(
            () => new LecturaDeImpresora(
                ServicioDeImpresion.EstadoActual(impresora),
                ServicioDeImpresion.Estado(impresora.Nombre)),
            null, impresora.Nombre, "estado para el panel")
            ?? new LecturaDeImpresora(EstadoDeImpresora.SinConexion, Textos.T("Imp_DriverNoResponde"));

    private static string TextoDeImpresora(Impresora impresora, EstadoDeImpresora estado)
    {
        // An unconfigured state overrides the name, and DNP printers show their model instead of a
        // queue name.
        if (estado == EstadoDeImpresora.SinConfigurar) return Textos.T("Cab_SinConfigurar");
        return impresora.Tipo == TipoDeImpresora.DnpWcm
            ? $"DNP WCM Plus ({impresora.DnpWcm.Modelo})"
            : impresora.Nombre ?? Textos.T("Cab_SinConfigurar");
    }

    public async void ComprobarLaDnp()
    {
        var principal = Evento.Impresion.Principal;
        var secundaria = Evento.Impresion.Secundaria;
        // Does nothing unless at least one side is a configured DNP printer.
        if (!((principal.Tipo == TipoDeImpresora.DnpWcm && principal.DnpWcm.Configurada)
              || (secundaria.Tipo == TipoDeImpresora.DnpWcm && secundaria.DnpWcm.Configurada)))
        {
            return;
        }
        // Both probes run one after the other on the thread pool; SondearAsync returns null for a
        // side that isn't a configured DNP, so that side keeps its driver state. The fields are
        // set after the await, on the caller's context when it has one.
        var (comprobadaPrincipal, comprobadaSecundaria) = await Task.Run(async () =>
        {
            var estadoPrincipal = await SondearAsync(principal);
            var estadoSecundaria = await SondearAsync(secundaria);
            return (estadoPrincipal, estadoSecundaria);
        });
        _dnpPrincipal = comprobadaPrincipal;
        _dnpSecundaria = comprobadaSecundaria;
        AnunciarEstadoDeImpresora();
    }

    private static async Task<EstadoDeImpresora?> SondearAsync(Impresora impresora)
    {
        if (impresora.Tipo != TipoDeImpresora.DnpWcm || !impresora.DnpWcm.Configurada) return null;
        var respondio = await new EnviadorDnpWcm().RespondeAsync(impresora.DnpWcm);
        return respondio ? EstadoDeImpresora.Conectada : EstadoDeImpresora.SinConexion;
    }

    private static EstadoDeImpresora ConLaDnpComprobada(EstadoDeImpresora estado, EstadoDeImpresora? comprobada) =>
        estado == EstadoDeImpresora.Configurada && comprobada is { } respondio ? respondio : estado;

    public async void RefrescarEstadoDeImpresora()
    {
        // A new ticket per call; results are stored only if IsCurrent(ticket) still holds after
        // both reads, while OlvidarEstadoDeImpresora and later refreshes call Next in between.
        var ticket = _consultaDeImpresoras.Next();
        _leyendoImpresoras = true;
        // Both reads start before either is awaited, so they run concurrently.
        var principal = LeerAsync(Evento.Impresion.Principal);
        var secundaria = LeerAsync(Evento.Impresion.Secundaria);
        await Task.WhenAll(principal, secundaria);
        // A stale refresh returns without clearing _leyendoImpresoras; the newer refresh or
        // OlvidarEstadoDeImpresora resets it.
        if (!_consultaDeImpresoras.IsCurrent(ticket)) return;
        _leyendoImpresoras = false;
        _lecturaPrincipal = await principal;
        _lecturaSecundaria = await secundaria;
        AnunciarEstadoDeImpresora();
    }

    public void OlvidarEstadoDeImpresora()
    {
        // Advances the generation that RefrescarEstadoDeImpresora checks, then clears the reads so
        // the next printer getter triggers a fresh query; no notification is raised here.
        _consultaDeImpresoras.Next();
        _leyendoImpresoras = false;
        _lecturaPrincipal = null;
        _lecturaSecundaria = null;
    }

    private void AnunciarEstadoDeImpresora()
    {
        // Covers the ten per-printer properties; TieneImpresoraSecundaria is not announced because
        // it depends only on the event's configuration.
        Avisar(nameof(EstadoImpresoraPrincipal));
        Avisar(nameof(ImpresoraPrincipal));
        Avisar(nameof(EstadoImpresoraPrincipalTexto));
        Avisar(nameof(DetalleImpresoraPrincipal));
        Avisar(nameof(TieneDetalleImpresoraPrincipal));
        Avisar(nameof(EstadoImpresoraSecundaria));
        Avisar(nameof(ImpresoraSecundaria));
        Avisar(nameof(EstadoImpresoraSecundariaTexto));
        Avisar(nameof(DetalleImpresoraSecundaria));
        Avisar(nameof(TieneDetalleImpresoraSecundaria));
    }

    public void RefrescarColoresDeTema()
    {
        // Re-announces the mode flags and the printer state even though their values are
        // unchanged, so bindings and their converters evaluate them again.
        Avisar(nameof(TieneFoto));
        Avisar(nameof(TieneGif));
        Avisar(nameof(TieneBoomerang));
        Avisar(nameof(TieneVideo));
        Avisar(nameof(HasStickers));
        Avisar(nameof(HasCaricature));
        Avisar(nameof(HayFiltros));
        Avisar(nameof(HayFondo));
        Avisar(nameof(HasAiEffect));
        AnunciarEstadoDeImpresora();
    }

    private static string DescribirAntiguedad(TimeSpan transcurrido)
    {
        // Buckets the elapsed time with truncation: 90 minutes gives TotalMinutes 90, then
        // TotalHours 1.5, so Cab_HaceHoras with 1; 45 days gives Cab_DiasSueltos with 45; a
        // negative span falls into the first bucket.
        return transcurrido.TotalMinutes switch
        {
            < 1 => Textos.T("Cab_HaceUnMomento"),
            < 60 => Textos.T("Cab_HaceMinutos", (int)transcurrido.TotalMinutes),
            var _ when transcurrido.TotalHours < 24 => Textos.T("Cab_HaceHoras", (int)transcurrido.TotalHours),
            var _ when transcurrido.TotalDays < 30 => Textos.T("Cab_HaceDias", (int)transcurrido.TotalDays),
            var _ => Textos.T("Cab_DiasSueltos", (int)transcurrido.TotalDays),
        };
    }

    /// <summary>
    /// One read of a printer: its state and a detail text, empty when there is nothing to add.
    /// </summary>
    private sealed record LecturaDeImpresora(EstadoDeImpresora Estado, string Detalle);
}
