namespace TorvoTec.Core.Modelo;

/// <summary>
/// ¿Qué teclas se traga la estación mientras hay una sesión abierta?
///
/// Las teclas virtuales son las de Win32.
/// </summary>
public static class ReglasDelBloqueo
{
    /// <summary>
    /// Tab, Space and F4 are cut only while Alt is held; Escape is cut with Alt or Ctrl.
    /// </summary>
    private const int Tab = 0x09;
    private const int Escape = 0x1B;
    private const int Espacio = 0x20;
    private const int WindowsIzquierda = 0x5B;

    private const int WindowsDerecha = 0x5C;
    private const int F4 = 0x73;

    private const int Suspender = 0x5F;

    /// <summary>
    /// Inclusive range: every key code from this one through NavegadorUltima is cut, with no
    /// modifier needed.
    /// </summary>
    private const int NavegadorPrimera = 0xA6;

    private const int NavegadorUltima = 0xAC;

    private const int LanzarPrimera = 0xB4;

    private const int LanzarUltima = 0xB7;

    /// <summary>Si la tecla, con los modificadores dados, se corta durante la sesión.</summary>
    public static bool SeTapa(int teclaVirtual, bool alt, bool ctrl) => teclaVirtual switch
    {
        >= NavegadorPrimera and <= NavegadorUltima => true,
        >= LanzarPrimera and <= LanzarUltima => true,
        WindowsIzquierda or WindowsDerecha or Suspender => true,
        Tab or Espacio or F4 => alt,
        Escape => alt || ctrl,
        _ => false,
    };
}
