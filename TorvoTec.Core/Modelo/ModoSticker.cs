/*
 * Sticker mode settings: style, theme, countdown, review time, face count, quality, immediate
 * printing and flash.
 */
namespace TorvoTec.Core.Modelo;

public sealed class ModoSticker
{
    public bool Habilitado { get; set; }

    public EstiloSticker Estilo { get; set; } = EstiloSticker.Retrato;

    public string? Tematica { get; set; }

    public int SegundosCuentaAtras { get; set; } = 3;

    public int SegundosRevision { get; set; } = 2;

    public int Caras { get; set; } = 8;

    /// <summary>
    /// Only 6 or 8 pass through; any other Caras value, e.g. 7 or 0, gives 8.
    /// </summary>
    public int CarasValidas =>
        Caras == 6 || Caras == 8
            ? Caras
            : 8;

    public CalidadSticker Calidad { get; set; } = CalidadSticker.Media;

    public bool ImprimirAlMomento { get; set; } = true;

    public bool FlashDeCamara { get; set; }
}
