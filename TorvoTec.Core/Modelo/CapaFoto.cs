using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>Un hueco por el que se cuela una foto.</summary>
public sealed class CapaFoto : Capa
{
    /// <summary>
    /// 1-based capture number; several holes may share one, as in default template 3.
    /// </summary>
    public int Indice { get; set; }
}
