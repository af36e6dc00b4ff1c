/*
 * Fetches the Windows subscription plan catalog from the backend, reads the JSON loosely into
 * plans and prices, sets display prices for a preferred currency, and saves each successful result
 * to a JSON cache file. CachedCatalog reads that file lazily and makes no HTTP call. GetPlansAsync
 * updates memory and disk only on success, so a failed fetch leaves the last good catalog in
 * CachedCatalog. Fetch failures are told apart as published-plans-unavailable, session expired,
 * backend unavailable and invalid response. The two cache fields are the only state shared between
 * the property and the fetch path.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using TorvoTec.Cuenta.Backend;
using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.Subscriptions;

internal sealed class ValvinorWindowsSubscriptionPlanService
{
    private readonly IBackendApiClient _backendApiClient;
    /// <summary>
    /// Optional; when null, the catalog's preferred currency is taken as "USD".
    /// </summary>
    private readonly IWindowsSubscriptionCurrencyResolver? _currencyResolver;
    /// <summary>
    /// A sibling file with ".tmp" appended is used while writing, and the parent folder is created
    /// on each write.
    /// </summary>
    private readonly string _cachePath;
    private WindowsSubscriptionPlanCatalogSnapshot? _cachedCatalog;
    /// <summary>
    /// Records that the disk cache has been tried, so a missing or corrupt file is read at most
    /// once rather than on every access.
    /// </summary>
    private bool _cacheLoaded;

    public ValvinorWindowsSubscriptionPlanService(
        IBackendApiClient backendApiClient,
        IWindowsSubscriptionCurrencyResolver? currencyResolver,
        string cachePath)
    {
        _backendApiClient = backendApiClient;
        _currencyResolver = currencyResolver;
        _cachePath = cachePath;
    }

    /// <summary>
    /// Catálogo persistido de la última obtención exitosa desde backend.
    /// Este acceso no consulta HTTP.
    /// </summary>
    public WindowsSubscriptionPlanCatalogSnapshot? CachedCatalog
    {
        get
        {
            if (!_cacheLoaded)
            {
                _cacheLoaded = true;
                // The ??= keeps a catalog already set by GetPlansAsync instead of replacing it
                // with older disk contents.
                _cachedCatalog ??= ReadCache();
            }

            return _cachedCatalog;
        }
    }

    public async Task<Result<WindowsSubscriptionPlanCatalogSnapshot>> GetPlansAsync(
        CancellationToken cancellationToken = default)
    {
        var result = await FetchPlansAsync(cancellationToken).ConfigureAwait(false);
        // On failure nothing is touched, so a network error does not clear the catalog shown from
        // cache.
        if (result.IsSuccess && result.Value is { } catalog)
        {
            // Esta es una caché de catálogo de planes, no estado de usuario ni ownership/subscription.
            _cachedCatalog = catalog;
            _cacheLoaded = true;
            // Memory is updated first; a failed disk write is swallowed, so the fresh catalog is
            // still returned and cached in memory.
            WriteCache(catalog);
        }

        return result;
    }

    private WindowsSubscriptionPlanCatalogSnapshot? ReadCache()
    {
        try
        {
            // JsonSerializerOptions.Web matches property names case-insensitively and uses
            // camelCase, the same options WriteCache uses, so the file round-trips.
            return File.Exists(_cachePath)
                ? JsonSerializer.Deserialize<WindowsSubscriptionPlanCatalogSnapshot>(File.ReadAllText(_cachePath), JsonSerializerOptions.Web)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Si la caché está corrupta o es ilegible, se trata como ausente: no rompe el arranque.
            return null;
        }
    }

    private void WriteCache(WindowsSubscriptionPlanCatalogSnapshot catalog)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            var temporaryPath = _cachePath + ".tmp";
            // Writing to a temp file and then moving it over the target replaces the cache in one
            // step, not by writing into the live file.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(catalog, JsonSerializerOptions.Web));
            File.Move(temporaryPath, _cachePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Fallar al escribir la caché no debe invalidar un catálogo válido obtenido desde backend.
        }
    }

    private async Task<Result<WindowsSubscriptionPlanCatalogSnapshot>> FetchPlansAsync(CancellationToken cancellationToken)
    {
        var response = await _backendApiClient.SendAsync<JsonElement>(
            new BackendApiRequest(
                "snap/subscriptions/plans/torvotec_windows",
                HttpMethod.Get),
            cancellationToken).ConfigureAwait(false);

        // Transport-level failures pass the client's own error through unchanged.
        if (response.IsFailure || response.Value is null)
        {
            return Result<WindowsSubscriptionPlanCatalogSnapshot>.Failure(response.Error);
        }

        // Checked before the generic status test, so a 503 carrying the marker becomes
        // PlansUnavailable, while a 503 without it falls through to Unavailable.
        if (response.Value.StatusCode == 503 && IsPlansUnavailable(response.Value.RawBody))
        {
            // No es fallo de red con catálogo cacheado: el backend declara que no hay planes publicados.
            return Result<WindowsSubscriptionPlanCatalogSnapshot>.Failure(WindowsSubscriptionPlanErrors.PlansUnavailable);
        }

        // Any non-success status, or a success with a missing or null body, ends here; only 401
        // maps to SessionExpired.
        if (!response.Value.IsSuccessStatusCode || response.Value.Body.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return Result<WindowsSubscriptionPlanCatalogSnapshot>.Failure(
                response.Value.StatusCode == 401
                    ? BackendApiErrors.SessionExpired
                    : BackendApiErrors.Unavailable);
        }

        var snapshot = Parse(response.Value.Body);
        if (snapshot is not null)
        {
            // The resolver is only called once parsing has succeeded.
            var preferredCurrency = _currencyResolver is null
                ? "USD"
                : await _currencyResolver.ResolvePreferredCurrencyAsync(cancellationToken).ConfigureAwait(false);
            snapshot = ApplyDisplayPrices(snapshot, preferredCurrency);
        }

        return snapshot is null
            ? Result<WindowsSubscriptionPlanCatalogSnapshot>.Failure(WindowsSubscriptionPlanErrors.InvalidResponse)
            : Result<WindowsSubscriptionPlanCatalogSnapshot>.Success(snapshot);
    }

    /// <summary>
    /// Case-insensitive substring match on the raw body, so the marker counts anywhere in the text,
    /// for example inside an error code field.
    /// </summary>
    private static bool IsPlansUnavailable(string? rawBody)
        => !string.IsNullOrWhiteSpace(rawBody)
           && rawBody.Contains("PLANS_UNAVAILABLE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null unless the root is an object with a non-blank offering and a "plans" array.
    /// Malformed plans are skipped, but a catalog with no valid plan is null. "USD" is only a
    /// placeholder that ApplyDisplayPrices replaces.
    /// </summary>
    private static WindowsSubscriptionPlanCatalogSnapshot? Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var offering = ReadOffering(root);
        if (string.IsNullOrWhiteSpace(offering) || !BackendJsonReader.TryGetProperty(root, "plans", out var plansValue) || plansValue.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var plans = new List<WindowsSubscriptionPurchasePlan>();
        foreach (var element in plansValue.EnumerateArray())
        {
            var plan = ParsePlan(element);
            if (plan is not null)
            {
                plans.Add(plan);
            }
        }

        return plans.Count == 0
            ? null
            : new WindowsSubscriptionPlanCatalogSnapshot(offering, plans, "USD");
    }

    private static WindowsSubscriptionPlanCatalogSnapshot ApplyDisplayPrices(
        WindowsSubscriptionPlanCatalogSnapshot snapshot,
        string? preferredCurrency)
    {
        // The shared currency policy picks one currency for the whole catalog, so every plan's
        // DisplayPrice is chosen in that same currency.
        var catalogCurrency = WindowsSubscriptionCurrencyPolicy.SelectCatalogCurrency(snapshot.Plans, preferredCurrency);
        var plans = snapshot.Plans
            .Select(plan => plan with { DisplayPrice = WindowsSubscriptionCurrencyPolicy.SelectDisplayPrice(plan, catalogCurrency) })
            .ToArray();

        return snapshot with { PreferredCurrency = catalogCurrency, Plans = plans };
    }

    private static string? ReadOffering(JsonElement root)
    {
        // Flat string fields are tried first in this order. Only when none yields a non-blank
        // value is "offering" read as an object, e.g. {"offering":{"id":" main "}} gives "main".
        var value = BackendJsonReader.GetDirectString(root, "offering", "offeringId", "offeringIdentifier");
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        return BackendJsonReader.TryGetProperty(root, "offering", out var nested) && nested.ValueKind == JsonValueKind.Object
            ? BackendJsonReader.GetDirectString(nested, "id", "identifier", "offeringId", "name")?.Trim()
            : null;
    }

    private static WindowsSubscriptionPurchasePlan? ParsePlan(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Either key spelling is accepted; a plan without a package or a "prices" array is
        // dropped.
        var package = BackendJsonReader.GetDirectString(element, "packageId", "package_id");
        if (string.IsNullOrWhiteSpace(package) || !BackendJsonReader.TryGetProperty(element, "prices", out var pricesValue) || pricesValue.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var prices = new List<WindowsSubscriptionPlanPrice>();
        foreach (var priceElement in pricesValue.EnumerateArray())
        {
            if (ParsePrice(priceElement) is { } price)
            {
                prices.Add(price);
            }
        }

        // The plan id falls back to the package id when no id field is read, isDefault defaults to
        // false, and DisplayPrice stays null until ApplyDisplayPrices fills it.
        return prices.Count == 0
            ? null
            : new WindowsSubscriptionPurchasePlan(
                (BackendJsonReader.GetDirectString(element, "id", "planId", "identifier") ?? package).Trim(),
                package.Trim(),
                BackendJsonReader.GetDirectBoolean(element, "isDefault") ?? false,
                prices,
                null);
    }

    private static WindowsSubscriptionPlanPrice? ParsePrice(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var amount = ReadInt64(element, "amount");
        var currency = BackendJsonReader.GetDirectString(element, "currency");
        var interval = BackendJsonReader.GetDirectString(element, "interval");
        // Currency and interval are normalized, e.g. {"amount":"499","currency":" usd
        // ","interval":"Month"} gives (499, "USD", "month"); a missing or blank field drops the
        // price.
        return amount is null || string.IsNullOrWhiteSpace(currency) || string.IsNullOrWhiteSpace(interval)
            ? null
            : new WindowsSubscriptionPlanPrice(amount.Value, currency.Trim().ToUpperInvariant(), interval.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; anything else, or a missing property, gives null.
    /// </summary>
    private static long? ReadInt64(JsonElement element, string name)
    {
        if (!BackendJsonReader.TryGetProperty(element, name, out var value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number)
        {
            // Fractional or out-of-range numbers such as 4.99 fail TryGetInt64, so that price is
            // dropped.
            return value.TryGetInt64(out var number) ? number : null;
        }

        // NumberStyles.Integer allows surrounding whitespace and a leading sign, parsed with
        // invariant culture, so " 499 " reads as 499.
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }
}
