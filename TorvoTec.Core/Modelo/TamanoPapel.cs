/*
 * Declares seven paper sizes, numbered 0 to 6 in declaration order; DosPorSeis is the default.
 */
namespace TorvoTec.Core.Modelo;

public enum TamanoPapel
{
    DosPorSeis,
    CuatroPorSeis,
    CincoPorSiete,
    SeisPorOcho,
    CuatroYMedioPorOcho,
    Cuadrado,
    ThreeAndHalfByFive
}
