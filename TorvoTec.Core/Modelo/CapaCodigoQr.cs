using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>Un QR generado a partir de lo que el operador escriba.</summary>
public sealed class CapaCodigoQr : Capa
{
    /// <summary>Lo que codifica — suele ser una URL, pero vale cualquier texto.</summary>
    public string Contenido { get; set; } = string.Empty;
}
