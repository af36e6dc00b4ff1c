namespace TorvoTec.Core.Modelo;

/// <summary>Decides which printer a reprint needs and what keeps it from going out.</summary>
public static class ReprintRules
{
    /// <summary>Modes whose output goes to the photo printer.</summary>
    public static bool ByPhotoPrinter(ModoCaptura mode)
        => mode is ModoCaptura.Foto or ModoCaptura.Caricatura or ModoCaptura.AiPhoto;

    /// <summary>A photo session that left a sticker sheet counts as stickers, one with a caricature sheet as a
    /// caricature; any other mode stays as saved.</summary>
    public static ModoCaptura ActualMode(ModoCaptura saved, bool hasStickerSheet, bool hasCaricatureSheet)
        => saved == ModoCaptura.Foto ? (hasStickerSheet ? ModoCaptura.Sticker : hasCaricatureSheet ? ModoCaptura.Caricatura : saved) : saved;

    /// <summary>Modes whose output goes to the sticker printer.</summary>
    public static bool ByStickerPrinter(ModoCaptura mode)
    {
        return mode == ModoCaptura.Sticker;
    }

    /// <summary>What keeps the marked sessions from printing: nothing marked, nothing printable, or no
    /// connected printer for any of them.</summary>
    public static ReprintBlock Check(IReadOnlyCollection<ModoCaptura> marked, bool photoPrinter, bool stickerPrinter)
    {
        if (marked.Count == 0)
        {
            return ReprintBlock.NothingMarked;
        }
        // Modes outside both rules, such as Gif, Boomerang or Video, count toward neither printer.
        var forPhoto = marked.Count(ByPhotoPrinter);
        var forSticker = marked.Count(ByStickerPrinter);
        if ((forPhoto + forSticker) == 0)
        {
            return ReprintBlock.NothingPrintable;
        }
        // One connected printer that serves any marked session is enough; sessions meant for the
        // missing printer do not block the rest.
        if ((forPhoto > 0 && photoPrinter) || (forSticker > 0 && stickerPrinter))
        {
            return ReprintBlock.None;
        }
        // NoStickerPrinter only when every printable session is a sticker; any photo session
        // reports NoPrinter, even if stickers are marked too.
        return forPhoto == 0 ? ReprintBlock.NoStickerPrinter : ReprintBlock.NoPrinter;
    }
}
