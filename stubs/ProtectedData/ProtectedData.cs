// Stand-in for Windows' user data protection (DPAPI, package System.Security.Cryptography.ProtectedData)
// on systems other than Windows. Same API as the calls of TorvoTec.Cuenta: Protect/Unprotect with
// DataProtectionScope.CurrentUser. The data is encrypted for real (AES-GCM) with a 256-bit key kept in a
// file that only the user can read; the entropy is authenticated with it, so data written with another
// entropy, another key or changed on disk does not unprotect (CryptographicException, as with DPAPI).
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
}

public static class ProtectedData
{
    private const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly Lazy<byte[]> UserKey = new(LoadOrCreateKey);

    /// <summary>Where the user's key lives (on Linux, ~/.config/TorvoTec/protected-data.key).</summary>
    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "TorvoTec", "protected-data.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        byte[] result = new byte[1 + NonceSize + TagSize + userData.Length];
        result[0] = Version;
        Span<byte> nonce = result.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey.Value, TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(1 + NonceSize + TagSize), result.AsSpan(1 + NonceSize, TagSize),
            optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != Version)
            throw new CryptographicException("The data is not protected data of this user.");
        byte[] result = new byte[encryptedData.Length - 1 - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(1 + NonceSize + TagSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize), result, optionalEntropy);
        return result;
    }

    private static byte[] LoadOrCreateKey()
    {
        string path = KeyPath;
        if (!File.Exists(path))
        {
            // Written whole beside it, then moved into place: two processes starting at once keep one key.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temporary, options))
                stream.Write(RandomNumberGenerator.GetBytes(32));
            try
            {
                File.Move(temporary, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                File.Delete(temporary);
            }
        }
        byte[] key = File.ReadAllBytes(path);
        return key.Length == 32
            ? key
            : throw new CryptographicException("The key file of the protected data is not valid: " + path);
    }
}
