using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace TorvoTec.Core.Modelo;

/// <summary>
/// Where the next release lives: two servers every release is published to, the channel a build belongs to,
/// and the rules for probing and falling back between the servers.
/// </summary>
public static class UpdateOrigins
{
    /// <summary>How long a feed probe may take.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The two release servers, in preference order; <c>{0}</c> is the channel.</summary>
    public const string Google = "https://storage.example/torvotec-releases/app/{0}/";
    /// <summary>
    /// Both end with a slash because AnswersAsync appends "releases.&lt;channel&gt;.json" directly.
    /// {0} is filled by string.Format.
    /// </summary>
    public const string Alibaba = "https://oss.example/torvotec-releases/app/{0}/";

    /// <summary>Channel names.</summary>
    public const string Stable = "stable";
    public const string Testing = "testing";

    // A version with a prerelease suffix (before any "+" build metadata) is on the testing channel.
    public static string ChannelFor(string informationalVersion)
        => (informationalVersion ?? string.Empty).Split('+')[0].Contains('-') ? Testing : Stable;

    /// <summary>
    /// A host&apos;s own update address, taken only on the testing channel and only when it is an absolute https
    /// address; null otherwise.
    /// </summary>
    public static string? CustomOrigin(string? value, string channel)
        => channel == Testing &&
           Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
           uri.Scheme == Uri.UriSchemeHttps
            ? value
            : null;

    /// <summary>
    /// Whether the origin serves the channel&apos;s release feed within the timeout. Any failure counts as no
    /// answer.
    /// </summary>
    public static async Task<bool> AnswersAsync(HttpClient client, string origin, string channel, TimeSpan? timeout = null)
    {
        try
        {
            // Only headers are awaited, so the body is never read. The client's own timeout still
            // applies as well.
            using var limit = new CancellationTokenSource(timeout ?? ProbeTimeout);
            using var response = await client.GetAsync(
                origin + "releases." + channel + ".json",
                HttpCompletionOption.ResponseHeadersRead,
                limit.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            // Timeouts and cancellations land here too and read as no answer.
            return false;
        }
    }

    /// <summary>
    /// Both origins for the channel, probed together: those that answered come first, then the rest, each
    /// group keeping the preference order.
    /// </summary>
    public static async Task<IReadOnlyList<string>> InPreferenceOrderAsync(string channel, Func<string, Task<bool>> answers)
    {
        var origins = new[] { string.Format(Google, channel), string.Format(Alibaba, channel) };
        // The probes run at once, and answered[i] lines up with origins[i].
        var answered = await Task.WhenAll(origins.Select(answers));
        // Both origins are always returned. For example, if only the second answered, the order is
        // second, then first. If neither answered, the preference order stays.
        return [.. origins.Where((_, i) => answered[i]), .. origins.Where((_, i) => !answered[i])];
    }

    /// <summary>
    /// Try <paramref name="attempt"/> against each origin in order, stopping at the first success. When all
    /// fail, every failure is thrown together.
    /// </summary>
    public static async Task<T> TryInOrderAsync<T>(IReadOnlyList<string> origins, Func<string, Task<T>> attempt, Action<string, Exception>? failed = null)
    {
        var failures = new List<Exception>();
        foreach (var origin in origins)
        {
            try
            {
                return await attempt(origin);
            }
            catch (Exception ex)
            {
                failures.Add(ex);

                // An exception thrown by failed escapes and stops the remaining attempts.
                failed?.Invoke(origin, ex);
            }
        }
        // An empty list throws an aggregate with no inner exceptions, which IsNetworkFailure reads
        // as not a network failure.
        throw new AggregateException(failures);
    }

    /// <summary>
    /// Whether an exception means the server could not be reached or did not answer properly: transport
    /// errors, timeouts, cancellations, server errors, 408 and 429. An aggregate counts only when all its
    /// inner exceptions do.
    /// </summary>
    public static bool IsNetworkFailure(Exception? ex)
    {
        return ex switch
        {
            null => false,
            AggregateException aggregate =>
                aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(IsNetworkFailure),
            HttpRequestException { StatusCode: HttpStatusCode status } => (int) status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests,
            HttpRequestException or HttpIOException or TimeoutException or SocketException or OperationCanceledException =>
                true,
            _ => IsNetworkFailure(ex.InnerException),
        };
    }
}
