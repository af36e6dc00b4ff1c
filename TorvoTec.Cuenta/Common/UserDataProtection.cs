/*
 * Wraps per-user DPAPI encryption, adding a Base64 string form for storing protected text.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorvoTec.Cuenta.Common;

/// <summary>
/// Shared CurrentUser DPAPI for user-owned client tokens and settings.
/// Callers supply their own entropy when migration compatibility requires it.
/// </summary>
internal static class UserDataProtection
{
    public static byte[] Protect(byte[] data, byte[]? entropy = null) =>
        ProtectedData.Protect(
            data,
            entropy,
            DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] protectedData, byte[]? entropy = null) =>
        ProtectedData.Unprotect(
            protectedData,
            entropy,
            DataProtectionScope.CurrentUser);

    /// <summary>
    /// Text is UTF-8 encoded before encryption; the same entropy must later be passed to
    /// TryUnprotectFromBase64 or decryption fails.
    /// </summary>
    public static string ProtectToBase64(string value, byte[]? entropy = null) =>
        Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value), entropy));

    /// <summary>
    /// Returns null when the input is not valid Base64 or cannot be decrypted, for example with
    /// different entropy or under another Windows user; other exceptions still propagate.
    /// </summary>
    public static string? TryUnprotectFromBase64(string value, byte[]? entropy = null)
    {
        try
        {
            return Encoding.UTF8.GetString(
                Unprotect(Convert.FromBase64String(value), entropy));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
