/*
 * Immutable record of a camera's reported state: the current value and possible options for each
 * setting, the list of connected cameras, and a message. Whether to keep searching follows only
 * from Conectada and BusquedaAgotada, and SinCamara builds a disconnected state.
 */
using System;

namespace TorvoTec.Camera;

/// <summary>
/// Lo que la cámara cuenta de sí. BusquedaAgotada indica que se dejó de buscar
/// cámara sin haber encontrado ninguna.
/// </summary>
public sealed record EstadoDeCamara
{
    public bool Conectada { get; init; }
    public string? Nombre { get; init; }
    public string? Fabricante { get; init; }
    public string? NumeroDeSerie { get; init; }
    public string? Modo { get; init; }
    public bool TieneVistaEnVivo { get; init; }
    public string? Obturador { get; init; }
    public string? Apertura { get; init; }
    public string? Iso { get; init; }
    public string? BalanceDeBlanco { get; init; }
    public string? Enfoque { get; init; }
    /// <summary>
    /// The option arrays start empty, not null, so a state built without them can be enumerated
    /// safely.
    /// </summary>
    public string[] EnfoquesPosibles { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A state keeps -1 unless a battery level is set when it is built.
    /// </summary>
    public int Bateria { get; init; } = -1;
    public string[] ObturadoresPosibles { get; init; } = Array.Empty<string>();
    public string[] AperturasPosibles { get; init; } = Array.Empty<string>();
    public string[] IsosPosibles { get; init; } = Array.Empty<string>();
    public string[] BalancesPosibles { get; init; } = Array.Empty<string>();
    public string? Compresion { get; init; }
    public string[] CompresionesPosibles { get; init; } = Array.Empty<string>();
    public bool GuardaEnRaw { get; init; }

    public string? CompensacionDeExposicion { get; init; }
    public string[] CompensacionesPosibles { get; init; } = Array.Empty<string>();
    public string? Medicion { get; init; }
    public string[] MedicionesPosibles { get; init; } = Array.Empty<string>();
    public bool FlashControlable { get; init; }
    public bool FlashActivo { get; init; }
    public CamaraConectada[] Camaras { get; init; } = Array.Empty<CamaraConectada>();
    public string? Id { get; init; }

    /// <summary>
    /// With Conectada false, this flag alone decides SeEstaBuscando: false keeps searching, true
    /// stops it.
    /// </summary>
    public bool BusquedaAgotada { get; init; }

    public string? Mensaje { get; init; }

    /// <summary>
    /// ¿Toca seguir buscando? Sí sin estado, o sin cámara conectada mientras la
    /// búsqueda no se haya agotado.
    /// </summary>
    public static bool SeEstaBuscando(EstadoDeCamara? estado)
        => estado is null || (!estado.Conectada && !estado.BusquedaAgotada);

    /// <summary>
    /// BusquedaAgotada stays false here, so SeEstaBuscando still returns true for this state. A
    /// null message gets the default text.
    /// </summary>
    public static EstadoDeCamara SinCamara(string? mensaje = null)
        => new() { Conectada = false, Mensaje = mensaje ?? "No se ha detectado ninguna cámara." };
}
