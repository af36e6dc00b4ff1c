/*
 * Holds the signed-in account's identity and subscription state in memory. SetCurrentUser and
 * ClearCurrentUser both reset the subscription to the "free" plan with every date cleared, so any
 * real plan must be applied with UpdateSubscription afterwards. UpdateIdentity changes only the
 * fields it is given. DeriveLocalUserId turns a remote key into a repeatable Guid.
 * RememberedUserSession is the record of credentials that is kept between runs.
 */
using System.Security.Cryptography;
using System.Text;
using TorvoTec.Cuenta.Subscriptions;

namespace TorvoTec.Cuenta.Users;

internal sealed class AccountUserContext
{
    public static readonly Guid GuestUserId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    public Guid UserId { get; private set; }

    public string BackendUserId { get; private set; } = string.Empty;

    public string DisplayName { get; private set; } = string.Empty;

    public string LoginIdentifier { get; private set; } = string.Empty;

    public string SubscriptionPlanId { get; private set; } = "free";

    public DateTimeOffset? SubscriptionExpiresAtUtc { get; private set; }

    public DateTimeOffset? SubscriptionLastVerifiedAtUtc { get; private set; }

    public DateTimeOffset? SubscriptionLastKnownServerUtc { get; private set; }

    public DateTimeOffset? SubscriptionRevalidateAfterUtc { get; private set; }

    /// <summary>
    /// This is true for any non-empty Guid, GuestUserId included.
    /// </summary>
    public bool HasUser => UserId != Guid.Empty;

    public void SetCurrentUser(Guid userId, string backendUserId, string displayName, string loginIdentifier)
    {
        UserId = userId;
        BackendUserId = backendUserId;
        DisplayName = displayName;
        LoginIdentifier = NormalizeLoginIdentifier(loginIdentifier);
        // A new user never inherits the previous user's plan or verification times.
        UpdateSubscription("free", null, null, null, null);
    }

    /// <summary>
    /// A null or whitespace argument leaves the current value in place, so callers can update just
    /// one field.
    /// </summary>
    public void UpdateIdentity(string? displayName, string? loginIdentifier)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            DisplayName = displayName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(loginIdentifier))
        {
            LoginIdentifier = NormalizeLoginIdentifier(loginIdentifier);
        }
    }

    /// <summary>
    /// All five subscription fields are replaced together. Any date the caller leaves out becomes
    /// null rather than keeping its old value.
    /// </summary>
    public void UpdateSubscription(
        string? planId,
        DateTimeOffset? expiresAtUtc = default,
        DateTimeOffset? verifiedAtUtc = default,
        DateTimeOffset? serverUtc = default,
        DateTimeOffset? revalidateAfterUtc = default)
    {
        SubscriptionPlanId = SubscriptionVerificationPolicy.NormalizePlanId(planId);
        SubscriptionExpiresAtUtc = expiresAtUtc;
        SubscriptionLastVerifiedAtUtc = verifiedAtUtc;
        SubscriptionLastKnownServerUtc = serverUtc;
        SubscriptionRevalidateAfterUtc = revalidateAfterUtc;
    }

    public void ClearCurrentUser()
    {
        UserId = Guid.Empty;
        BackendUserId = string.Empty;
        DisplayName = string.Empty;
        LoginIdentifier = string.Empty;
        UpdateSubscription("free", null, null, null, null);
    }

    /// <summary>
    /// Null or whitespace input gives an empty string, which is also the value stored after
    /// ClearCurrentUser.
    /// </summary>
    public static string NormalizeLoginIdentifier(string? loginIdentifier)
    {
        return string.IsNullOrWhiteSpace(loginIdentifier)
            ? string.Empty
            : loginIdentifier.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Maps a remote account identifier to a stable local Guid.
    /// </summary>
    public static Guid DeriveLocalUserId(string remoteKey)
    {
        // The key is trimmed before the fixed prefix is added, so "abc" and " abc " give the same
        // Guid. Case is not folded, so "ABC" gives a different one.
        var inputBytes = Encoding.UTF8.GetBytes("valvinor:" + remoteKey.Trim());
        var hash = SHA256.HashData(inputBytes);
        // The first 16 of the 32 SHA-256 bytes fill the Guid, so the same key always maps to the
        // same id.
        return new Guid(hash[..16]);
    }
}

internal sealed record RememberedUserSession(
    Guid UserId,
    string? BackendUserId = null,
    string? AccessToken = null,
    string? RefreshToken = null,
    DateTimeOffset? AccessTokenExpiresAtUtc = null)
{
    /// <summary>
    /// This needs a backend id plus at least one of the two tokens. The expiry time is not checked.
    /// </summary>
    public bool HasBackendCredentials =>
        !string.IsNullOrWhiteSpace(BackendUserId) &&
        (!string.IsNullOrWhiteSpace(AccessToken) || !string.IsNullOrWhiteSpace(RefreshToken));
}
