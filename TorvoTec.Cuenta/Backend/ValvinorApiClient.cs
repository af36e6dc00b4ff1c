using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TorvoTec.Cuenta.Authentication;
using TorvoTec.Cuenta.Common;
using TorvoTec.Cuenta.Users;

namespace TorvoTec.Cuenta.Backend;

/// <summary>
/// HTTP transport of the account backend. Routes are resolved on the base address; the body goes as
/// JSON or through the multipart factory; the session's bearer token goes with every request that does
/// not opt out, renewed first when it is due (and the remembered session rewritten with it); every
/// request carries the app instance id. Transport failures map to <see cref="BackendApiErrors"/>;
/// any HTTP answer is returned with its status for the caller to read.
/// </summary>
internal sealed class ValvinorApiClient : IBackendApiClient, IDisposable
{
    internal const string RefreshRoute = "snap/login/refresh";
    internal const string AppInstanceHeader = "X-App-Instance-Id";
    private const int ServerErrorAttempts = 3;
    private static readonly TimeSpan ServerErrorRetryDelay = TimeSpan.FromMilliseconds(400);

    private readonly Uri baseAddress;
    private readonly BackendAuthenticationSession tokens;
    private readonly FileRememberedUserSessionStore remembered;
    private readonly Action onSessionExpired;
    private readonly string appInstanceIdPath;
    private readonly Func<bool>? isOnline;
    private readonly HttpClient http;
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    private string? appInstanceId;

    public ValvinorApiClient(
        Uri baseAddress,
        BackendAuthenticationSession tokens,
        FileRememberedUserSessionStore remembered,
        Action onSessionExpired,
        string appInstanceIdPath,
        HttpMessageHandler? handler,
        Func<bool>? isOnline)
    {
        // Relative routes are resolved against the base, and that needs a trailing slash. With
        // base path "/api", the route "snap/x" would become "/snap/x"; with "/api/" it becomes
        // "/api/snap/x".
        this.baseAddress = baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/");
        this.tokens = tokens;
        this.remembered = remembered;
        this.onSessionExpired = onSessionExpired;
        this.appInstanceIdPath = appInstanceIdPath;
        this.isOnline = isOnline;
        // An injected handler is not disposed with this client, because the account facade hands
        // the same handler to other services.
        http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // Long AI edits have their own limit (up to 150 s); this only ends requests nobody limits.
        http.Timeout = TimeSpan.FromMinutes(3);
    }

    public async Task<Result<BackendApiResponse<T>>> SendAsync<T>(
        BackendApiRequest request, CancellationToken cancellationToken = default)
    {
        // A null isOnline means the network is assumed to be available.
        if (isOnline?.Invoke() == false)
        {
            return Result<BackendApiResponse<T>>.Failure(BackendApiErrors.Offline);
        }

        // An explicit token (under either name) is sent as is and is never renewed here. The
        // session token is used only when none is given and includeAuthorization is not false.
        string? givenToken = request.BearerToken ?? request.accessToken;
        bool useSession = givenToken is null && request.includeAuthorization != false && tokens.IsAuthenticated;
        bool required = request.RequiresAuthentication || request.Authenticated == true
            || request.requiresAuth == true || request.includeAuthorization == true;
        // allowOffline: a best-effort call (sign-out, the profile right after sign-in) that neither
        // renews the token nor ends the session when it is refused.
        bool guarded = useSession && !request.allowOffline;

        // Renewal before sending happens only when the token is due and a refresh token exists.
        // Any refresh error fails the request without sending it; only SessionExpired also ends
        // the session.
        if (guarded && tokens.IsAccessTokenRefreshDue && !string.IsNullOrWhiteSpace(tokens.RefreshToken)
            && await RefreshAsync(tokens.AccessToken, cancellationToken).ConfigureAwait(false) is { } refreshError)
        {
            if (refreshError == BackendApiErrors.SessionExpired)
            {
                onSessionExpired();
            }

            return Result<BackendApiResponse<T>>.Failure(refreshError);
        }

        string? token = givenToken ?? (useSession ? tokens.AccessToken : null);
        // Fails locally, without contacting the server and without raising the session-expired
        // callback.
        if (required && string.IsNullOrWhiteSpace(token))
        {
            return Result<BackendApiResponse<T>>.Failure(BackendApiErrors.SessionExpired);
        }

        Result<BackendApiResponse<T>> sent = await SendWithRetriesAsync<T>(request, token, cancellationToken).ConfigureAwait(false);
        // Only session-token requests get the renew-and-repeat. A 401 for an explicit token or an
        // allowOffline call is returned as is.
        if (guarded && sent.IsSuccess && sent.Value!.StatusCode == 401)
        {
            // The token was refused: renew it once and repeat; refused again, the session is over.
            if (!string.IsNullOrWhiteSpace(tokens.RefreshToken)
                && await RefreshAsync(token, cancellationToken).ConfigureAwait(false) is null)
            {
                // Repeated with the token the refresh just stored, not the refused one.
                sent = await SendWithRetriesAsync<T>(request, tokens.AccessToken, cancellationToken).ConfigureAwait(false);
            }

            // The session-expired callback runs before the 401 is handed back, so the caller still
            // sees the status.
            if (sent.IsSuccess && sent.Value!.StatusCode == 401)
            {
                onSessionExpired();
            }
        }

        return sent;
    }

