namespace TorvoTec.Core.Modelo;

/// <summary>
/// Ganancia de nitidez sobre el arte final (flujo qr-overlay) antes de la impresión.
/// Ninguna = pasada desactivada, arte byte-idéntico.
/// </summary>
public enum NivelNitidez
{
    /// <summary>
    /// Ninguna is value 0, so an unset level leaves the art byte-identical.
    /// </summary>
    Ninguna,
    Baja,
    Media,
    Alta
}
