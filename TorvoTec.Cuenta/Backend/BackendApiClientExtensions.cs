using System.Text.Json;
using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.Backend;

/// <summary>
/// The answer of an authenticated JSON GET. <see cref="Payload"/> is Undefined when there is no body.
/// </summary>
internal sealed record BackendJsonResponse(bool IsSuccess, Error? Error, JsonElement Payload, DateTimeOffset? ServerDateUtc);

internal static class BackendApiClientExtensions
{
    /// <summary>
    /// Authenticated GET of a JSON document: a transport failure keeps its error, a 401 is
    /// <see cref="BackendApiErrors.SessionExpired"/> and any other status that is not 2xx is
    /// <see cref="BackendApiErrors.Unavailable"/>.
    /// </summary>
    public static async Task<BackendJsonResponse> GetJsonAsync(
        this IBackendApiClient client, string route, CancellationToken cancellationToken = default)
    {
        // RequiresAuthentication makes SendAsync fail with SessionExpired, before any request is
        // sent, when there is no token to send.
        Result<BackendApiResponse<JsonElement>> sent = await client.SendAsync<JsonElement>(
            new BackendApiRequest(route, HttpMethod.Get, RequiresAuthentication: true),
            cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure || sent.Value is not { } response)
        {
            // Payload stays default (Undefined) on every failure. ServerDateUtc is only known once
            // a response has arrived, so it is null here.
            return new BackendJsonResponse(false, sent.IsFailure ? sent.Error : BackendApiErrors.InvalidResponse, default, null);
        }

        // A 2xx with an empty body is still a success, with an Undefined Payload.
        return response.IsSuccessStatusCode
            ? new BackendJsonResponse(true, null, response.Body, response.ServerDateUtc)
            : new BackendJsonResponse(
                false,
                response.StatusCode == 401 ? BackendApiErrors.SessionExpired : BackendApiErrors.Unavailable,
                default,
                response.ServerDateUtc);
    }
}
