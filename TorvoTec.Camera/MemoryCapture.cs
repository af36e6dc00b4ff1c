using System;

namespace TorvoTec.Camera;

/// <summary>
/// La decisión de capturar en memoria, sin SDK de por medio para que pueda
/// comprobarse en cualquier sitio.
/// </summary>
public static class MemoryCapture
{
    /// <summary>
    /// Variable de entorno que indica que la Nikon guarda en tarjeta.
    /// </summary>
    public const string NikonWithCardVariable = "TORVOTEC_NIKON_CON_TARJETA";

    /// <summary>
    /// ¿Ha de correr en memoria esta cámara? Todas, salvo la Nikon con tarjeta.
    /// </summary>
    public static bool Suits(string? manufacturer, string? deviceClass, bool nikonWithCard = false)
        => !nikonWithCard || !IsNikon(manufacturer, deviceClass);

    /// <summary>
    /// Either field is enough, matched case-insensitively as a substring, and a null field never
    /// matches. Suits is false only when this is true and nikonWithCard is set.
    /// </summary>
    public static bool IsNikon(string? manufacturer, string? deviceClass)
        => Contains(manufacturer, "Nikon") || Contains(deviceClass, "Nikon");

    /// <summary>
    /// ¿Está encendido? Solo «1», sin espacios alrededor; cualquier otro valor lo apaga.
    /// </summary>
    public static bool SwitchOn(string? value)
        => value?.Trim() == "1";

    private static bool Contains(string? text, string value)
        => text?.Contains(value, StringComparison.OrdinalIgnoreCase) ?? false;

    public static readonly TimeSpan NikonEventKick = TimeSpan.FromMilliseconds(400);
}
