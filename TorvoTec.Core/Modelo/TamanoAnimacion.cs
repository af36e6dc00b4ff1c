/*
 * Declares three animation sizes, numbered from Pequeno (0) up to Grande (2).
 */
namespace TorvoTec.Core.Modelo;

public enum TamanoAnimacion
{
    Pequeno,
    Mediano,
    Grande
}