    public async Task<Result<DownloadedFile>> DownloadAsync(Uri url, long maxBytes, CancellationToken cancellationToken = default)
    {
        if (isOnline?.Invoke() == false)
        {
            return Result<DownloadedFile>.Failure(BackendApiErrors.Offline);
        }

        using var message = new HttpRequestMessage(HttpMethod.Get, url);
        // The bearer token only goes to URLs under the backend base address; any other host gets
        // the request without it.
        if (baseAddress.IsBaseOf(url) && !string.IsNullOrWhiteSpace(tokens.AccessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        }

        try
        {
            using HttpResponseMessage response = await http
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // Only the headers have been read at this point (ResponseHeadersRead), so the status
            // and declared length are checked before any body is buffered.
            if (!response.IsSuccessStatusCode)
            {
                return Result<DownloadedFile>.Failure(BackendApiErrors.Unavailable);
            }

            // A missing Content-Length makes this comparison false, and the streamed check below
            // then applies.
            if (response.Content.Headers.ContentLength > maxBytes)
            {
                return Result<DownloadedFile>.Failure(BackendApiErrors.DownloadTooLarge);
            }

            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            byte[] chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Checked before writing, so the buffer never goes past maxBytes, and a body of
                // exactly maxBytes is accepted.
                if (buffer.Length + read > maxBytes)
                {
                    return Result<DownloadedFile>.Failure(BackendApiErrors.DownloadTooLarge);
                }

                buffer.Write(chunk, 0, read);
            }

            return Result<DownloadedFile>.Success(new DownloadedFile(buffer.ToArray(), response.Content.Headers.ContentType?.MediaType));
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            return Result<DownloadedFile>.Failure(TransportError());
        }
    }

    public void Dispose()
    {
        http.Dispose();
        refreshGate.Dispose();
    }

