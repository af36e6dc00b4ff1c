/*
 * Loads the signed-in account's profile and subscription details from the backend and keeps the
 * last result both in memory and in a per-user JSON file. GetAsync reads the profile endpoint
 * first and overlays whatever the subscription endpoint returns. When that overlay is missing, it
 * borrows plan and pricing fields from the cached snapshot before storing the merged result. The
 * in-memory cache is tied to the user key from currentUserId and is reloaded from disk whenever
 * that key changes. Plan lists are gathered by a recursive walk over the JSON that accepts many
 * field spellings and drops duplicate ids.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorvoTec.Cuenta.Backend;
using TorvoTec.Cuenta.Common;
using TorvoTec.Cuenta.Subscriptions;

namespace TorvoTec.Cuenta.Users;

internal sealed class ValvinorProfileService
{
    /// <summary>
    /// Web defaults give camelCase names that are matched without regard to case on read, so files
    /// written by WriteCachedSnapshot read back through ReadCachedSnapshot with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions CacheJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly IBackendApiClient apiClient;
    /// <summary>
    /// Called on every cache lookup rather than read once, so a change of signed-in user is seen on
    /// the next access.
    /// </summary>
    private readonly Func<Guid> currentUserId;
    /// <summary>
    /// Cache files go directly in this folder, one per user key.
    /// </summary>
    private readonly string cacheDirectory;
    private readonly object cacheGate;
    /// <summary>
    /// cachedSnapshot belongs to the key in cachedUserId; the two are only changed together, under
    /// cacheGate.
    /// </summary>
    private BackendProfileSnapshot? cachedSnapshot;
    private string? cachedUserId;

    public ValvinorProfileService(
        IBackendApiClient apiClient,
        Func<Guid> currentUserId,
        string cacheDirectory)
    {
        this.apiClient = apiClient;
        this.currentUserId = currentUserId;
        this.cacheDirectory = cacheDirectory;
        cacheGate = new object();
    }

    /// <summary>
    /// Returns the last known account snapshot for the authenticated user without
    /// crossing accounts when the active identity changes.
    /// </summary>
    public BackendProfileSnapshot? CachedSnapshot
    {
        get
        {
            lock (cacheGate)
            {
                // Loads the disk cache first if the active user key differs from cachedUserId, so
                // switching users yields that user's snapshot or null; with no user (empty key)
                // the current values are left as they are.
                EnsureCurrentUserCacheLoaded();
                return cachedSnapshot;
            }
        }
    }

    public async Task<Result<BackendProfileSnapshot>> GetAsync(CancellationToken cancellationToken = default)
    {
        // The key is taken before any request, so the result is stored under the user who was
        // active when the call began.
        string? cacheKey = CurrentCacheKey();
        Result<BackendApiResponse<JsonElement>> response = await apiClient.SendAsync<JsonElement>(
            new BackendApiRequest("snap/users/me?includeStorage=true"),
            cancellationToken).ConfigureAwait(false);

        // A client-level failure passes the client's own error through unchanged.
        if (response.IsFailure || response.Value is null)
        {
            return Result<BackendProfileSnapshot>.Failure(response.Error);
        }

        BackendApiResponse<JsonElement> value = response.Value;
        // A 401 status maps to SessionExpired; any other non-success status, or a success with an
        // empty or null body, maps to Unavailable.
        if (!value.IsSuccessStatusCode || value.Body.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return Result<BackendProfileSnapshot>.Failure(
                value.StatusCode == 401 ? BackendApiErrors.SessionExpired : BackendApiErrors.Unavailable);
        }

        string? userId = BackendJsonReader.GetString(value.Body, "id", "uid", "userId");
        string? email = BackendJsonReader.GetString(value.Body, "email", "login", "loginIdentifier");
        // Both an id and an email are required; if either is missing or blank, the body is
        // reported as an incompatible response.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(email))
        {
            return Result<BackendProfileSnapshot>.Failure(BackendApiErrors.IncompatibleResponse);
        }

        // The display name falls back to the part of the email before '@'. The snapshot starts
        // with no product, price or renewal data; those come only from the subscription endpoint
        // or from the cache below.
        BackendProfileSnapshot snapshot = new(
            userId,
            BackendJsonReader.GetString(value.Body, "name", "displayName") ?? email.Split('@')[0],
            email,
            SubscriptionPlanId(value.Body),
            ReadDate(value.Body, "expiresAt", "expiresAtUtc", "expirationDate", "expires_date"),
            DateTimeOffset.UtcNow,
            BackendJsonReader.GetString(value.Body, "subscriptionStatus", "status"),
            ParsePlans(value.Body),
            false,
            SubscriptionProductId: null,
            SubscriptionPriceAmount: null,
            SubscriptionPriceCurrency: null,
            SubscriptionRenewalCancelled: false);

        // A failed subscription call is not an error: the profile snapshot is still returned, with
        // the cache fallbacks applied.
        Result<BackendApiResponse<JsonElement>> subscriptionResponse = await apiClient.SendAsync<JsonElement>(
            new BackendApiRequest("snap/subscriptions/me"),
            cancellationToken).ConfigureAwait(false);
        if (subscriptionResponse.IsSuccess
            && subscriptionResponse.Value is { IsSuccessStatusCode: true, Body.ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } subscriptionValue)
        {
            JsonElement subscriptionRoot = subscriptionValue.Body;
            // Null means the subscription JSON could not be read, and the profile-only snapshot is
            // kept.
            BackendProfileSnapshot? updated = TryApplySubscriptionSnapshot(snapshot, subscriptionRoot);
            if (updated is not null)
            {
                snapshot = updated;
            }
        }

        // Without a subscription response, a cached snapshot with at least one plan supplies its
        // plans and its HasSubscriptionResponse flag. Its plan id, expiry and status also replace
        // the fresh ones, which are kept only where the cache holds null.
        if (!snapshot.HasSubscriptionResponse)
        {
            BackendProfileSnapshot? cached = CachedSnapshot;
            if (cached?.Plans is { Count: > 0 })
            {
                snapshot = snapshot with
                {
                    CurrentPlanId = cached.CurrentPlanId ?? snapshot.CurrentPlanId,
                    SubscriptionExpiresAtUtc = cached.SubscriptionExpiresAtUtc ?? snapshot.SubscriptionExpiresAtUtc,
                    SubscriptionStatus = cached.SubscriptionStatus ?? snapshot.SubscriptionStatus,
                    Plans = cached.Plans,
                    HasSubscriptionResponse = cached.HasSubscriptionResponse
                };
            }
        }

        // The block above may have copied HasSubscriptionResponse = true from the cache. In that
        // case this block does not run, and the cached product, price and renewal fields are not
        // copied.
        if (!snapshot.HasSubscriptionResponse)
        {
            BackendProfileSnapshot? cached = CachedSnapshot;
            if (cached?.SubscriptionProductId is not null)
            {
                snapshot = snapshot with
                {
                    SubscriptionProductId = cached.SubscriptionProductId,
                    SubscriptionPriceAmount = cached.SubscriptionPriceAmount,
                    SubscriptionPriceCurrency = cached.SubscriptionPriceCurrency,
                    SubscriptionRenewalCancelled = cached.SubscriptionRenewalCancelled
                };
            }
        }

        // Memory is updated under the lock before the disk write, so CachedSnapshot returns the
        // new snapshot even if the file write fails.
        lock (cacheGate)
        {
            cachedSnapshot = snapshot;
            cachedUserId = cacheKey;
        }

        WriteCachedSnapshot(snapshot, cacheKey);
        return Result<BackendProfileSnapshot>.Success(snapshot);
    }

    internal string GetCachePath(string userId)
    {
        // The file name is the uppercase hex SHA-256 of the trimmed id: 64 characters plus
        // ".json". Raw ids therefore never appear in file names, and any id maps to a valid name.
        string userHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId.Trim())));
        return Path.Combine(cacheDirectory, $"{userHash}.json");
    }

    /// <summary>
    /// Uses the same "N" GUID format as CurrentCacheKey (32 hex digits, no hyphens), so it checks
    /// the same file that GetAsync writes.
    /// </summary>
    public bool HasCache(Guid userId) =>
        File.Exists(GetCachePath(userId.ToString("N")));

    private void EnsureCurrentUserCacheLoaded()
    {
        string? currentUserId = CurrentCacheKey();
        // An empty key (no user) or the key already loaded skips the disk read.
        if (string.IsNullOrWhiteSpace(currentUserId) ||
            string.Equals(currentUserId, cachedUserId, StringComparison.Ordinal))
        {
            return;
        }

        cachedUserId = currentUserId;
        cachedSnapshot = ReadCachedSnapshot(currentUserId);
    }

    private BackendProfileSnapshot? ReadCachedSnapshot(string userId)
    {
        try
        {
            string path = GetCachePath(userId);
            // A missing file gives null. Read or parse failures of the listed kinds also give
            // null, so a bad file behaves like no cache.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<BackendProfileSnapshot>(File.ReadAllText(path), CacheJsonOptions)
                : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // A damaged cache never blocks the owner from using the account.
            return null;
        }
    }

    private void WriteCachedSnapshot(BackendProfileSnapshot snapshot, string? cacheKey)
    {
        // Skipped when there is no user key, so a snapshot fetched with no user is kept in memory
        // only.
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        try
        {
            string path = GetCachePath(cacheKey);
            string? directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            Directory.CreateDirectory(directory);
            // Writing to a ".tmp" file and then moving it over the target means a failure during
            // the write leaves the previous ".json" in place rather than a partial one.
            string temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(snapshot, CacheJsonOptions));
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Profile caching is an optimization; losing it must not hide live data.
        }
    }

    /// <summary>
    /// Guid.Empty maps to an empty string, which both EnsureCurrentUserCacheLoaded and
    /// WriteCachedSnapshot treat as no user.
    /// </summary>
    private string? CurrentCacheKey() =>
        currentUserId() == Guid.Empty ? string.Empty : currentUserId().ToString("N");


    private static BackendProfileSnapshot? TryApplySubscriptionSnapshot(
        BackendProfileSnapshot snapshot,
        JsonElement subscriptionJson)
    {
        try
        {
            // Plan id, expiry and status fall back to the profile values when absent. Plans and
            // the product, price, currency and cancellation fields come only from this JSON, so an
            // empty plan list here replaces the profile's list. The amount is parsed with
            // invariant culture, so "9.99" gives 9.99m and text that does not parse gives null.
            // Any string under unsubscribeDetectedAt marks renewal as cancelled.
            BackendProfileSnapshot updated = snapshot with
            {
                CurrentPlanId = SubscriptionPlanId(subscriptionJson) ?? snapshot.CurrentPlanId,
                SubscriptionExpiresAtUtc = ReadDate(subscriptionJson,
                    "expiresAt", "expiresAtUtc", "expirationDate", "expires_date") ?? snapshot.SubscriptionExpiresAtUtc,
                SubscriptionStatus = BackendJsonReader.GetString(subscriptionJson,
                    "subscriptionStatus", "status", "state") ?? snapshot.SubscriptionStatus,
                Plans = ParsePlans(subscriptionJson),
                HasSubscriptionResponse = true,
                SubscriptionProductId = BackendJsonReader.GetString(subscriptionJson, "productIdentifier"),
                SubscriptionPriceAmount = decimal.TryParse(
                    BackendJsonReader.GetString(subscriptionJson, "amount"),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out decimal priceAmount) ? priceAmount : null,
                SubscriptionPriceCurrency =
                    BackendJsonReader.GetString(subscriptionJson, "currency"),
                SubscriptionRenewalCancelled = BackendJsonReader.GetString(subscriptionJson, "unsubscribeDetectedAt") is not null
            };

            return updated;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
                or JsonException
                or FormatException
                or OverflowException)
        {
            // A malformed access summary must not erase trustworthy account
            // identity or the cached premium limits already in memory.
            return null;
        }
    }

    /// <summary>
    /// The same candidate names are applied to both the profile body and the subscription body.
    /// </summary>
    private static string? SubscriptionPlanId(JsonElement root) =>
        BackendJsonReader.GetString(
            root,
            "planId",
            "subscriptionPlanId",
            "productId",
            "productIdentifier",
            "entitlementId",
            "tier",
            "plan");

    private static IReadOnlyList<RemoteSubscriptionPlan> ParsePlans(JsonElement root)
    {
        List<RemoteSubscriptionPlan> plans = [];
        // Ids are compared ignoring case, so "Pro" and "pro" count as one plan. The one kept is
        // whichever the walk reaches first.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        CollectPlanArrays(root, plans, seen);

        return plans;
    }

    private static void CollectPlanArrays(
        JsonElement element,
        ICollection<RemoteSubscriptionPlan> plans,
        ISet<string> seen)
    {
        // Items of every array are tried as plans whatever the property name, and each item is
        // also walked for nested plans.
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                RemoteSubscriptionPlan? parsed = ParsePlan(item);
                if (parsed is not null && seen.Add(parsed.Id))
                {
                    plans.Add(parsed);
                }

                CollectPlanArrays(item, plans, seen);
            }

            return;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // An object that looks like a plan is taken itself, and its properties are still searched
        // for more plans.
        if (IsPlanObject(element))
        {
            RemoteSubscriptionPlan? resolved = ParsePlan(element);
            if (resolved is not null && seen.Add(resolved.Id))
            {
                plans.Add(resolved);
            }
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            // Named containers and named collections are parsed directly, without the IsPlanObject
            // test, so there an id alone is enough.
            if (property.Value.ValueKind == JsonValueKind.Object && IsPlanContainerName(property.Name))
            {
                RemoteSubscriptionPlan? parsed = ParsePlan(property.Value);
                if (parsed is not null && seen.Add(parsed.Id))
                {
                    plans.Add(parsed);
                }
            }

            if (property.Value.ValueKind == JsonValueKind.Array && IsPlanCollectionName(property.Name))
            {
                foreach (JsonElement item in property.Value.EnumerateArray())
                {
                    RemoteSubscriptionPlan? parsed = ParsePlan(item);
                    if (parsed is not null && seen.Add(parsed.Id))
                    {
                        plans.Add(parsed);
                    }
                }
            }

            // Every property value is walked again, so the same plan can be reached by several
            // paths; the seen set keeps it to one entry.
            CollectPlanArrays(property.Value, plans, seen);
        }
    }

    private static bool IsPlanCollectionName(string name) =>
        name.Equals("plans", StringComparison.OrdinalIgnoreCase)
        || name.Equals("offerings", StringComparison.OrdinalIgnoreCase)
        || name.Equals("packages", StringComparison.OrdinalIgnoreCase)
        || name.Equals("tiers", StringComparison.OrdinalIgnoreCase)
        || name.Equals("products", StringComparison.OrdinalIgnoreCase)
        || name.Equals("subscriptions", StringComparison.OrdinalIgnoreCase);

    private static bool IsPlanContainerName(string name) =>
        name.Equals("plan", StringComparison.OrdinalIgnoreCase)
        || name.Equals("currentPlan", StringComparison.OrdinalIgnoreCase)
        || name.Equals("planDetails", StringComparison.OrdinalIgnoreCase)
        || name.Equals("product", StringComparison.OrdinalIgnoreCase)
        || name.Equals("subscription", StringComparison.OrdinalIgnoreCase)
        || name.Equals("currentSubscription", StringComparison.OrdinalIgnoreCase);

    private static bool IsPlanObject(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        bool hasId = BackendJsonReader.GetDirectString(element, "planId", "productId", "identifier", "productIdentifier") is not null;
        bool hasPrice = BackendJsonReader.GetDirectString(element, "price", "displayPrice", "formattedPrice", "priceString", "amount") is not null;
        bool hasBenefits = BackendJsonReader.HasArray(element, "benefits", "features", "included", "entitlements");

        // The object needs one of id, price or benefits, plus one of name, summary or url. For
        // example, {"productId":"x","title":"Pro"} passes, while {"id":"x","name":"Pro"} fails
        // because a plain "id" is not among the names checked here.
        if (!hasId && !hasPrice && !hasBenefits)
        {
            return false;
        }

        bool hasDescription = BackendJsonReader.GetDirectString(element, "name", "title", "displayName") is not null;
        bool hasSummary = BackendJsonReader.GetDirectString(element, "description", "summary") is not null;
        bool hasUrl = BackendJsonReader.GetDirectString(element, "checkoutUrl", "purchaseUrl", "url") is not null;

        return hasDescription || hasSummary || hasUrl;
    }

    private static RemoteSubscriptionPlan? ParsePlan(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string? id = BackendJsonReader.GetDirectString(
            element,
            "id", "planId", "productId", "identifier", "productIdentifier");
        // An object without a non-blank id is not a plan, since the id is also the key for
        // deduplication.
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        string? name = BackendJsonReader.GetDirectString(element, "name", "title", "displayName");
        string? badge = BackendJsonReader.GetDirectString(element, "badge", "label", "tag");
        string? price = BackendJsonReader.GetDirectString(element, "price", "displayPrice", "formattedPrice", "priceString", "amount");
        string? description = BackendJsonReader.GetDirectString(element, "description", "summary");
        IReadOnlyList<string> benefits = ReadBenefits(element);
        var removesWatermark = BackendJsonReader.GetDirectBoolean(element, "removesWatermark", "watermarkFree", "noWatermark");
        var unlimited = BackendJsonReader.GetDirectBoolean(element, "unlimited", "hasUnlimitedFinalizedOutputs", "unlimitedFinalizedOutputs");
        string? checkoutUrl = BackendJsonReader.GetDirectString(element, "checkoutUrl", "purchaseUrl", "url");

        return new RemoteSubscriptionPlan(
            id,
            name,
            badge,
            price,
            description,
            benefits,
            removesWatermark,
            unlimited,
            checkoutUrl);
    }

    private static IReadOnlyList<string> ReadBenefits(JsonElement element) =>
        BackendJsonReader.GetStringArray(element, "benefits", "features", "included", "entitlements");

    private static DateTimeOffset? ReadDate(JsonElement root, params string[] names)
    {
        string? value = BackendJsonReader.GetString(root, names);
        // Text dates without an offset are taken as UTC because of AssumeUniversal.
        if (DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out DateTimeOffset date))
        {
            return date;
        }

        if (double.TryParse(
            value,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out double rawDate))
        {
            try
            {
                // Numbers above 10,000,000,000 are read as milliseconds and the rest as seconds,
                // so 1700000000 is seconds and 1700000000000 is milliseconds. The cast to long
                // drops any fraction.
                return rawDate > 10_000_000_000d
                    ? DateTimeOffset.FromUnixTimeMilliseconds((long)rawDate)
                    : DateTimeOffset.FromUnixTimeSeconds((long)rawDate);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Values outside the range DateTimeOffset can represent give null instead of
                // throwing.
                return null;
            }
        }

        // A null value, or text that is neither a date nor a number, ends here.
        return null;
    }
}
