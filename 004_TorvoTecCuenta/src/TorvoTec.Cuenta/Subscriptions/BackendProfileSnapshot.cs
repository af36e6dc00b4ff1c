namespace TorvoTec.Cuenta.Subscriptions;

// Los dos registros que CuentaSubscriptionModels.cs declara junto a su copia repetida de
// WindowsSubscriptionAccessSnapshot: ese archivo queda fuera de la compilación y ellos siguen aquí.

internal sealed record RemoteSubscriptionPlan(
    string Id,
    string? Name = null,
    string? Badge = null,
    string? Price = null,
    string? Description = null,
    IReadOnlyList<string>? Benefits = null,
    bool? RemovesWatermark = null,
    bool? HasUnlimitedFinalizedOutputs = null,
    string? CheckoutUrl = null);

internal sealed record BackendProfileSnapshot(
    string UserId,
    string DisplayName,
    string Email,
    string? CurrentPlanId = null,
    DateTimeOffset? SubscriptionExpiresAtUtc = null,
    DateTimeOffset? SubscriptionLastVerifiedAtUtc = null,
    string? SubscriptionStatus = null,
    IReadOnlyList<RemoteSubscriptionPlan>? Plans = null,
    bool HasSubscriptionResponse = false,
    string? SubscriptionProductId = null,
    decimal? SubscriptionPriceAmount = null,
    string? SubscriptionPriceCurrency = null,
    bool SubscriptionRenewalCancelled = false);
