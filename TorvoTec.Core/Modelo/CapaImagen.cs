using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>Una imagen puesta sobre la plantilla.</summary>
public sealed class CapaImagen : Capa
{
    /// <summary>Ruta del archivo de la imagen.</summary>
    public required string Ruta { get; set; }

    /// <summary>
    /// Optional free-form text, null by default, so every reader has to allow for it being absent.
    /// </summary>
    public string? Funcion { get; set; }

    /// <summary>De 0 (no se nota) a 1 (opaca).</summary>
    public double Opacidad { get; set; } = 1;

    /// <summary>Cómo se ajusta la imagen a su caja.</summary>
    public string Ajuste { get; set; } = Estirar;

    /// <summary>El valor por el que <see cref="Ajuste"/> significa "estirar".</summary>
    public const string Estirar = "estirar";
}
