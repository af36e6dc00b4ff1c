namespace TorvoTec.Camera;

/// <summary>
/// Decisión ante la llegada de una cámara con preferencia: ¿cuál manda?
/// </summary>
public enum DecisionDeWebcam
{
    /// <summary>Seguir con la webcam que ya estaba.</summary>
    SeguirConLaWebcam,

    /// <summary>No hacer nada de momento.</summary>
    Esperar,
    /// <summary>
    /// Drop the webcam and switch to the camera with preference.
    /// </summary>
    Cambiar
}
