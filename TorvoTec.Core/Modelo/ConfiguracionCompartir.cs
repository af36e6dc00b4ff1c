/*
 * Flags for local QR, Wi-Fi gallery and mobile remote sharing, plus a stored Wi-Fi password
 * string.
 */
namespace TorvoTec.Core.Modelo;

public sealed class ConfiguracionCompartir
{
    public bool QrLocal { get; set; }

    public string? ContrasenaDelWifiCifrada { get; set; }

    public bool GaleriaWifi { get; set; }

    public bool MandoMovil { get; set; }
}
