using TorvoTec.Core.Idiomas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

public sealed class AjustesAplicacion
{
    /// <summary>
    ///     El color de la interfaz: el que sigue a Windows, o siempre el claro o siempre
    ///     el oscuro.
    /// </summary>
    public TemaDeLaInterfaz TemaDeLaInterfaz { get; set; }
    public UnidadDeMedida UnidadDeMedida { get; set; }
    /// <summary>
    ///     El pin que protege la pantalla del administrador.
    /// </summary>
    public string PinDeSeguridad { get; set; } = "1234";
    /// <summary>
    ///     Momento en que vuelve a poder probarse el pin tras agotar los intentos.
    ///     <see cref="DateTime.MinValue"/> quiere decir que no hay bloqueo ninguno.
    /// </summary>
    public DateTime PinBloqueadoHasta { get; set; } = DateTime.MinValue;
    public int FallosDelPin { get; set; }
    public bool BloquearAlIniciarEvento { get; set; }
    /// <summary>Carpeta donde se guardan los eventos.</summary>
    public string CarpetaDeDatos { get; set; } = RutasDeDatos.EventosPorDefecto;
    /// <summary>La exportación en tiempo real viene apagada.</summary>
    public ExportacionEnTiempoReal Exportacion { get; set; } = new();

    /// <summary>Lengua de los textos, de la propia app y de todas sus ventanas.</summary>
    public string IdiomaDeLaInterfaz { get; set; } = "es";
    /// <summary>
    ///     Qué guías de la app ya se han enseñado en este equipo.
    /// </summary>
    public List<string> GuiasVistas { get; set; } = [];
    public RedLocal RedLocal { get; set; } = new();
    public ConfiguracionImpresion? Impresion { get; set; }

    /// <summary>La cámara del equipo, que se pone en los eventos.</summary>
    public ConfiguracionCamara? Camara { get; set; }

    /// <summary>
    ///     Cómo se ve la cámara en la pantalla. Null mientras no se haya tomado de ningún evento.
    /// </summary>
    public bool? CapturaEnEspejo { get; set; }
    public int? RotacionDeLaCamara { get; set; }

    /// <summary>
    /// Fills only the device settings that are still null, taking them from one of the events, so
    /// values already saved here are never overwritten. Returns false without touching anything
    /// when all four are already set, and true otherwise.
    /// </summary>
    public bool PrepararDispositivos(IEnumerable<Evento> eventos)
    {
        // Once all four are set, the event list is not read again and later events no longer
        // change these settings.
        if (Impresion is not null && Camara is not null && CapturaEnEspejo is not null && RotacionDeLaCamara is not null)
        {
            return false;
        }
        // El evento que prima es el último modificado que ya tenga impresora configurada,
        // o a falta de ese el último modificado.
        var ordenados = eventos.OrderByDescending(e => e.FechaDeModificacion).ToList();
        // With an empty list, the model is null and the defaults below apply: a new printing and
        // camera configuration, no mirroring and rotation 0.
        var modelo = ordenados.FirstOrDefault(e => e.Impresion.Principal.Configurada) ?? ordenados.FirstOrDefault();

        Impresion ??= modelo?.Impresion ?? new ConfiguracionImpresion();
        Camara ??= modelo?.Camara ?? new ConfiguracionCamara();
        CapturaEnEspejo ??= modelo?.Pantallas.Captura.CapturaEnEspejo ?? false;
        RotacionDeLaCamara ??= modelo?.Pantallas.Captura.RotacionVistaEnVivo ?? 0;
        return true;
    }

    /// <summary>Pone en el evento los dispositivos del equipo que estén guardados.</summary>
    public void AplicarDispositivos(Evento evento)
    {
        if (Impresion is not null)
        {
            evento.Impresion = Impresion;
        }
        if (Camara is not null)
        {
            evento.Camara = Camara;
        }
        if (CapturaEnEspejo is { } enEspejo)
        {
            evento.Pantallas.Captura.CapturaEnEspejo = enEspejo;
        }
        if (RotacionDeLaCamara is { } rotacion)
        {
            evento.Pantallas.Captura.RotacionVistaEnVivo = rotacion;
        }
    }
}

public sealed class ExportacionEnTiempoReal
{
    public bool Habilitada { get; set; }
    public string? CarpetaDestino { get; set; }
    /// <summary>Impresiones y originales y GIF entran de serie; el video, pesado, solo si se pide.</summary>
    public bool Impresiones { get; set; } = true;
    public bool Originales { get; set; } = true;
    public bool Gifs { get; set; } = true;
    public bool Videos { get; set; }
    public bool UnaSubcarpetaPorEvento { get; set; } = true;

    /// <summary>
    /// This is derived from the other two properties and is not written to the saved settings. It
    /// is true only when export is enabled but no destination folder has been entered.
    /// </summary>
    [JsonIgnore]
    public bool SinCarpeta => Habilitada && string.IsNullOrWhiteSpace(CarpetaDestino);
}
