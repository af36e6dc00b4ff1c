/*
 * Declares three ways the secondary can be used; NoUsar is zero, the default.
 */
namespace TorvoTec.Core.Modelo;

public enum UsoDeLaSecundaria
{
    NoUsar,
    Respaldo,
    Alternar
}
