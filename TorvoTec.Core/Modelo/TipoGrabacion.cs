namespace TorvoTec.Core.Modelo;

/// <summary>
/// Control "Tipo de grabación": la grabación se guarda como `.mp4` común
/// (<see cref="Video"/>) o como GIF acelerado
/// (<see cref="TrescientosSesenta"/>, "360° GIF" en la interfaz).
/// </summary>
public enum TipoGrabacion
{
    /// <summary>
    /// Video is value 0, so an unset type saves as plain .mp4.
    /// </summary>
    Video,
    TrescientosSesenta
}
