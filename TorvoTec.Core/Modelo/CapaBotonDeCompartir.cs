using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>El botón <b>Compartir</b>.</summary>
public sealed class CapaBotonDeCompartir : Capa
{
    public const string ColorDeFabrica = "#383A3B";

    public static string ColorPorDefecto() => ColorDeFabrica;

    /// <summary>Qué manda el botón, en letras.</summary>
    public string Canal { get; set; } = "qr";

    /// <summary>
    /// Holds the same value as ColorDeFabrica, but written out separately, so changing the constant
    /// leaves this default as it was.
    /// </summary>
    public string ColorFondo { get; set; } = "#383A3B";
    public string ColorIcono { get; set; } = "#FFFFFF";
    public string ColorTexto { get; set; } = "#FFFFFF";

    public string Fuente { get; set; } = "Arial";
    public int TamanoTexto { get; set; } = 25;

    /// <summary>La palabra debajo del icono (<i>Compartir</i>).</summary>
    public bool MostrarEtiqueta { get; set; }
}
