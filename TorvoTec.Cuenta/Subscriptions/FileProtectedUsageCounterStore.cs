/*
 * Keeps one protected file per user id holding a non-negative count. Write stores the count as
 * invariant-culture text, protected with per-user entropy, through AtomicFile. Read reverses those
 * steps and returns null on I/O, access, cryptographic or parse failure.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.Subscriptions;

/// <summary>Persistencia cifrada para poder borrar un titular sin borrar el archivo compartido.</summary>
internal sealed class FileProtectedUsageCounterStore(string usageDirectory)
{
    private const string EntropyPrefix = "TorvoTec.FinalizedOutputs.v1|";

    public int? Read(Guid userId)
    {
        try
        {
            var path = GetPath(userId);
            if (!File.Exists(path)) return null;
            var bytes = UserDataProtection.Unprotect(File.ReadAllBytes(path), Entropy(userId));
            // NumberStyles.None accepts only digits, so a sign, spaces or a value above
            // int.MaxValue fails the parse and gives null.
            return int.TryParse(Encoding.UTF8.GetString(bytes), NumberStyles.None,
                CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or CryptographicException)
        {
            return null;
        }
    }

    public void Write(Guid userId, int count)
    {
        // A negative count is clamped to zero (for example, -3 is stored as "0"), so every written
        // value parses back under Read's digits-only rule.
        var bytes = Encoding.UTF8.GetBytes(Math.Max(0, count)
            .ToString(CultureInfo.InvariantCulture));
        AtomicFile.WriteAllBytes(GetPath(userId),
            UserDataProtection.Protect(bytes, Entropy(userId)));
    }

    public bool Exists(Guid userId) => File.Exists(GetPath(userId));

    internal string GetPath(Guid userId)
    {
        // The file name is the 64-character hex SHA-256 of "usage|" plus the id's 32 hex digits,
        // so the id itself never shows in the directory.
        var key = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes("usage|" + userId.ToString("N"))));
        return Path.Combine(usageDirectory, key + ".bin");
    }

    private static byte[] Entropy(Guid userId) =>
        Encoding.UTF8.GetBytes(EntropyPrefix + userId.ToString("N"));
}
