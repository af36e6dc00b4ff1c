/*
 * Lists the two account plans; Gratis is the default zero value.
 */
namespace TorvoTec.Cuenta;

public enum PlanDeCuenta
{
    Gratis,
    Pro,
}
