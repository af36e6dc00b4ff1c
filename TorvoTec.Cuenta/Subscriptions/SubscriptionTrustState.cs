namespace TorvoTec.Cuenta.Subscriptions;

/// <summary>How far the last subscription observation can be trusted.</summary>
internal enum SubscriptionTrustState
{
    /// <summary>
    /// Trusted is zero, so default(SubscriptionTrustState) is Trusted.
    /// </summary>
    Trusted,
    NotVerified,
    ClockRolledBack,
    Expired,
    OfflineGraceExceeded,
    RevalidationDue,
}
