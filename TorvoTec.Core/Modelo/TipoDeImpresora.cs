/*
 * Declares two printer types: Windows (zero, the default) or DnpWcm.
 */
namespace TorvoTec.Core.Modelo;

public enum TipoDeImpresora
{
    Windows,
    DnpWcm
}
