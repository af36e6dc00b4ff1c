/*
 * Builds the current user's entitlements from the plan id and timestamps stored in
 * AccountUserContext. A plan that removes the watermark is honoured only when EvaluateTrust
 * returns Trusted. Otherwise the catalog's "free" plan supplies the id, watermark policy and
 * output limits, while the real trust state and stored timestamps are still reported.
 */
using TorvoTec.Cuenta.Users;

namespace TorvoTec.Cuenta.Subscriptions;

internal sealed record SubscriptionEntitlements(
    string PlanId,
    bool RequiresWatermark,
    WatermarkPolicy Watermark,
    bool HasUnlimitedFinalizedOutputs = false,
    DateTimeOffset? ExpiresAtUtc = null,
    DateTimeOffset? LastVerifiedAtUtc = null,
    bool IsTrusted = true,
    SubscriptionTrustState TrustState = SubscriptionTrustState.Trusted);

internal sealed class UserSubscriptionService
{
    private readonly AccountUserContext currentUserContext;
    private readonly SubscriptionPlanCatalog planCatalog;
    private readonly Func<DateTimeOffset> utcNow;

    public UserSubscriptionService(
        AccountUserContext currentUserContext,
        SubscriptionPlanCatalog planCatalog,
        Func<DateTimeOffset> utcNow)
    {
        this.currentUserContext = currentUserContext;
        this.planCatalog = planCatalog;
        this.utcNow = utcNow;
    }

    public SubscriptionEntitlements GetCurrentEntitlements()
    {
        var plan = this.planCatalog.GetPlan(this.currentUserContext.SubscriptionPlanId);
        var trustState = this.EvaluateTrust(plan);
        // For example, a watermark-removing plan whose stored expiry has passed evaluates to
        // Expired, so the returned PlanId, Watermark and HasUnlimitedFinalizedOutputs all come
        // from the "free" plan.
        var effectivePlan = plan.RemovesWatermark && trustState != SubscriptionTrustState.Trusted
            ? this.planCatalog.GetPlan("free")
            : plan;

        // RequiresWatermark is always passed as false here; the watermark behaviour is carried by
        // the Watermark policy taken from the effective plan.
        return new SubscriptionEntitlements(
            effectivePlan.Id,
            false,
            effectivePlan.Watermark,
            effectivePlan.HasUnlimitedFinalizedOutputs,
            this.currentUserContext.SubscriptionExpiresAtUtc,
            this.currentUserContext.SubscriptionLastVerifiedAtUtc,
            trustState == SubscriptionTrustState.Trusted,
            trustState);
    }

    /// <summary>
    /// The checks run in a fixed order and the first one that fails decides the state. Rollback is
    /// tested before expiry, because winding the clock back would otherwise make an expired
    /// subscription look current.
    /// </summary>
    private SubscriptionTrustState EvaluateTrust(SubscriptionPlan requestedPlan)
    {
        if (!requestedPlan.RemovesWatermark)
        {
            return SubscriptionTrustState.Trusted;
        }

        // Both the expiry time and the last-verified time are required; if either is missing, the
        // subscription is NotVerified.
        if (this.currentUserContext.SubscriptionExpiresAtUtc is not { } expiresAt
            || this.currentUserContext.SubscriptionLastVerifiedAtUtc is not { } lastVerifiedAt)
        {
            return SubscriptionTrustState.NotVerified;
        }

        var now = this.utcNow();
        var rollbackTolerance = SubscriptionVerificationPolicy.ClockRollbackTolerance;
        // Because && binds tighter than ||, the last-known server time is compared only when it
        // has a value. The tolerance keeps small clock differences from counting as a rollback.
        if (now + rollbackTolerance < lastVerifiedAt
            || this.currentUserContext.SubscriptionLastKnownServerUtc is { } lastKnownServerUtc
            && now + rollbackTolerance < lastKnownServerUtc)
        {
            return SubscriptionTrustState.ClockRolledBack;
        }

        if (now > expiresAt)
        {
            return SubscriptionTrustState.Expired;
        }

        if (now > lastVerifiedAt + SubscriptionVerificationPolicy.OfflineGracePeriod)
        {
            return SubscriptionTrustState.OfflineGraceExceeded;
        }

        // A missing revalidation time counts as due, the same as one already in the past.
        if (this.currentUserContext.SubscriptionRevalidateAfterUtc is not { } revalidateAfter
            || now > revalidateAfter)
        {
            return SubscriptionTrustState.RevalidationDue;
        }

        return SubscriptionTrustState.Trusted;
    }
}
