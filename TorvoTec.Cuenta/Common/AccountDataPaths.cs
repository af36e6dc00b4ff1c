/*
 * Maps one data root to the fixed locations of the remembered session, app instance id,
 * subscription caches and usage, and backend profile cache.
 */
namespace TorvoTec.Cuenta.Common;

internal sealed class AccountDataPaths
{
    /// <summary>
    /// The root is stored as given and paths are combined onto it on each read without touching the
    /// disk, so callers create directories themselves.
    /// </summary>
    public AccountDataPaths(string dataRoot) => DataRoot = dataRoot;

    public string DataRoot { get; }
    public string RememberedSession =>
        Path.Combine(DataRoot, "remembered-session.json");
    public string AppInstanceId => Path.Combine(DataRoot, "app-instance-id.txt");
    public string SubscriptionAccessCacheDirectory =>
        Path.Combine(DataRoot, "subscription-access-cache");
    public string SubscriptionUsageDirectory =>
        Path.Combine(DataRoot, "subscription-usage");
    public string BackendProfileCacheDirectory =>
        Path.Combine(DataRoot, "backend-profile-cache");
    public string SubscriptionPlansCache =>
        Path.Combine(DataRoot, "subscription-plans-cache.json");
}
