namespace TorvoTec.Cuenta.Subscriptions;

/// <summary>Resolves the store's preferred currency.</summary>
internal interface IWindowsSubscriptionCurrencyResolver
{
    /// <summary>
    /// Unlike the backend client, this returns a plain string rather than a Result.
    /// </summary>
    Task<string> ResolvePreferredCurrencyAsync(CancellationToken cancellationToken = default);
}
