using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>La sombra de un texto: de dónde cae, de qué color y con qué alcance.</summary>
public sealed class Sombra
{
    /// <summary>
    /// False by default, so a newly created shadow is off until it is enabled.
    /// </summary>
    public bool Habilitada { get; set; }

    /// <remarks>Estilo HTML, como los colores del resto de la capa.</remarks>
    public string Color { get; set; } = "#000000";

    /// <summary>En grados.</summary>
    public double AnguloGrados { get; set; } = -45;

    public double Distancia { get; set; } = 10;
    public double Extension { get; set; } = 20;
}
