
namespace TorvoTec.Cuenta.Subscriptions;

/// <summary>
/// Snapshot de Windows del catálogo de suscripción.
/// </summary>
/// <param name="Offering">Identificador de la oferta.</param>
/// <param name="Plans">Planes comprables disponibles.</param>
/// <param name="PreferredCurrency">Divisa preferida en el mercado del usuario.</param>
internal sealed record WindowsSubscriptionPlanCatalogSnapshot(
    string Offering,
    IReadOnlyList<WindowsSubscriptionPurchasePlan> Plans,
    string PreferredCurrency = WindowsSubscriptionCurrencyPolicy.DefaultCurrency);

/// <summary>
/// Plan de suscripción comprable en Windows.
/// </summary>
/// <param name="Id">Identificador del plan.</param>
/// <param name="PackageId">Identificador del paquete de compra.</param>
/// <param name="IsDefault">Indica si el plan debe destacarse.</param>
/// <param name="Prices">Precios disponibles.</param>
/// <param name="DisplayPrice">Precio seleccionado para mostrar en Windows.</param>
internal sealed record WindowsSubscriptionPurchasePlan(
    string Id,
    string PackageId,
    bool IsDefault,
    IReadOnlyList<WindowsSubscriptionPlanPrice> Prices,
    WindowsSubscriptionPlanPrice? DisplayPrice = null);

/// <summary>
/// Precio de un plan.
/// </summary>
/// <param name="Amount">Importe.</param>
/// <param name="Currency">Divisa ISO.</param>
/// <param name="Interval">Periodo de facturación.</param>
internal sealed record WindowsSubscriptionPlanPrice(
    long Amount,
    string Currency,
    string Interval);

internal static class SubscriptionVerificationPolicy
{
    public static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);
    public static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Blank or null becomes "free", and the known paid aliases collapse to "paid". Anything else
    /// is trimmed and lowercased, e.g. " Team " becomes "team", which GetPlan resolves to the free
    /// plan.
    /// </summary>
    public static string NormalizePlanId(string? planId)
        => string.IsNullOrWhiteSpace(planId)
            ? "free"
            : planId.Trim().ToLowerInvariant() is "pro" or "premium" or "professional" or "paid"
                ? "paid"
                : planId.Trim().ToLowerInvariant();
}

internal static class WindowsSubscriptionCurrencyPolicy
{
    public const string DefaultCurrency = "USD";
    public const string EuroCurrency = "EUR";

    private static readonly HashSet<string> EuroCountryCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "AD", "AT", "BE", "CY", "DE", "EE", "ES", "FI", "FR", "GR", "HR",
        "IE", "IT", "LT", "LU", "LV", "MC", "ME", "MT", "NL", "PT", "SI",
        "SK", "SM", "VA", "XK"
    };

    /// <summary>
    /// Matching is trimmed and case-insensitive, so " es " yields EUR. Blank or unlisted codes
    /// yield USD.
    /// </summary>
    public static string ResolveCurrencyForCountry(string? countryCode)
        => !string.IsNullOrWhiteSpace(countryCode) && EuroCountryCodes.Contains(countryCode.Trim())
            ? EuroCurrency
            : DefaultCurrency;

    public static WindowsSubscriptionPlanPrice? SelectDisplayPrice(
        WindowsSubscriptionPurchasePlan plan,
        string preferredCurrency)
    {
        // An empty price list yields null instead of throwing on Prices[0].
        if (plan.Prices.Count == 0) return null;

        string normalized = string.IsNullOrWhiteSpace(preferredCurrency)
            ? DefaultCurrency
            : preferredCurrency.Trim().ToUpperInvariant();

        // Falls back from the preferred currency to USD, then EUR, then the first listed price.
        // With prices {GBP, EUR} and preference "jpy", EUR is chosen.
        return plan.Prices.FirstOrDefault(price => string.Equals(
                   price.Currency, normalized, StringComparison.OrdinalIgnoreCase))
               ?? plan.Prices.FirstOrDefault(price => string.Equals(
                   price.Currency, DefaultCurrency, StringComparison.OrdinalIgnoreCase))
               ?? plan.Prices.FirstOrDefault(price => string.Equals(
                   price.Currency, EuroCurrency, StringComparison.OrdinalIgnoreCase))
               ?? plan.Prices[0];
    }

    /// <summary>
    /// Selecciona una única divisa de cobro para el catálogo completo.
    /// </summary>
    public static string SelectCatalogCurrency(
        IReadOnlyList<WindowsSubscriptionPurchasePlan> plans,
        string preferredCurrency)
    {
        string preferred = string.IsNullOrWhiteSpace(preferredCurrency)
            ? DefaultCurrency
            : preferredCurrency.Trim().ToUpperInvariant();

        // Plans without prices are ignored so they cannot block a currency common to the rest.
        var pricedPlans = plans.Where(plan => plan.Prices.Count > 0).ToList();

        bool AvailableEverywhere(string currency) => pricedPlans.All(plan =>
            plan.Prices.Any(price => string.Equals(
                price.Currency, currency, StringComparison.OrdinalIgnoreCase)));

        // With no priced plans, the normalized preferred currency is returned unchanged.
        if (pricedPlans.Count == 0) return preferred;
        // A currency is chosen only if every priced plan lists it. The fallback order, USD then
        // EUR, matches SelectDisplayPrice.
        if (AvailableEverywhere(preferred)) return preferred;
        if (AvailableEverywhere(DefaultCurrency)) return DefaultCurrency;
        if (AvailableEverywhere(EuroCurrency)) return EuroCurrency;

        // No existe una divisa común a todos los planes.
        return preferred;
    }
}

/// <summary>
/// Catálogo de planes conocidos por Windows.
/// </summary>
internal sealed class SubscriptionPlanCatalog
{
    /// <summary>
    /// Política visual del plan gratuito.
    /// </summary>
    public static readonly WatermarkPolicy FreeWatermark = new(
        IsEnabled: true,
        TargetWatermarkRatio: 0.46,
        VerticalOffset: -28,
        MinimumBrightness: 0.045,
        Opacity: 0.22,
        ShadowStrength: 0.10);

    private static readonly WatermarkPolicy PaidWatermark = new(
        IsEnabled: false,
        TargetWatermarkRatio: 0,
        VerticalOffset: -24,
        MinimumBrightness: 0.075,
        Opacity: 0.48,
        ShadowStrength: 0.22);

    public static readonly SubscriptionPlanCatalog Instance = new();

    /// <summary>
    /// Order matters: GetPlan falls back to the first entry, so "free" must stay at index 0.
    /// </summary>
    public IReadOnlyList<SubscriptionPlan> Plans { get; } =
    [
        new SubscriptionPlan("free", false, false, FreeWatermark),
        new SubscriptionPlan("paid", true, true, PaidWatermark)
    ];

    /// <summary>
    /// Matching is case-insensitive but not trimmed. Null or unknown ids return the free plan.
    /// </summary>
    public SubscriptionPlan GetPlan(string? planId)
        => Plans.FirstOrDefault(plan => string.Equals(
               plan.Id, planId, StringComparison.OrdinalIgnoreCase))
           ?? Plans[0];
}
