/*
 * Photo mode settings, on by default: seconds before the first and later photos, review time,
 * guest template choice, an extra GIF and camera flash.
 */
namespace TorvoTec.Core.Modelo;

public sealed class ModoFoto
{
    public bool Habilitado { get; set; } = true;
    public int SegundosAntesPrimeraFoto { get; set; } = 3;
    public int SegundosAntesOtrasFotos { get; set; } = 3;
    public int SegundosRevision { get; set; } = 3;
    public GuestTemplatePick GuestTemplates { get; set; } = new GuestTemplatePick();
    public bool TambienCrearGif { get; set; }
    public bool FlashDeCamara { get; set; }
}
