using TorvoTec.Cuenta.Common;

namespace TorvoTec.App;

/// <summary>
///     Las contraseñas que se guardan en los ajustes (la del WCM, la del Wi-Fi del evento), cifradas
///     para el usuario de Windows con la misma protección de datos que usa la cuenta.
/// </summary>
public static class Secreto
{
    /// <summary>El texto cifrado, en Base64, listo para guardarse.</summary>
    public static string Proteger(string texto) => UserDataProtection.ProtectToBase64(texto);

    /// <summary>El texto de vuelta; null si no hay nada guardado o no se puede descifrar (otro usuario, otro equipo).</summary>
    public static string? Desproteger(string? cifrado) =>
        string.IsNullOrEmpty(cifrado) ? null : UserDataProtection.TryUnprotectFromBase64(cifrado);
}
