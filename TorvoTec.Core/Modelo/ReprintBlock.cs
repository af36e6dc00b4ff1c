namespace TorvoTec.Core.Modelo;

/// <summary>
/// Why a reprint from the live strip can't print yet — each maps to a
/// specific message for the facilitator.
/// </summary>
public enum ReprintBlock
{
    /// <summary>
    /// None is value 0 and so is the default when no blocker is set.
    /// </summary>
    None,
    NothingMarked,
    NothingPrintable,
    NoPrinter,
    NoStickerPrinter
}
