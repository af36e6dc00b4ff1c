namespace TorvoTec.Core.Modelo;

/// <summary>
/// Qué origen usa el QR: ninguno (el qr-overlay no hace nada) o local.
/// </summary>
public enum OrigenDelQr
{
    /// <summary>
    /// Ninguno is pinned to 0, so an unset origin makes the qr-overlay do nothing.
    /// </summary>
    Ninguno = 0,
    Local = 1,
}
