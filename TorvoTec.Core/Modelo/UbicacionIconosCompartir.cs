namespace TorvoTec.Core.Modelo;

/// <summary>
/// Where the share icons render. Presets fix the geometric
/// knobs (box/icon size); Personalizado leaves those knobs free.
/// This enum only decides which knobs apply.
/// </summary>
public enum UbicacionIconosCompartir
{
    /// <summary>
    /// Personalizado is value 0, so by default box and icon sizes stay free.
    /// </summary>
    Personalizado,
    Izquierda,
    Derecha,
    Abajo,
    PanelLateral
}
