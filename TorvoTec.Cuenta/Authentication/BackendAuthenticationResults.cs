using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.Authentication;

/// <summary>La cuenta y los tokens que devuelve el inicio de sesión.</summary>
internal sealed record BackendLoginResult(
    string BackendUserId,
    string DisplayName,
    string Email,
    int? Role,
    string? AccessToken,
    string? RefreshToken,
    int? ExpiresInSeconds);

/// <summary>Los tokens nuevos que devuelve la renovación del token de acceso.</summary>
internal sealed record BackendTokenRefreshResult(
    string? AccessToken,
    string? RefreshToken,
    string? BackendUserId,
    int? ExpiresInSeconds);

/// <summary>La cuenta a la que pertenece un código de recuperación de contraseña.</summary>
internal sealed record BackendPasswordResetVerificationResult(string Email);

/// <summary>
/// Errores de alta, inicio de sesión y recuperación de contraseña.
/// </summary>
internal static class BackendAuthenticationErrors
{
    /// <summary>
    /// Codes are matched as literal strings in ServicioDeCuenta.Traducir, which shows its own
    /// localized text for each of these. The Message here is only seen when a code no longer
    /// matches, so renaming a code also needs the matching case changed there.
    /// </summary>
    public static readonly Error InvalidCredentials = new("BackendAuth.InvalidCredentials", "El correo o la contraseña no son correctos.");
    public static readonly Error Unavailable = new("BackendAuth.Unavailable", "El servicio de cuentas no está disponible ahora mismo. Inténtalo de nuevo en un momento.");
    public static readonly Error IncompatibleResponse = new("BackendAuth.IncompatibleResponse", "Esta versión no es compatible con el servicio de cuentas. Actualiza el programa.");
    public static readonly Error UnexpectedResponse = new("BackendAuth.UnexpectedResponse", "El servicio de cuentas ha respondido algo inesperado.");
    /// <summary>
    /// Offline and Unavailable share their translated text with the BackendApi errors of the same
    /// name, so both sources read the same to the user.
    /// </summary>
    public static readonly Error Offline = new("BackendAuth.Offline", "No hay conexión a internet.");
    public static readonly Error EmailAlreadyRegistered = new("BackendAuth.EmailAlreadyRegistered", "Ya hay una cuenta con ese correo.");
    public static readonly Error InvalidDistributorCode = new("BackendAuth.InvalidDistributorCode", "El código de distribuidor no es válido.");
    public static readonly Error InvalidRegistration = new("BackendAuth.InvalidRegistration", "Los datos del alta no son válidos.");
    public static readonly Error RecoveryRateLimitExceeded = new("BackendAuth.RecoveryRateLimitExceeded", "Demasiadas solicitudes de recuperación. Prueba otra vez más tarde.");
    public static readonly Error InvalidRecoveryEmail = new("BackendAuth.InvalidRecoveryEmail", "No se puede recuperar la contraseña de ese correo.");
    public static readonly Error InvalidResetCode = new("BackendAuth.InvalidResetCode", "El código de recuperación no es válido o ha caducado.");
    public static readonly Error InvalidNewPassword = new("BackendAuth.InvalidNewPassword", "La contraseña nueva no es válida.");
}
