/*
 * Decides cancellation: during capture only while recording, during processing only without AI,
 * and in any other state always; camera loss cancels except during AI processing.
 */
namespace TorvoTec.Core.Sesiones;

public static class SessionCancelRules
{
    public static bool CanCancel(EstadoSesion state, bool recording, bool usesAi) => state switch
    {
        EstadoSesion.Capturando => recording,
        EstadoSesion.Procesando => !usesAi,
        _ => true,
    };

    public static bool CameraLossCancels(EstadoSesion state, bool usesAi) =>
        !(state == EstadoSesion.Procesando && usesAi);
}
