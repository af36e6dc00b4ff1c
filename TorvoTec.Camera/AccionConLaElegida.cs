namespace TorvoTec.Camera;

/// <summary>
/// Qué corresponde hacer con la cámara elegida.
/// </summary>
public enum AccionConLaElegida
{
    /// <summary>No tocar nada.</summary>
    Nada,

    /// <summary>Seleccionarla.</summary>
    Seleccionar,

    /// <summary>Adoptarla como la elegida.</summary>
    Adoptar
}
