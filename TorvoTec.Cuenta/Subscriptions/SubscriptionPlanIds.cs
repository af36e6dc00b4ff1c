/*
 * Holds lowercase string identifiers for the free and paid subscription plans.
 */
namespace TorvoTec.Cuenta.Subscriptions;

/// <summary>Subscription plan identifiers.</summary>
internal static class SubscriptionPlanIds
{
    public const string Free = "free";
    public const string Paid = "paid";
}
