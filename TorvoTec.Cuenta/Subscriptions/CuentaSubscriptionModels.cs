using System.Net.Http.Json;
using System.Text.Json;
using SkiaSharp;
using TorvoTec.Core;

namespace TorvoTec.Cuenta.Subscriptions;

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

#if COPIA_REPETIDA // la que vale está junto a WindowsSubscriptionAccessService
internal sealed record WindowsSubscriptionAccessSnapshot(
    string Product,
    bool Active,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset RevalidateAfterUtc,
    DateTimeOffset VerifiedAtUtc,
    DateTimeOffset ServerUtc)
{
    public string PlanId => Active ? "paid" : "free";
}
#endif
