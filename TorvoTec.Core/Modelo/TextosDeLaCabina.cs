namespace TorvoTec.Core.Modelo;

/// <summary>
/// Everything the cabin says to the guest, with Spanish defaults. Where the language isn&apos;t Spanish and a
/// text is still the default, the guest-facing helpers read the language&apos;s own text instead.
/// </summary>
public sealed class TextosDeLaCabina
{
    /// <summary>
    /// Must equal Capturando's initializer. Otherwise the default is never recognized and
    /// non-Spanish guests see the Spanish text.
    /// </summary>
    private const string CapturandoDeFabrica = "Capturando...";

    /// <summary>What the print button says while the job is being sent to the printer.</summary>
    public string SendingToPrinter { get; set; } = "Enviando a la impresora…";

    /// <summary>...and once the printer is printing it.</summary>
    public string PrintStarted { get; set; } = "¡Imprimiendo!";

    /// <summary>The capturing text in the guest&apos;s language, unless it was changed.</summary>
    public string CapturandoParaElInvitado
    {
        // Spanish, or a changed text, is shown as stored. Otherwise the language's own default is
        // used.
        get => Idioma == "es" || Capturando != CapturandoDeFabrica ? Capturando : IdiomasDeLaCabina.Para(Idioma).Capturando;
    }

    public string TituloFinalParaElInvitado(ModoCaptura modo)
    {
        // The default is read from the same property of a fresh instance, so it is always the
        // initializer's value. Any mode not listed gets the photo text.
        var (valor, valorPorDefecto) = modo switch
        {
            ModoCaptura.Gif => (TuGifEstaListo, (Func<TextosDeLaCabina, string>)(t => t.TuGifEstaListo)),
            ModoCaptura.Boomerang => (TuBoomerangEstaListo, t => t.TuBoomerangEstaListo),
            ModoCaptura.Video => (TuVideoEstaListo, t => t.TuVideoEstaListo),
            ModoCaptura.Sticker => (TuStickerEstaListo, t => t.TuStickerEstaListo),
            ModoCaptura.Caricatura => (TuCaricaturaEstaLista, t => t.TuCaricaturaEstaLista),
            _ => (TuFotoEstaLista, t => t.TuFotoEstaLista),
        };
        // A text set back to exactly the Spanish default counts as unchanged and is replaced in
        // other languages.
        return Idioma == "es" || valor != valorPorDefecto(new TextosDeLaCabina())
            ? valor
            : valorPorDefecto(IdiomasDeLaCabina.Para(Idioma));
    }

    /// <summary>
    /// What the print button reads for each phase. While sending, the percent is appended when known, with a
    /// non-breaking space before the sign in Spanish, French and German.
    /// </summary>
    public string PrintButtonText(PrintButtonPhase phase, int? percent = null)
    {
        // Null in Spanish means the stored texts are always used as is.
        var predeterminado = Idioma == "es" ? null : IdiomasDeLaCabina.Para(Idioma);
        return phase switch
        {
            PrintButtonPhase.Sending => (predeterminado is not null && SendingToPrinter == SendingToPrinterDefault ? predeterminado.SendingToPrinter : SendingToPrinter)
                  + (percent is { } porcentaje
                     ? (Idioma is "es" or "fr" or "de" ? $" {porcentaje}\u00A0%" : $" {porcentaje}%")
                     : string.Empty),
            PrintButtonPhase.Printing => predeterminado is not null && PrintStarted == PrintStartedDefault ? predeterminado.PrintStarted : PrintStarted,
            _ => Imprimir,
        };
    }

    /// <summary>
    /// El texto del botón de repetir según el modo de la captura: RepetirFotos/RepetirGif/RepetirBoomerang/
    /// RepetirVideo/RepetirSticker/RepetirCaricatura.
    /// </summary>
    public string RepetirParaElInvitado(ModoCaptura modo)
    {
        var (valor, valorPorDefecto) = modo switch
        {
            ModoCaptura.Gif => (RepetirGif, (Func<TextosDeLaCabina, string>)(t => t.RepetirGif)),
            ModoCaptura.Boomerang => (RepetirBoomerang, t => t.RepetirBoomerang),
            ModoCaptura.Video => (RepetirVideo, t => t.RepetirVideo),
            ModoCaptura.Sticker => (RepetirSticker, t => t.RepetirSticker),
            ModoCaptura.Caricatura => (RepetirCaricatura, t => t.RepetirCaricatura),
            _ => (RepetirFotos, t => t.RepetirFotos),
        };
        // Same rule as TituloFinalParaElInvitado.
        return Idioma == "es" || valor != valorPorDefecto(new TextosDeLaCabina()) ? valor : valorPorDefecto(IdiomasDeLaCabina.Para(Idioma));
    }

