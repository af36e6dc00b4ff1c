using TorvoTec.Core.Modelo;

namespace TorvoTec.Cuenta.AiPhoto;

/// <summary>Lógica pura de las generaciones IA de caricatura y stickers: los productos de
/// consumo y los modos que les manda la app.</summary>
public static class AiGenerations
{
    /// <summary>Productos IA de caricatura y stickers.</summary>
    public const string StickersProduct = "ai_torvotec_stickers";
    /// <summary>
    /// Caricature style, engine, quality, orientation and theme reach the request through Fields in
    /// the photo service, which drops blank values and trims the rest, so a blank theme is never
    /// sent.
    /// </summary>
    public const string CaricatureProduct = "ai_torvotec_caricature";

    /// <summary>La caricatura pide el lienzo vertical.</summary>
    private const string CaricatureOrientation = "vertical";

    /// <summary>El estilo se envía como `"marcador"` o `"retrato"` y la calidad como `"low"`,
    /// `"medium"` o `"high"`. Una temática vacía no se envía.</summary>
    public static AiEdit.Stickers Stickers(ModoSticker mode) => new(
        mode.Estilo == EstiloSticker.Marcador ? "marcador" : "retrato",
        mode.CarasValidas,
        Quality(mode.Calidad),
        string.IsNullOrWhiteSpace(mode.Tematica) ? null : mode.Tematica.Trim());

    /// <summary>Un estilo sin valor cae al marcador de siempre.</summary>
    public static AiEdit.Caricature Caricature(ModoCaricatura mode) => new(
        string.IsNullOrWhiteSpace(mode.Estilo) ? "caricatura-marcador" : mode.Estilo.Trim(),
        mode.Rapido ? "fast" : "detailed",
        Quality(mode.Calidad),
        CaricatureOrientation,
        mode.TematicaDelDibujo);

    /// <summary>
    /// Any value other than Baja or Alta, including an undefined enum value, sends medium.
    /// </summary>
    private static string Quality(CalidadSticker quality) => quality switch
    {
        CalidadSticker.Baja => "low",
        CalidadSticker.Alta => "high",
        _ => "medium"
    };
}
