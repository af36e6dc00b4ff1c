/*
 * Switches for countdown and shutter sounds, both on by default.
 */
namespace TorvoTec.Core.Modelo;

public sealed class SonidosDeSesion
{
    public bool CuentaAtras { get; set; } = true;

    public bool Disparo { get; set; } = true;
}
