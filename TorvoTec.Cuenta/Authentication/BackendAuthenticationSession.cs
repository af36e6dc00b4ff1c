/*
 * Holds the backend user id and token pair in memory, as filled by a fresh login, by restored
 * values or by a token refresh, and emptied again by Clear. Expiry times are reckoned against an
 * injectable clock that defaults to the system UTC time.
 */
namespace TorvoTec.Cuenta.Authentication;

internal sealed class BackendAuthenticationSession
{
    private readonly Func<DateTimeOffset> utcNow;

    public BackendAuthenticationSession(Func<DateTimeOffset>? utcNow = null)
    {
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(BackendUserId);

    public string? AccessToken { get; private set; }

    public string? RefreshToken { get; private set; }

    public string? BackendUserId { get; private set; }

    public DateTimeOffset? AccessTokenExpiresAtUtc { get; private set; }

    public bool IsAccessTokenRefreshDue
    {
        get
        {
            if (AccessTokenExpiresAtUtc == null)
            {
                return true;
            }

            // Refresh counts as due 60 seconds early: with expiry 12:00:30 and now 11:59:45, the
            // limit 12:00:45 is past expiry, so this returns true.
            return AccessTokenExpiresAtUtc.Value <= utcNow().AddSeconds(60);
        }
    }

    public void Set(BackendLoginResult login)
    {
        BackendUserId = login.BackendUserId;
        AccessToken = login.AccessToken;
        RefreshToken = login.RefreshToken;
        // A missing lifetime defaults to 3600 seconds.
        AccessTokenExpiresAtUtc = utcNow().AddSeconds(login.ExpiresInSeconds ?? 3600);
    }

    public void Restore(
        string backendUserId,
        string accessToken,
        string refreshToken,
        DateTimeOffset? expiresAtUtc)
    {
        BackendUserId = backendUserId;
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        // Without a stored expiry the token counts as expired at once, so IsAccessTokenRefreshDue
        // returns true.
        AccessTokenExpiresAtUtc = expiresAtUtc ?? utcNow();
    }

    public void UpdateTokens(BackendTokenRefreshResult refresh)
    {
        AccessToken = refresh.AccessToken;
        RefreshToken = refresh.RefreshToken;
        // A blank id from the refresh keeps the current user, so IsAuthenticated does not change.
        if (!string.IsNullOrWhiteSpace(refresh.BackendUserId))
        {
            BackendUserId = refresh.BackendUserId;
        }

        AccessTokenExpiresAtUtc = utcNow().AddSeconds(refresh.ExpiresInSeconds ?? 3600);
    }

    public void Clear()
    {
        BackendUserId = null;
        AccessToken = null;
        RefreshToken = null;
        AccessTokenExpiresAtUtc = null;
    }
}
