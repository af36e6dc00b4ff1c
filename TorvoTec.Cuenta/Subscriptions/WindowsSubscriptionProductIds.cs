/*
 * Holds a single string product identifier constant for the Windows subscription.
 */
namespace TorvoTec.Cuenta.Subscriptions;

internal static class WindowsSubscriptionProductIds
{
    public const string TorvoTecWindows = "torvotec_windows";
}
