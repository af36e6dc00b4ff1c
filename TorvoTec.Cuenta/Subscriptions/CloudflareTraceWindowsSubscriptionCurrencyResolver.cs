/*
 * Looks up the caller's country from the trace endpoint's plain-text "loc=" line and maps it to a
 * subscription currency through WindowsSubscriptionCurrencyPolicy. The first answer read from a
 * successful response is kept in memory. A failed status, timeout or request error yields "USD"
 * instead.
 */
using System.IO;
using System.Net.Http;

namespace TorvoTec.Cuenta.Subscriptions;

internal sealed class CloudflareTraceWindowsSubscriptionCurrencyResolver : IWindowsSubscriptionCurrencyResolver, IDisposable
{
    internal static readonly Uri TraceUri = new("https://www.cloudflare.com/cdn-cgi/trace");

    private readonly HttpClient httpClient;
    private string? resolvedCurrency;

    /// <summary>
    /// A supplied handler is not disposed with the client, so the caller keeps owning it.
    /// </summary>
    public CloudflareTraceWindowsSubscriptionCurrencyResolver(HttpMessageHandler? handler = null)
    {
        httpClient = handler is null
            ? new HttpClient()
            : new HttpClient(handler, disposeHandler: false);
        // Caps each lookup at three seconds; a timeout lands in the OperationCanceledException
        // filter below, while cancellation by the caller's token still propagates.
        httpClient.Timeout = TimeSpan.FromSeconds(3);
    }

    public async Task<string> ResolvePreferredCurrencyAsync(CancellationToken cancellationToken = default)
    {
        if (resolvedCurrency is not null)
        {
            return resolvedCurrency;
        }

        try
        {
            using HttpResponseMessage response = await httpClient
                .GetAsync(TraceUri, cancellationToken)
                .ConfigureAwait(false);
            // Fallback results are not stored in resolvedCurrency, so the next call tries the
            // network again.
            if (!response.IsSuccessStatusCode)
            {
                return "USD";
            }

            string trace = await response.Content
                .ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            return resolvedCurrency = WindowsSubscriptionCurrencyPolicy.ResolveCurrencyForCountry(
                ReadCountryCode(trace));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient timeouts do not always surface as an HttpRequestException.
            return "USD";
        }
        catch (HttpRequestException)
        {
            return "USD";
        }
    }

    internal static string? ReadCountryCode(string trace)
    {
        using StringReader reader = new(trace);
        // Returns the value of the first "loc=" line, matched ignoring case and trimmed, so
        // "loc=DE " gives "DE"; with no such line the result is null.
        while (reader.ReadLine() is { } line)
        {
            if (line.StartsWith("loc=", StringComparison.OrdinalIgnoreCase))
            {
                return line["loc=".Length..].Trim();
            }
        }

        return null;
    }

    public void Dispose()
    {
        httpClient.Dispose();
    }
}
