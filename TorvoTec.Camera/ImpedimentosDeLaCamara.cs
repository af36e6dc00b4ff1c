namespace TorvoTec.Camera;

/// <summary>
/// Traduce a palabras del usuario lo que la cámara contesta cuando no permite una
/// operación. Lo que no se reconoce mantiene su voz original.
/// </summary>
public static class ImpedimentosDeLaCamara
{
    public static string? Explicar(string? impedimento)
    {
        if (string.IsNullOrWhiteSpace(impedimento)) return null;
        // Lower-cased with the invariant culture, so matching ignores case whatever the user's
        // locale.
        var id = impedimento.ToLowerInvariant();

        // Checks run in order and the first match wins. A text containing "storagefull" gets the
        // full-card message, not the generic card message below.
        if (id.Contains("cardfull") || id.Contains("storagefull") || id.Contains("full"))
            return "La tarjeta de memoria de la cámara está llena. Descárguela y bórrela, o ponga otra.";

        if (id.Contains("cardprotect") || id.Contains("writeprotect") || id.Contains("readonly"))
            return "La tarjeta de memoria está bloqueada. Saque la tarjeta y baje la pestañita del lateral.";

        if (id.Contains("nocard") || id.Contains("cardmissing"))
            return "La cámara no tiene tarjeta de memoria. Póngale una y vuelva a intentarlo.";

        // Lo demás de tarjeta, sin concretar, sigue siendo tarjeta.
        if (id.Contains("card") || id.Contains("storage") || id.Contains("media"))
            return "Hay un problema con la tarjeta de memoria de la cámara: compruebe que " +
                   "está puesta, que no tiene la pestañita de bloqueo bajada y que no está llena. " +
                   "Si sigue igual, formatéela desde el menú de la cámara.";

        if (id.Contains("battery") || id.Contains("power"))
            return "La batería de la cámara está agotada. Cámbiela o conéctela a la corriente.";

        if (id.Contains("focus") || id.Contains("af"))
            return "La cámara no consigue enfocar. Compruebe la luz y que haya alguien en el encuadre.";

        if (id.Contains("lens") || id.Contains("objetiv"))
            return "Problema con el objetivo: compruebe que está bien montado y sin el bloqueo puesto.";

        if (id.Contains("busy") || id.Contains("status"))
            return "La cámara está ocupada con otra cosa. Compruebe que no tiene el menú abierto en su pantalla.";

        // Unrecognised text gives null, so Mensaje falls back to the camera's own wording.
        return null;
    }

    /// <summary>
    /// La frase entera y explicada, lista para la línea del registro y para el visor.
    /// </summary>
    public static string Mensaje(string? operacion, string? impedimento)
    {
        // Example: Explicar("Busy") gives the busy message. An unknown "X" gives the quoted
        // operation followed by "X" exactly as sent.
        return Explicar(impedimento) ?? $"La cámara no permite «{operacion}» ahora mismo y dice: {impedimento}.";
    }
}
