/*
 * Declares three interface themes; Sistema is zero and therefore the default value.
 */
namespace TorvoTec.Core.Modelo;

public enum TemaDeLaInterfaz
{
    Sistema,
    Claro,
    Oscuro
}
