/*
 * Declares two orientations; Vertical is zero, so uninitialized fields read as Vertical.
 */
namespace TorvoTec.Core.Modelo;

public enum Orientacion
{
    Vertical,
    Horizontal
}