    private async Task<Result<BackendApiResponse<T>>> SendWithRetriesAsync<T>(
        BackendApiRequest request, string? token, CancellationToken cancellationToken)
    {
        // Up to three attempts only when both flags allow it; otherwise a single attempt.
        int attempts = request.RetryOnServerError && request.BusinessLockRetriesAfterAcceptance ? ServerErrorAttempts : 1;
        for (int attempt = 1; ; attempt++)
        {
            Result<BackendApiResponse<T>> sent = await SendOnceAsync<T>(request, token, cancellationToken).ConfigureAwait(false);
            // Transport failures and any status below 500 return at once; only 5xx answers are
            // tried again.
            if (attempt >= attempts || sent.IsFailure || sent.Value!.StatusCode < 500)
            {
                return sent;
            }

            // Waits 400 ms after the first attempt and 800 ms after the second. Cancellation
            // during the wait throws to the caller instead of returning a Result.
            await Task.Delay(ServerErrorRetryDelay * attempt, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<Result<BackendApiResponse<T>>> SendOnceAsync<T>(
        BackendApiRequest request, string? token, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(request.Method ?? HttpMethod.Get, new Uri(baseAddress, request.Route));
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The instance id is read or created on the first request, then kept for the life of this
        // client.
        message.Headers.TryAddWithoutValidation(AppInstanceHeader, AppInstanceId());
        if (!string.IsNullOrWhiteSpace(token))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        foreach (KeyValuePair<string, string> header in request.Headers ?? new Dictionary<string, string>())
        {
            message.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // The factory wins over Body and is called once per attempt. Every retry builds a new
        // message, and disposing a message disposes its content.
        if ((request.MultipartContentFactory ?? request.ContentFactory) is { } contentFactory)
        {
            message.Content = contentFactory();
        }
        else if (request.Body is not null)
        {
            // Serialized with the runtime type and default options, so property names go out as
            // declared: new { refreshToken } sends "refreshToken".
            message.Content = new StringContent(
                JsonSerializer.Serialize(request.Body, request.Body.GetType()), Encoding.UTF8, "application/json");
        }

        try
        {
            using HttpResponseMessage response = await http.SendAsync(message, cancellationToken).ConfigureAwait(false);
            // The body is read for every status and kept as RawBody for callers that read error
            // answers.
            string raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            Error? bodyError = TryReadBody(raw, out T? body);
            // An unreadable body fails the call only on 2xx. On other statuses, the status is
            // returned with a default Body.
            if (bodyError is not null && response.IsSuccessStatusCode)
            {
                return Result<BackendApiResponse<T>>.Failure(bodyError);
            }

            return Result<BackendApiResponse<T>>.Success(new BackendApiResponse<T>(
                (int)response.StatusCode,
                response.IsSuccessStatusCode,
                body,
                raw,
                response.Headers.Date?.ToUniversalTime()));
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            return Result<BackendApiResponse<T>>.Failure(TransportError());
        }
    }

    /// <summary>An empty body reads as default; one that is not JSON is InvalidResponse, JSON of another shape IncompatibleResponse.</summary>
    private static Error? TryReadBody<T>(string raw, out T? body)
    {
        body = default;
        // An empty or blank body is not an error. Body is default, which for JsonElement is
        // Undefined.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(raw);
        }
        catch (JsonException)
        {
            return BackendApiErrors.InvalidResponse;
        }

        using (document)
        {
            try
            {
                // The root is cloned because the document is disposed when this block ends; an
                // uncloned element would be unusable afterwards.
                body = typeof(T) == typeof(JsonElement)
                    ? (T)(object)document.RootElement.Clone()
                    : document.RootElement.Deserialize<T>(JsonSerializerOptions.Web);
                return null;
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException)
            {
                return BackendApiErrors.IncompatibleResponse;
            }
        }
    }

    /// <summary>
    /// Renews the access token that <paramref name="usedToken"/> was (skipped when another call already
    /// did). Null when the session has a fresh token; the error otherwise (SessionExpired when the server
    /// refuses the refresh token: the caller ends the session).
    /// </summary>
    private async Task<Error?> RefreshAsync(string? usedToken, CancellationToken cancellationToken)
    {
        // Serializes renewals. Concurrent 401s wait here, and the later ones can find the token
        // already replaced.
        await refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Skipped when the current token differs from the refused one and is not due, meaning
            // another call already renewed it. A due token is renewed even if it changed.
            if (!string.Equals(tokens.AccessToken, usedToken, StringComparison.Ordinal) && !tokens.IsAccessTokenRefreshDue)
            {
                return null;
            }

            string? refreshToken = tokens.RefreshToken;
            string? userId = tokens.BackendUserId;
            // Sent once, without a bearer token and without retries. It goes straight through
            // SendOnceAsync, so a refusal cannot start another renewal.
            Result<BackendApiResponse<JsonElement>> sent = await SendOnceAsync<JsonElement>(
                new BackendApiRequest(RefreshRoute, HttpMethod.Post, new { refreshToken }), null, cancellationToken).ConfigureAwait(false);
            if (sent.IsFailure)
            {
                return sent.Error;
            }

            BackendApiResponse<JsonElement> response = sent.Value!;
            // These statuses mean the refresh token itself was refused. Other non-2xx answers give
            // Unavailable and keep the session.
            if (response.StatusCode is 400 or 401 or 403)
            {
                return BackendApiErrors.SessionExpired;
            }

            string? accessToken = response.IsSuccessStatusCode
                ? BackendJsonReader.GetString(response.Body, "token", "idToken", "accessToken")
                : null;
            if (accessToken is null)
            {
                return response.IsSuccessStatusCode ? BackendApiErrors.InvalidResponse : BackendApiErrors.Unavailable;
            }

            // The user changed (sign-out or another sign-in) while the refresh was in flight, so
            // the new tokens are dropped instead of being stored for the wrong session.
            if (!string.Equals(tokens.BackendUserId, userId, StringComparison.Ordinal))
            {
                return BackendApiErrors.Unavailable; // The session changed meanwhile.
            }

            // The old refresh token is kept when the server does not send a new one.
            tokens.UpdateTokens(new BackendTokenRefreshResult(
                accessToken,
                BackendJsonReader.GetString(response.Body, "refreshToken") ?? refreshToken,
                BackendJsonReader.GetString(response.Body, "id", "uid", "userId"),
                BackendJsonReader.GetInt32(response.Body, "expiresIn")));
            RememberedUserSession? saved = await remembered.GetRememberedSessionAsync(cancellationToken).ConfigureAwait(false);
            // Only a remembered session of the same user is rewritten; when nothing is remembered,
            // nothing is written.
            if (saved is not null && string.Equals(saved.BackendUserId, userId, StringComparison.Ordinal))
            {
                await remembered.RememberAsync(saved with
                {
                    BackendUserId = tokens.BackendUserId,
                    AccessToken = tokens.AccessToken,
                    RefreshToken = tokens.RefreshToken,
                    AccessTokenExpiresAtUtc = tokens.AccessTokenExpiresAtUtc
                }, cancellationToken).ConfigureAwait(false);
            }

            return null;
        }
        finally
        {
            refreshGate.Release();
        }
    }

    /// <summary>
    /// An OperationCanceledException without caller cancellation comes from the HttpClient timeout
    /// and counts as a transport failure. Caller cancellation propagates.
    /// </summary>
    private bool IsTransportFailure(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException or IOException
        || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested;

    private Error TransportError() =>
        isOnline?.Invoke() == false ? BackendApiErrors.Offline : BackendApiErrors.Unavailable;

    private string AppInstanceId()
    {
        if (appInstanceId is not null)
        {
            return appInstanceId;
        }

        try
        {
            // A saved id is reused in its "D" form. A missing or unparsable file gets a new id,
            // written atomically.
            if (File.Exists(appInstanceIdPath) && Guid.TryParse(File.ReadAllText(appInstanceIdPath).Trim(), out Guid saved))
            {
                return appInstanceId = saved.ToString("D");
            }

            string created = Guid.NewGuid().ToString("D");
            AtomicFile.WriteAllBytes(appInstanceIdPath, Encoding.UTF8.GetBytes(created));
            return appInstanceId = created;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If the file cannot be read or written, an id is made up for this client only, and a
            // different one appears on the next run.
            return appInstanceId = Guid.NewGuid().ToString("D");
        }
    }
}
