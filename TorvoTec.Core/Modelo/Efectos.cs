/*
 * Groups the effect settings for green screen, filters, stickers and AI effect, each starting with
 * its defaults.
 */
namespace TorvoTec.Core.Modelo;

public sealed class Efectos
{
    public PantallaVerde PantallaVerde { get; set; } = new PantallaVerde();
    public Filtros Filtros { get; set; } = new Filtros();
    public Pegatinas Pegatinas { get; set; } = new Pegatinas();
    public AiEffect AiEffect { get; set; } = new AiEffect();
}
