/*
 * Declares six event categories; Boda is zero, so it is the default value.
 */
namespace TorvoTec.Core.Modelo;

public enum CategoriaDeEvento
{
    Boda,
    Cumpleanos,
    Bautizo,
    Empresa,
    Infantil,
    Otro
}
