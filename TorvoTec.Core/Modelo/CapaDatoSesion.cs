using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>Un dato de la sesión de cobro pintado sobre la plantilla.</summary>
public sealed class CapaDatoSesion : Capa
{
    /// <summary>
    /// Which session value to show, as a word; the default "fecha" is the case where Formato
    /// applies.
    /// </summary>
    public string Campo { get; set; } = "fecha";

    /// <summary>Sólo para las fechas, con los tokens de formato de .NET: <c>dd/MM/yyyy</c>.</summary>
    public string Formato { get; set; } = "dd/MM/yyyy";

    // ── Letra ──
    public string Fuente { get; set; } = "Arial";
    public int Tamano { get; set; } = 20;
    public string Color { get; set; } = "#000000";
}
