using System.Net.Http;

namespace TorvoTec.Cuenta.Backend;

/// <summary>
/// Describes one backend request.
/// </summary>
internal sealed record BackendApiRequest(
    string Route,
    HttpMethod? Method = null,
    object? Body = null,
    bool RequiresAuthentication = false,
    string? BearerToken = null,
    IReadOnlyDictionary<string, string>? Headers = null,
    Func<HttpContent>? MultipartContentFactory = null,
    bool RetryOnServerError = true,
    // The other names the services call it with.
    bool? Authenticated = null, bool? includeAuthorization = null, bool? requiresAuth = null, string? accessToken = null,
    bool allowOffline = false, Func<HttpContent>? ContentFactory = null, bool BusinessLockRetriesAfterAcceptance = true);

/// <summary>
/// Typed backend response.
/// </summary>
internal sealed record BackendApiResponse<T>(
    int StatusCode,
    bool IsSuccessStatusCode,
    T? Body,
    string? RawBody = null,
    DateTimeOffset? ServerDateUtc = null);

/// <summary>
/// Binary file returned by the backend.
/// </summary>
internal sealed record DownloadedFile(byte[] Bytes, string? MediaType);
