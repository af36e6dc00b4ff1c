/*
 * Filter settings: on switch, default filter name, intensity defaulting to 100, and use on the
 * live view.
 */
namespace TorvoTec.Core.Modelo;

public sealed class Filtros
{
    public bool Habilitado { get; set; }

    public string? FiltroPorDefecto { get; set; }

    public int Intensidad { get; set; } = 100;

    public bool AplicarEnVistaEnVivo { get; set; } = true;
}
