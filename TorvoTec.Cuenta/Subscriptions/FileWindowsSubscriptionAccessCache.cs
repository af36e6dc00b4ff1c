/*
 * Stores one protected JSON snapshot per user id and reads it back. SaveAsync serializes with the
 * web defaults, protects the bytes with entropy tied to the id, and writes through AtomicFile.
 * GetAsync first removes any older plain .json file for the same id, then reverses those steps.
 * Any read, decrypt or deserialize failure yields null, as if nothing were cached, while a failure
 * while saving reaches the caller.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.Subscriptions;

/// <summary>Caché cifrada con DPAPI para poder borrar un titular sin tocar los de los demás.</summary>
internal sealed class FileWindowsSubscriptionAccessCache(string cacheDirectory)
{
    /// <summary>
    /// This prefix differs from the usage counter's, so the two stores never share entropy for the
    /// same user id.
    /// </summary>
    private const string EntropyPrefix = "TorvoTec.SubscriptionAccess.v2|";

    public async Task<WindowsSubscriptionAccessSnapshot?> GetAsync(
        Guid userId, CancellationToken cancellationToken = default)
    {
        // This runs before every read, so a plain file left behind is retried on each call until
        // it can be deleted.
        DeleteLegacyPlainCache(userId);
        try
        {
            var path = GetPath(userId);
            if (!File.Exists(path)) return null;
            var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            var bytes = UserDataProtection.Unprotect(protectedBytes, Entropy(userId));
            // If the file holds the JSON literal null, the result is also null, the same as a
            // missing file.
            return JsonSerializer.Deserialize<WindowsSubscriptionAccessSnapshot>(
                bytes, JsonSerializerOptions.Web);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or CryptographicException or JsonException
                                   or NotSupportedException)
        {
            return null;
        }
    }

    public async Task SaveAsync(Guid userId, WindowsSubscriptionAccessSnapshot snapshot,
                                CancellationToken cancellationToken = default)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonSerializerOptions.Web);
        // Serialization exceptions are not caught here, so a snapshot that cannot be written
        // leaves the existing file in place.
        await AtomicFile.WriteAllBytesAsync(GetPath(userId),
            UserDataProtection.Protect(bytes, Entropy(userId)),
            cancellationToken).ConfigureAwait(false);
    }

    public bool Exists(Guid userId) => File.Exists(GetPath(userId));

    internal string GetPath(Guid userId) => Path.Combine(cacheDirectory, FileKey(userId) + ".bin");

    private static byte[] Entropy(Guid userId) =>
        Encoding.UTF8.GetBytes(EntropyPrefix + userId.ToString("N"));

    private void DeleteLegacyPlainCache(Guid userId)
    {
        try
        {
            var path = Path.Combine(cacheDirectory, FileKey(userId) + ".json");
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Si no puede borrarse ahora, el intento se repite en la próxima lectura.
        }
    }

    /// <summary>
    /// The id is hashed with no prefix, and the extension alone tells the current .bin file from
    /// the legacy .json one.
    /// </summary>
    private static string FileKey(Guid userId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId.ToString("N"))));
}
