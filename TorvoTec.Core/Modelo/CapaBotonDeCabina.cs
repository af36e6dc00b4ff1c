using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>El botón de entrar a la captura, o de parar la que se está haciendo.</summary>
public sealed class CapaBotonDeCabina : Capa
{
    /// <summary>
    /// The action is a plain word with no check here; a new button defaults to "cancelar" even
    /// though its label reads "Listo".
    /// </summary>
    public string Accion { get; set; } = "cancelar";

    public string Texto { get; set; } = "Listo";

    public string ColorTrazo { get; set; } = "#00FFFFFF";

    public double Grosor { get; set; } = 3;

    public string ColorFondo { get; set; } = "#CF3011";
    public string ColorTexto { get; set; } = "#FFFFFF";

    public string Fuente { get; set; } = "Segoe UI";
}