    /// <summary>El idioma de los textos; "es" es el de fábrica.</summary>
    public string Idioma { get; set; } = "es";

    public string ToqueParaEmpezar { get; set; } = "Toca la pantalla para empezar";
    public string ElijaQueHacer { get; set; } = "Elige qué quieres hacer";
    public string Foto { get; set; } = "Foto";
    public string Gif { get; set; } = "GIF";
    public string Boomerang { get; set; } = "Boomerang";
    public string Video { get; set; } = "Vídeo";
    public string Sticker { get; set; } = "Stickers";
    public string Caricatura { get; set; } = "Caricatura";
    public string AiPhoto { get; set; } = "Foto IA";

    public string Procesando { get; set; } = "Preparando tu copia...";
    public string Capturando { get; set; } = "Capturando...";
    public string ErrorDeEnfoque { get; set; } = "La cámara no puede enfocar. Por favor, configure la cámara y/o el objetivo.";
    public string NoSePudoTomarLaFoto { get; set; } = "No se pudo tomar la foto";
    public string Reintentar { get; set; } = "Reintentar";
    public string Cancelar { get; set; } = "Cancelar";
    public string Listo { get; set; } = "Listo";
    public string TuFotoEstaLista { get; set; } = "¡Tu foto está lista!";
    public string TuGifEstaListo { get; set; } = "¡Tu GIF está listo!";
    public string TuBoomerangEstaListo { get; set; } = "¡Tu boomerang está listo!";
    public string TuVideoEstaListo { get; set; } = "¡Tu vídeo está listo!";
    public string TuStickerEstaListo { get; set; } = "¡Tus stickers están listos!";
    public string TuCaricaturaEstaLista { get; set; } = "¡Tu caricatura está lista!";
    public string Impresion { get; set; } = "Impresión";
    public string Imprimir { get; set; } = "Imprimir";
    public string Imprimiendo { get; set; } = "Imprimiendo...";
    public string CuantasCopias { get; set; } = "¿Cuántas copias?";
    public string Copias { get; set; } = "Copias";
    public string EscanearQr { get; set; } = "Escanear QR";
    public string TextoDelQr { get; set; } = "Escanea para descargar tus fotos";
    public string CerrarElQr { get; set; } = "Toca fuera para cerrar";
    public string BorrarYRepetir { get; set; } = "Borrar y repetir";

    public string ConfirmarBorrado { get; set; }
        = "¿Seguro que quieres borrar esta sesión y empezar de nuevo?";

    public string Si { get; set; } = "Sí";
    public string No { get; set; } = "No";
    public string GaleriaVacia { get; set; } = "Todavía no hay ninguna sesión.";

    // "Repetir X" («borrar y repetir»): un texto propio por modo de captura.
    public string RepetirFotos { get; set; } = "Repetir fotos";
    public string RepetirGif { get; set; } = "Repetir GIF";
    public string RepetirBoomerang { get; set; } = "Repetir boomerang";
    public string RepetirVideo { get; set; } = "Repetir vídeo";
    public string RepetirSticker { get; set; } = "Repetir stickers";
    public string RepetirCaricatura { get; set; } = "Repetir caricatura";
    /// <summary>
    /// These two must stay equal to the initializers of PrintStarted and SendingToPrinter, or the
    /// defaults are never translated.
    /// </summary>
    private const string PrintStartedDefault = "¡Imprimiendo!";
    private const string SendingToPrinterDefault = "Enviando a la impresora…";

    /// <summary>Los textos de fábrica.</summary>
    public static TextosDeLaCabina DeFabrica()
        => new();
}
