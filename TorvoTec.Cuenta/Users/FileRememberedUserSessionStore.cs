/*
 * Saves one RememberedUserSession as JSON at a fixed path and loads it back. The backend id and
 * both tokens pass through UserDataProtection on the way in and out, while UserId and the expiry
 * time are stored as they are. A missing file, an empty UserId, or an IO, access or JSON error on
 * read all give null, so callers cannot tell a failure from having no saved session. Writes go
 * through AtomicFile, and ClearAsync deletes the file.
 */
using System.Text.Json;
using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.Users;

internal sealed class FileRememberedUserSessionStore
{
    private readonly string filePath;

    public FileRememberedUserSessionStore(string filePath)
    {
        this.filePath = filePath;
    }

    public async Task<RememberedUserSession?> GetRememberedSessionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            await using var stream = File.OpenRead(filePath);
            // Cancellation is not in the catch filter, so it reaches the caller.
            var session = await JsonSerializer.DeserializeAsync<RememberedSession>(stream, cancellationToken: cancellationToken);
            if (session is null || session.UserId == Guid.Empty)
            {
                return null;
            }

            return new RememberedUserSession(
                session.UserId,
                Unprotect(session.BackendUserId),
                Unprotect(session.AccessToken),
                Unprotect(session.RefreshToken),
                session.AccessTokenExpiresAtUtc);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public Task RememberAsync(RememberedUserSession session, CancellationToken cancellationToken = default)
    {
        // Protect stores whitespace-only values as null, so a saved "" comes back as null.
        return WriteAsync(new RememberedSession(
            session.UserId,
            Protect(session.BackendUserId),
            Protect(session.AccessToken),
            Protect(session.RefreshToken),
            session.AccessTokenExpiresAtUtc), cancellationToken);
    }

    private Task WriteAsync(RememberedSession session, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(session);
        return AtomicFile.WriteAllBytesAsync(filePath, bytes, cancellationToken);
    }

    /// <summary>
    /// The delete runs synchronously. IO and access errors are ignored, so the file may still exist
    /// afterwards.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return Task.CompletedTask;
    }

    private static string? Protect(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : UserDataProtection.ProtectToBase64(value);
    }

    private static string? Unprotect(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : UserDataProtection.TryUnprotectFromBase64(value);
    }

    /// <summary>
    /// This is the on-disk shape, and its string fields hold protected Base64 text instead of the
    /// plain values.
    /// </summary>
    private sealed record RememberedSession(
        Guid UserId,
        string? BackendUserId = null,
        string? AccessToken = null,
        string? RefreshToken = null,
        DateTimeOffset? AccessTokenExpiresAtUtc = null);
}
