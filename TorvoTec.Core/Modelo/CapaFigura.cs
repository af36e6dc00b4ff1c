using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>Una figura que el operador dibuja a mano.</summary>
public sealed class CapaFigura : Capa
{
    /// <summary>Las formas que se pueden elegir para <see cref="Forma"/>.</summary>
    public static readonly string[] Formas = new[]
    {
        "rectangulo", "redondeado", "elipse", "triangulo", "estrella", "linea",
    };

    public Trazo? Trazo { get; set; }

    /// <summary>
    /// Expected to be one of Formas, but the setter accepts any string.
    /// </summary>
    public string Forma { get; set; } = "rectangulo";

    /// <summary>El color de lo que hay dentro; <see langword="null"/> = sin relleno.</summary>
    public string? ColorRelleno { get; set; } = "#000000";

    /// <summary>Esquinas redondeadas — sólo para la forma "redondeado".</summary>
    public double RadioEsquinas { get; set; } = 40;

    /// <summary>
    /// Defaults to 1; ColorRelleno defaults to black rather than null, so new figures start filled.
    /// </summary>
    public double Opacidad { get; set; } = 1;
}
