using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>Una capa de texto normal y corriente que se imprime encima.</summary>
public sealed class CapaTexto : Capa
{
    /// <summary>Las fuentes que salen en los desplegables: las comunes más las de plantilla integradas.</summary>
    public static readonly string[] Fuentes = new List<string>
    {
        "Segoe UI", "Arial", "Calibri", "Cambria", "Georgia", "Times New Roman",
        "Verdana", "Tahoma", "Trebuchet MS", "Impact", "Comic Sans MS", "Courier New",
    }.Concat(FuentesDePlantilla.Incluidas.Keys).ToArray();

    public bool Cursiva { get; set; }

    public bool Subrayado { get; set; }

    /// <summary>
    /// Null by default, like Trazo and Sombra, so a new text layer has none of the three set.
    /// </summary>
    public string? ColorFondo { get; set; }

    public Trazo? Trazo { get; set; }

    public Sombra? Sombra { get; set; }

    public string Texto { get; set; } = string.Empty;
    /// <summary>Por defecto Arial.</summary>
    public string Fuente { get; set; } = "Arial";
    /// <summary>
    /// New text starts bold, while Cursiva and Subrayado start off.
    /// </summary>
    public bool Negrita { get; set; } = true;

    public int Tamano { get; set; } = 25;
    public string Color { get; set; } = "#000000";
    /// <summary>
    /// Both alignments are stored as words, unchecked here, and both default to "centro".
    /// </summary>
    public string AlineacionHorizontal { get; set; } = "centro";
    public string AlineacionVertical { get; set; } = "centro";
}
