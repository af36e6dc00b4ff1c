namespace TorvoTec.Camera;

/// Por qué falló una toma, según los mensajes y el código que dio la fuente.
public static class FallosDeCamara
{
    /// Código de Canon para cámara ocupada.
    public const long CodigoOcupadaDeCanon = 129;
    /// Código de Canon para fallo de enfoque.
    public const long CodigoSinEnfoqueDeCanon = 36097;

    /// Clasifica el fallo de una toma a partir de los mensajes de la fuente y, en una Canon, de su código.
    public static ClaseDeFallo Clasificar(bool esCanon, IReadOnlyList<string> mensajes, long? codigo = null)
    {
        // Only the first message is read for non-Canon sources. An empty list or null first
        // message gives empty text, which classifies as Otro.
        var raw = mensajes.Count > 0 ? mensajes[0] ?? string.Empty : string.Empty;
        if (!esCanon) return Contiene(raw, "focus") ? ClaseDeFallo.NoEnfoca
            : Contiene(raw, "busy") ? ClaseDeFallo.Ocupada
            : ClaseDeFallo.Otro;

        // A release failure outranks both the busy and the focus codes.
        if (mensajes.Any(m => Contiene(m, "Failed to release"))) return ClaseDeFallo.SoltarFallido;

        // En una Canon, la ocupación y el enfoque los decide el código cuando lo hay, o el texto de los mensajes.
        if (codigo == CodigoOcupadaDeCanon
            || mensajes.Any(m => EsOcupadaDeCanon(m)))
            return ClaseDeFallo.Ocupada;

        // Busy is tested first, so a message matching both busy and focus counts as Ocupada.
        return codigo == CodigoSinEnfoqueDeCanon
            || mensajes.Any(m => Contiene(m, "8D01") || Contiene(m, "focus"))
            ? ClaseDeFallo.NoEnfoca
            : ClaseDeFallo.Otro;
    }

    /// <summary>
    /// The regex accepts "error code: 81" with or without "0x", with the word boundary excluding
    /// longer numbers like "810".
    /// </summary>
    static bool EsOcupadaDeCanon(string mensaje)
        => Contiene(mensaje, "busy")
            || Contiene(mensaje, "0x81")
            || mensaje != null && System.Text.RegularExpressions.Regex.IsMatch(mensaje, @"error code:\s*(0x)?81\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    static bool Contiene(string? texto, string trozo)
        => texto?.Contains(trozo, StringComparison.OrdinalIgnoreCase) ?? false;
}
