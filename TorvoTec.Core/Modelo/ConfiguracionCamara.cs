/*
 * Holds the chosen camera's identifier, which may be null.
 */
namespace TorvoTec.Core.Modelo;

public sealed class ConfiguracionCamara
{
    public string? IdentificadorCamara { get; set; }
}
