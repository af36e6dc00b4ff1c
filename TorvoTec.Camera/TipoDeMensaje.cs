namespace TorvoTec.Camera;

/// <summary>
/// Tipo de cada mensaje de la tubería entre el proceso principal y el proceso de cámara.
/// </summary>
/// <remarks>
/// Los números son explícitos: los dos procesos han de coincidir en ellos.
/// </remarks>
public enum TipoDeMensaje : byte
{
    /// <summary>
    /// Numbering starts at 1, so a zero byte matches no type.
    /// </summary>
    Estado = 1,
    Fotograma = 2,
    Comando = 3,
    Registro = 4,
    FotoTomada = 5,
    LineaDeRegistro = 6,
    Disparado = 7
}
