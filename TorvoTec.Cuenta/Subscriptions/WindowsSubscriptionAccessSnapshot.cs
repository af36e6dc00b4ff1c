/*
 * Fetches, caches and applies the Windows subscription state for the current user, and writes the
 * resulting plan into the shared AccountUserContext on every path except ApplyCachedAsync's
 * no-user return. ApplyCachedAsync uses only the cache. GetOrRefreshAsync returns a usable cached
 * snapshot unless forced; otherwise it enters a one-at-a-time gate, re-reads the cache, calls the
 * backend, parses the reply, saves it and then applies it. On any failure it falls back to the
 * cached snapshot if still usable, else to "free". Parse accepts several JSON shapes: wrapped
 * payloads, alternative property names and boolean or string flags.
 */
using System.Text;
using System.Text.Json;
using TorvoTec.Cuenta.Backend;
using TorvoTec.Cuenta.Common;
using TorvoTec.Cuenta.Users;

namespace TorvoTec.Cuenta.Subscriptions;

internal sealed record WindowsSubscriptionAccessSnapshot(
    string Product,
    bool Active,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset RevalidateAfterUtc,
    DateTimeOffset VerifiedAtUtc,
    DateTimeOffset ServerUtc)
{
    /// <summary>
    /// Only Active decides the plan: true maps to "pro" and false to "free".
    /// </summary>
    public string PlanId => this.Active ? "pro" : "free";
}

internal sealed class WindowsSubscriptionAccessService
{
    private const string ProductId = "torvotec_windows";
    /// <summary>
    /// This is the same grace period that UserSubscriptionService checks, so a snapshot cannot stay
    /// usable here longer than that service would trust it.
    /// </summary>
    private static readonly TimeSpan MaxOfflineWindow = SubscriptionVerificationPolicy.OfflineGracePeriod;
    /// <summary>
    /// Used when the response carries no revalidation date.
    /// </summary>
    private static readonly TimeSpan DefaultRevalidateWindow = TimeSpan.FromHours(6);

    private readonly IBackendApiClient backendApiClient;
    private readonly AccountUserContext currentUserContext;
    private readonly FileWindowsSubscriptionAccessCache accessCache;
    private readonly Func<DateTimeOffset> utcNow;
    /// <summary>
    /// A count of 1 means only one refresh per service instance talks to the backend at a time.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);

    public WindowsSubscriptionAccessService(
        IBackendApiClient backendApiClient,
        AccountUserContext currentUserContext,
        FileWindowsSubscriptionAccessCache accessCache,
        Func<DateTimeOffset> utcNow)
    {
        this.backendApiClient = backendApiClient;
        this.currentUserContext = currentUserContext;
        this.accessCache = accessCache;
        this.utcNow = utcNow;
    }

    /// <summary>
    /// Never contacts the backend. Returns null without touching the context when there is no user.
    /// Returns null after applying "free" when the cache is empty or unusable.
    /// </summary>
    public async Task<WindowsSubscriptionAccessSnapshot?> ApplyCachedAsync(CancellationToken cancellationToken = default)
    {
        if (!this.currentUserContext.HasUser)
        {
            return null;
        }

        var cached = await this.accessCache.GetAsync(this.currentUserContext.UserId!, cancellationToken).ConfigureAwait(false);
        if (cached is not null && this.IsUsable(cached))
        {
            this.Apply(cached);
            return cached;
        }

        this.ApplyFreeFallback(cached);
        return null;
    }

    public async Task<Result<WindowsSubscriptionAccessSnapshot>> GetOrRefreshAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // Fast path that reads the cache without entering the gate.
        var cached = await this.accessCache.GetAsync(this.currentUserContext.UserId!, cancellationToken).ConfigureAwait(false);
        if (!forceRefresh && cached is not null && this.IsUsable(cached))
        {
            this.Apply(cached);
            return Result<WindowsSubscriptionAccessSnapshot>.Success(cached);
        }

