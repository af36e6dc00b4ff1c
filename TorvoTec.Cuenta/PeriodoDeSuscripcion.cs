/*
 * Lists subscription periods, with Desconocido as the default zero value.
 */
namespace TorvoTec.Cuenta;

public enum PeriodoDeSuscripcion
{
    Desconocido,
    Mensual,
    Anual,
    Vitalicia,
}
