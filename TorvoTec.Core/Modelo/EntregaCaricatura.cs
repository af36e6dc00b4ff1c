namespace TorvoTec.Core.Modelo;

/// <summary>
/// Máquina "Caricaturas": lo que recibe el cliente de su caricatura.
/// Digital = shareable page basada en la caricatura transparente.
/// Impresa = la impresora de stickers.
/// Ambas = digital e impresa en paralelo.
/// </summary>
public enum EntregaCaricatura
{
    /// <summary>
    /// Digital is value 0, so an unset delivery reads as Digital.
    /// </summary>
    Digital,
    Impresa,
    Ambas
}