        await this.refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-read after acquiring the gate, because a caller that held it may already have
            // saved a fresh snapshot, and using that avoids a second backend call. With
            // forceRefresh the backend is always called.
            cached = await this.accessCache.GetAsync(this.currentUserContext.UserId!, cancellationToken).ConfigureAwait(false);
            if (!forceRefresh && cached is not null && this.IsUsable(cached))
            {
                this.Apply(cached);
                return Result<WindowsSubscriptionAccessSnapshot>.Success(cached);
            }

            var response = await this.backendApiClient.GetJsonAsync("account/subscription", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccess)
            {
                this.ApplyCachedOrFree(cached);
                // The backend's own error is kept when present; RevalidationRequired is used only
                // if it gave none.
                return Result<WindowsSubscriptionAccessSnapshot>.Failure(response.Error ?? WindowsSubscriptionAccessErrors.RevalidationRequired);
            }

            if (response.Payload.ValueKind == JsonValueKind.Undefined)
            {
                this.ApplyCachedOrFree(cached);
                return Result<WindowsSubscriptionAccessSnapshot>.Failure(WindowsSubscriptionAccessErrors.InvalidResponse);
            }

            var snapshot = this.Parse(response.Payload, response.ServerDateUtc);
            if (snapshot is null)
            {
                this.ApplyCachedOrFree(cached);
                return Result<WindowsSubscriptionAccessSnapshot>.Failure(WindowsSubscriptionAccessErrors.InvalidResponse);
            }

