namespace TorvoTec.Core.Modelo;

/// <summary>
/// Máquina "Caricaturas": estilo visual único de todas las caricaturas.
/// Retrato = caricatura tal cual (cabeza, cabello y rostro del cliente).
/// Marcador = al estilo ilustración en tinta negra.
/// </summary>
public enum EstiloSticker
{
    /// <summary>
    /// Retrato is value 0 and so is the default style.
    /// </summary>
    Retrato,
    Marcador
}
