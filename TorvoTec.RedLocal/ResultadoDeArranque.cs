namespace TorvoTec.RedLocal;

/// <summary>
/// Resultado de intentar arrancar la red local: si arrancó, la dirección base;
/// si no, el motivo.
/// </summary>
public sealed record ResultadoDeArranque(bool Arrancado, string? DireccionBase, string? Motivo)
{
    /// <summary>
    /// Arrancó: lleva la dirección base y deja Motivo en null, al revés que Fallo.
    /// </summary>
    public static ResultadoDeArranque Exito(string direccionBase) => new(true, direccionBase, null);

    /// <summary>No arrancó, por el motivo indicado.</summary>
    public static ResultadoDeArranque Fallo(string motivo) => new(false, null, motivo);
}
