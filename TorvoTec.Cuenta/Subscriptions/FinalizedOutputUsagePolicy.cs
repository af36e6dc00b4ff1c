namespace TorvoTec.Cuenta.Subscriptions;

internal static class FinalizedOutputUsagePolicy
{
    /// <summary>Outputs allowed on the free plan.</summary>
    public const int FreeLimit = 50;
}
