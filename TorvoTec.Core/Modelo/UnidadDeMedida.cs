/*
 * Declares two measurement units; Pulgadas is zero and therefore the default value.
 */
namespace TorvoTec.Core.Modelo;

public enum UnidadDeMedida
{
    Pulgadas,
    Centimetros
}
