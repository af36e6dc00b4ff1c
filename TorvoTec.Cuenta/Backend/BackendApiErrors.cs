/*
 * Defines fixed Error values for transport-level failures of the backend client: offline,
 * unavailable service, unexpected or incompatible responses, expired session and an oversized
 * download. Each pairs a dotted code under the BackendApi prefix with a Spanish message text.
 */
using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.Backend;

/// <summary>
/// Stable business-neutral client transport errors.
/// </summary>
internal static class BackendApiErrors
{
    public static readonly Error Offline = new("BackendApi.Offline", "No hay conexión a internet.");
    public static readonly Error Unavailable = new("BackendApi.Unavailable", "El servicio de cuentas no está disponible ahora mismo. Inténtalo de nuevo en un momento.");
    public static readonly Error InvalidResponse = new("BackendApi.InvalidResponse", "El servicio de cuentas ha respondido algo inesperado.");
    /// <summary>
    /// Kept apart from InvalidResponse because its message asks the user to update the program,
    /// while InvalidResponse only reports an unexpected answer.
    /// </summary>
    public static readonly Error IncompatibleResponse = new("BackendApi.IncompatibleResponse", "Esta versión no es compatible con el servicio de cuentas. Actualiza el programa.");
    public static readonly Error SessionExpired = new("BackendApi.SessionExpired", "La sesión ha caducado. Vuelve a iniciar sesión.");
    public static readonly Error DownloadTooLarge = new("BackendApi.DownloadTooLarge", "El archivo que devolvió el servidor es demasiado grande.");
}
