using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>El borde de una figura.</summary>
public sealed class Trazo
{
    /// <summary>
    /// A new stroke is black and one unit wide.
    /// </summary>
    public string Color { get; set; } = "#000000";
    public double Grosor { get; set; } = 1;
}
