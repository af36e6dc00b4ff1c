using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>El botón que abre la galería.</summary>
public sealed class CapaBotonDeGaleria : Capa
{
    /// <summary>El color del borde del botón.</summary>
    public string ColorMarco { get; set; } = "#FFFFFF";

    /// <summary>En píxeles de la plantilla.</summary>
    public double GrosorMarco { get; set; } = 4;

    /// <summary>
    /// Corner rounding of the frame; it is a double, so fractional values are kept.
    /// </summary>
    public double Redondeo { get; set; } = 10;
}