            // Saved before it is applied. If SaveAsync throws, the context is left unchanged and
            // the finally block still releases the gate.
            await this.accessCache.SaveAsync(this.currentUserContext.UserId!, snapshot, cancellationToken).ConfigureAwait(false);
            this.Apply(snapshot);
            return Result<WindowsSubscriptionAccessSnapshot>.Success(snapshot);
        }
        finally
        {
            // Releasing in finally means an exception or cancellation after WaitAsync cannot leave
            // later refreshes blocked.
            this.refreshGate.Release();
        }
    }

    /// <summary>
    /// Requires a matching product and a clock no further behind the stored server and verification
    /// times than the tolerance. The snapshot must also be unexpired (a null expiry skips this
    /// check), within the offline window since verification, and not past its revalidation time.
    /// </summary>
    private bool IsUsable(WindowsSubscriptionAccessSnapshot snapshot)
    {
        if (!string.Equals(snapshot.Product, ProductId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var now = this.utcNow();
        var rollbackTolerance = SubscriptionVerificationPolicy.ClockRollbackTolerance;
        if (now + rollbackTolerance < snapshot.ServerUtc
            || now + rollbackTolerance < snapshot.VerifiedAtUtc)
        {
            return false;
        }

        if (snapshot.ExpiresAtUtc is { } expiresAt && now > expiresAt)
        {
            return false;
        }

        if (now > snapshot.VerifiedAtUtc + MaxOfflineWindow)
        {
            return false;
        }

        // The bound is inclusive: a snapshot whose RevalidateAfterUtc equals now is still usable.
        return now <= snapshot.RevalidateAfterUtc;
    }

    private void ApplyCachedOrFree(WindowsSubscriptionAccessSnapshot? cached)
    {
        if (cached is not null && this.IsUsable(cached))
        {
            this.Apply(cached);
            return;
        }

        this.ApplyFreeFallback(cached);
    }

    /// <summary>
    /// With a cached snapshot, its timestamps are kept and only the plan is forced to "free"; with
    /// none, only the plan id is passed.
    /// </summary>
    private void ApplyFreeFallback(WindowsSubscriptionAccessSnapshot? cached)
    {
        if (cached is null)
        {
            this.currentUserContext.UpdateSubscription("free");
            return;
        }

        this.currentUserContext.UpdateSubscription(
            "free",
            cached.ExpiresAtUtc,
            cached.VerifiedAtUtc,
            cached.ServerUtc,
            cached.RevalidateAfterUtc);
    }

    private void Apply(WindowsSubscriptionAccessSnapshot snapshot)
    {
        this.currentUserContext.UpdateSubscription(
            snapshot.PlanId,
            snapshot.ExpiresAtUtc,
            snapshot.VerifiedAtUtc,
            snapshot.ServerUtc,
            snapshot.RevalidateAfterUtc);
    }

    /// <summary>
    /// A product that is present but different rejects the payload, while a missing product is
    /// accepted. VerifiedAtUtc is the local time of parsing, and ServerUtc falls back to it when
    /// the response has no server date.
    /// </summary>
    private WindowsSubscriptionAccessSnapshot? Parse(JsonElement root, DateTimeOffset? serverDateUtc)
    {
        var payload = Unwrap(root);
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var product = ReadString(payload, "product", "productId");
        if (product is not null && !string.Equals(product, ProductId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The first of active, hasAccess and isActive that reads as a boolean wins. If none does,
        // status or state decides: "active" or "trialing" is true, any other text is false, and no
        // status makes the payload invalid.
        if (!ReadBoolean(payload, "active", out var active)
            && !ReadBoolean(payload, "hasAccess", out active)
            && !ReadBoolean(payload, "isActive", out active))
        {
            var status = ReadString(payload, "status", "state");
            if (status is null)
            {
                return null;
            }

            active = status.Equals("active", StringComparison.OrdinalIgnoreCase)
                || status.Equals("trialing", StringComparison.OrdinalIgnoreCase);
        }

        var now = this.utcNow();
        var revalidateAfter = ReadDate(payload, "revalidateAfter", "revalidateAfterUtc") ?? now + DefaultRevalidateWindow;
        // A server date further out than the offline window is pulled back to now plus that
        // window, so the reply cannot extend cache use beyond it.
        if (revalidateAfter > now + MaxOfflineWindow)
        {
            revalidateAfter = now + MaxOfflineWindow;
        }

        return new WindowsSubscriptionAccessSnapshot(
            ProductId,
            active,
            ReadDate(payload, "expiresAt", "expiresAtUtc"),
            revalidateAfter,
            now,
            serverDateUtc ?? now);
    }

    /// <summary>
    /// Stops at any object holding active or product. Otherwise it descends into the first
    /// object-valued wrapper among data, access, result and subscription, recursively; for example,
    /// {"data":{"subscription":{"active":true}}} returns the innermost object.
    /// </summary>
    private static JsonElement Unwrap(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || root.TryGetProperty("active", out _) || root.TryGetProperty("product", out _))
        {
            return root;
        }

        foreach (var propertyName in new[] { "data", "access", "result", "subscription" })
        {
            if (root.TryGetProperty(propertyName, out var child) && child.ValueKind == JsonValueKind.Object)
            {
                return Unwrap(child);
            }
        }

        return root;
    }

    /// <summary>
    /// Returns the value of the first listed name that holds a non-blank string; numbers and other
    /// kinds are skipped.
    /// </summary>
    private static string? ReadString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString()))
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts JSON true/false, or a string that bool.TryParse reads, which is case-insensitive.
    /// Numbers such as 1 return false and leave value false.
    /// </summary>
    private static bool ReadBoolean(JsonElement root, string name, out bool value)
    {
        value = false;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var item))
        {
            return false;
        }

        if (item.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = item.GetBoolean();
            return true;
        }

        if (item.ValueKind == JsonValueKind.String && bool.TryParse(item.GetString(), out var parsed))
        {
            value = parsed;
            return true;
        }

        return false;
    }

    private static DateTimeOffset? ReadDate(JsonElement root, params string[] names)
    {
        // A missing name gives TryParse a null string, which fails and yields null.
        // AssumeUniversal reads a date without an offset as UTC.
        return DateTimeOffset.TryParse(ReadString(root, names), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }
}
