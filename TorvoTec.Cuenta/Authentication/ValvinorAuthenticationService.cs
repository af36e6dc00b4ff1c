/*
 * Signs users in, registers them, runs the password reset steps and signs them out, all against
 * the backend's account endpoints. Each public method posts one request through the API client and
 * turns the outcome into a Result. Transport failures go through MapApiError, and HTTP status
 * codes map to BackendAuthenticationErrors. Login takes two calls: the login response is parsed,
 * then the user profile is fetched with the token it returned and merged in, with fallbacks taken
 * from the typed email. The password reset runs as forgot, then verify code, then reset, each step
 * its own call. Logout clears the shared session whatever the server answers.
 */
using System.Net.Http;
using System.Text.Json;
using TorvoTec.Cuenta.Backend;
using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.Authentication;

/// <summary>
/// The injected session is touched only by LogoutAsync; the other methods read and return values
/// without storing them.
/// </summary>
internal sealed class ValvinorAuthenticationService(
    IBackendApiClient apiClient,
    BackendAuthenticationSession authenticationSession)
{
    /// <summary>
    /// Compared with exact, case-sensitive equality against the body's "code" field on a 400
    /// registration response.
    /// </summary>
    private const string EmailAlreadyExistsCode = "EMAIL_ALREADY_EXISTS";
    private const string InvalidDistributorCodeCode = "INVALID_DISTRIBUTOR_CODE";
    /// <summary>
    /// Matched case-insensitively as a substring of the error message, whether the message is a
    /// single string or an array.
    /// </summary>
    private const string DistributorCodeField = "distributorCode";

    public async Task<Result<BackendLoginResult>> LoginAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        // Blank input fails before any request is sent, giving the same error a rejected login
        // would give.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            return Result<BackendLoginResult>.Failure(BackendAuthenticationErrors.InvalidCredentials);
        }

        // Only the email is trimmed; the password is sent exactly as typed.
        var request = new LoginRequest(email.Trim(), password);
        var response = await apiClient.SendAsync<JsonElement>(
                new BackendApiRequest(
                    "snap/login",
                    HttpMethod.Post,
                    request,
                    includeAuthorization: false),
                cancellationToken)
            .ConfigureAwait(false);

        // The raw email is passed on as the fallback for user id, display name and email when the
        // responses lack them.
        return await CompleteLoginAsync(response, email, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<Result<BackendLoginResult>> CompleteLoginAsync(
        Result<BackendApiResponse<JsonElement>> response,
        string emailFallback,
        CancellationToken cancellationToken)
    {
        // No HTTP response at all (offline, transport error) is mapped from the client's error
        // code, not from a status.
        if (response.IsFailure || response.Value is null)
        {
            return Result<BackendLoginResult>.Failure(MapApiError(response.Error));
        }

        var apiResponse = response.Value;
        // Both 400 and 401 count as wrong credentials. This check must come before the general
        // success check; any other non-success status means Unavailable.
        if (apiResponse.StatusCode is 400 or 401)
        {
            return Result<BackendLoginResult>.Failure(BackendAuthenticationErrors.InvalidCredentials);
        }

        if (!apiResponse.IsSuccessStatusCode)
        {
            return Result<BackendLoginResult>.Failure(BackendAuthenticationErrors.Unavailable);
        }

        var result = ParseLogin(apiResponse.Body, emailFallback);
        // The token from this response is passed explicitly to the profile call. A null result
        // keeps the values parsed from the login body, so a failed profile fetch never fails the
        // login.
        var user = await TryReadCurrentUserAsync(result.AccessToken, cancellationToken).ConfigureAwait(false);
        if (user is not null)
        {
            // The profile replaces id, name and email, but the role only when the profile supplies
            // one.
            result = result with
            {
                BackendUserId = user.BackendUserId,
                DisplayName = user.DisplayName,
                Email = user.Email,
                Role = user.Role ?? result.Role
            };
        }

        // Example: a body with a token but no id, uid or userId gets the trimmed email as its user
        // id.
        if (string.IsNullOrWhiteSpace(result.BackendUserId) && !string.IsNullOrWhiteSpace(result.AccessToken))
        {
            result = result with { BackendUserId = emailFallback.Trim() };
        }

        // After the previous step, an id is present whenever a token is, so this fails only when
        // the body has neither. A body with an id but no token still succeeds.
        if (string.IsNullOrWhiteSpace(result.AccessToken) &&
            string.IsNullOrWhiteSpace(result.BackendUserId))
        {
            return Result<BackendLoginResult>.Failure(BackendAuthenticationErrors.IncompatibleResponse);
        }

        return Result<BackendLoginResult>.Success(result);
    }

    public async Task<Result> RegisterAsync(
        string firstName,
        string lastName,
        string email,
        string phoneNumber,
        string password,
        string? distributorCode = null,
        CancellationToken cancellationToken = default)
    {
        // Names, email and phone are trimmed; the password and distributor code go as given, and a
        // null distributor code is left out of the JSON.
        var request = new RegisterRequest(
            firstName.Trim(),
            lastName.Trim(),
            email.Trim(),
            phoneNumber.Trim(),
            password,
            distributorCode);
        var response = await apiClient.SendAsync<JsonElement>(
                new BackendApiRequest(
                    "snap/register",
                    HttpMethod.Post,
                    request,
                    includeAuthorization: false),
                cancellationToken)
            .ConfigureAwait(false);

        if (response.IsFailure || response.Value is null)
        {
            return Result.Failure(MapApiError(response.Error));
        }

        // Only 201 counts as success here; any other 2xx falls to Unavailable. For a 400, the
        // explicit email code is checked before the distributor-code test, so a body that could
        // match both reports the email.
        return response.Value.StatusCode switch
        {
            201 => Result.Success(),
            409 => Result.Failure(BackendAuthenticationErrors.EmailAlreadyRegistered),
            400 when BackendJsonReader.GetString(response.Value.Body, "code") == EmailAlreadyExistsCode =>
                Result.Failure(BackendAuthenticationErrors.EmailAlreadyRegistered),
            400 when IsDistributorCodeError(response.Value.Body) =>
                Result.Failure(BackendAuthenticationErrors.InvalidDistributorCode),
            400 => Result.Failure(BackendAuthenticationErrors.InvalidRegistration),
            _ => Result.Failure(BackendAuthenticationErrors.Unavailable)
        };
    }

    /// <summary>
    /// Three checks, in order: the exact code, a message string containing the field name, then any
    /// element of a message array containing it.
    /// </summary>
    private static bool IsDistributorCodeError(JsonElement body)
    {
        var code = BackendJsonReader.GetString(body, "code");
        if (code == InvalidDistributorCodeCode)
        {
            return true;
        }

        var message = BackendJsonReader.GetString(body, "message");
        if (message?.Contains(DistributorCodeField, StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        return BackendJsonReader.GetStringArray(body, "message")
            .Any(m => m.Contains(DistributorCodeField, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<Result> RequestPasswordResetAsync(
        string email,
        CancellationToken cancellationToken = default)
    {
        var response = await apiClient.SendAsync<JsonElement>(
                new BackendApiRequest(
                    "snap/login/password/forgot",
                    HttpMethod.Post,
                    new { email = email.Trim() },
                    includeAuthorization: false),
                cancellationToken)
            .ConfigureAwait(false);

        if (response.IsFailure || response.Value is null)
        {
            return Result.Failure(MapApiError(response.Error));
        }

        var apiResponse = response.Value;
        // A 429 means rate limited; a 400 can also mean rate limited, depending on the body's
        // code.
        if (apiResponse.StatusCode == 429)
        {
            return Result.Failure(BackendAuthenticationErrors.RecoveryRateLimitExceeded);
        }

        if (apiResponse.StatusCode == 400)
        {
            return MapResetBadRequest(apiResponse.Body);
        }

        return apiResponse.IsSuccessStatusCode
            ? Result.Success()
            : Result.Failure(BackendAuthenticationErrors.Unavailable);
    }

    /// <summary>
    /// The code is read from the first available of "code", "errorCode" or "error". A value
    /// containing EXCEED_LIMIT or RATE_LIMIT in any case, such as "reset_rate_limit", means rate
    /// limited. Anything else, including a null body or no code, means an invalid recovery email.
    /// </summary>
    internal static Result MapResetBadRequest(JsonElement? body)
    {
        var code = body is { } b
            ? BackendJsonReader.GetString(b, "code", "errorCode", "error")
            : null;

        if (code?.Contains("EXCEED_LIMIT", StringComparison.OrdinalIgnoreCase) == true
            || code?.Contains("RATE_LIMIT", StringComparison.OrdinalIgnoreCase) == true)
        {
            return Result.Failure(BackendAuthenticationErrors.RecoveryRateLimitExceeded);
        }

        return Result.Failure(BackendAuthenticationErrors.InvalidRecoveryEmail);
    }

    public async Task<Result<BackendPasswordResetVerificationResult>> VerifyPasswordResetAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        var response = await apiClient.SendAsync<JsonElement>(
                new BackendApiRequest(
                    "snap/login/password/verify",
                    HttpMethod.Post,
                    new { code = code.Trim() },
                    includeAuthorization: false),
                cancellationToken)
            .ConfigureAwait(false);

        if (response.IsFailure || response.Value is null)
        {
            return Result<BackendPasswordResetVerificationResult>.Failure(MapApiError(response.Error));
        }

        // Any 400 means the code was rejected, whatever the body says.
        if (response.Value.StatusCode == 400)
        {
            return Result<BackendPasswordResetVerificationResult>.Failure(BackendAuthenticationErrors.InvalidResetCode);
        }

        if (!response.Value.IsSuccessStatusCode)
        {
            return Result<BackendPasswordResetVerificationResult>.Failure(BackendAuthenticationErrors.Unavailable);
        }

        // A successful response without an email still succeeds, with an empty email string.
        var email = BackendJsonReader.GetString(response.Value.Body, "email") ?? string.Empty;
        return Result<BackendPasswordResetVerificationResult>.Success(
            new BackendPasswordResetVerificationResult(email));
    }

    public async Task<Result> ResetPasswordAsync(
        string code,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        var response = await apiClient.SendAsync<JsonElement>(
                new BackendApiRequest(
                    "snap/login/password/reset",
                    HttpMethod.Post,
                    new { code = code.Trim(), newPassword },
                    includeAuthorization: false),
                cancellationToken)
            .ConfigureAwait(false);

        if (response.IsFailure || response.Value is null)
        {
            return Result.Failure(MapApiError(response.Error));
        }

        // Any 400 is reported as an unacceptable new password.
        if (response.Value.StatusCode == 400)
        {
            return Result.Failure(BackendAuthenticationErrors.InvalidNewPassword);
        }

        return response.Value.IsSuccessStatusCode
            ? Result.Success()
            : Result.Failure(BackendAuthenticationErrors.Unavailable);
    }

    public async Task<Result> LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Sent with authorization and allowed offline, so the request is attempted even without
        // connectivity.
        var response = await apiClient.SendAsync<JsonElement>(
                new BackendApiRequest(
                    "snap/login/logout",
                    HttpMethod.Post,
                    includeAuthorization: true,
                    allowOffline: true),
                cancellationToken)
            .ConfigureAwait(false);

        // The session is cleared before the response is examined, so the local sign-out happens
        // even when the call fails or returns an error status.
        authenticationSession.Clear();
        if (response.IsFailure || response.Value is null)
        {
            return Result.Failure(MapApiError(response.Error));
        }

        return response.Value.IsSuccessStatusCode
            ? Result.Success()
            : Result.Failure(BackendAuthenticationErrors.Unavailable);
    }

    /// <summary>
    /// Returns null on any failure or non-success status, or when the body lacks an id or email;
    /// the caller treats the profile as optional.
    /// </summary>
    private async Task<BackendUser?> TryReadCurrentUserAsync(
        string? accessToken,
        CancellationToken cancellationToken)
    {
        var response = await apiClient.SendAsync<JsonElement>(
                new BackendApiRequest(
                    "snap/users/me?includeStorage=false",
                    HttpMethod.Get,
                    accessToken: accessToken,
                    allowOffline: true),
                cancellationToken)
            .ConfigureAwait(false);

        if (response.IsFailure || response.Value is null || !response.Value.IsSuccessStatusCode)
        {
            return null;
        }

        return ParseUser(response.Value.Body);
    }

    /// <summary>
    /// Both InvalidResponse and IncompatibleResponse become IncompatibleResponse; an unknown code
    /// becomes UnexpectedResponse.
    /// </summary>
    private static Error MapApiError(Error error) =>
        error.Code switch
        {
            "BackendApi.Offline" => BackendAuthenticationErrors.Offline,
            "BackendApi.Unavailable" => BackendAuthenticationErrors.Unavailable,
            "BackendApi.IncompatibleResponse" => BackendAuthenticationErrors.IncompatibleResponse,
            "BackendApi.InvalidResponse" => BackendAuthenticationErrors.IncompatibleResponse,
            _ => BackendAuthenticationErrors.UnexpectedResponse
        };

    private static BackendLoginResult ParseLogin(JsonElement? body, string email)
    {
        // A null body becomes a default JsonElement, so each lookup below runs on an undefined
        // element rather than on null.
        var value = body ?? default;
        // Each value may be read under any of the listed key names; the tokens and expiry stay
        // null when absent.
        var accessToken = BackendJsonReader.GetString(value, "token", "idToken", "accessToken");
        var refreshToken = BackendJsonReader.GetString(value, "refreshToken");
        // A missing id becomes an empty string here, which CompleteLoginAsync later fills from the
        // email if a token exists.
        var userId = BackendJsonReader.GetString(value, "id", "uid", "userId") ?? string.Empty;
        // The fallback name is the text before the first '@'; an email with no '@' is used whole.
        var displayName = BackendJsonReader.GetString(value, "name", "displayName") ?? email.Split('@')[0];
        var resolvedEmail = BackendJsonReader.GetString(value, "email") ?? email.Trim();
        var role = BackendJsonReader.GetInt32(value, "role");
        var expiresIn = BackendJsonReader.GetInt32(value, "expiresIn");

        return new BackendLoginResult(
            userId, displayName, resolvedEmail, role, accessToken, refreshToken, expiresIn);
    }

    private static BackendUser? ParseUser(JsonElement? body)
    {
        if (body is null)
        {
            return null;
        }

        var value = body.Value;
        var userId = BackendJsonReader.GetString(value, "id", "uid", "userId");
        var email = BackendJsonReader.GetString(value, "email");
        // Both id and email must be present, so a partial profile cannot overwrite the login
        // values with blanks.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        return new BackendUser(
            userId,
            BackendJsonReader.GetString(value, "name", "displayName") ?? email.Split('@')[0],
            email,
            BackendJsonReader.GetInt32(value, "role"));
    }

    /// <summary>
    /// The parameter names are lower-case, so with default serializer settings they become the JSON
    /// keys exactly as written.
    /// </summary>
    private sealed record LoginRequest(string email, string password);

    private sealed record RegisterRequest(
        string firstName,
        string lastName,
        string email,
        string phoneNumber,
        string password,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? distributorCode);

    /// <summary>
    /// The profile fields merged into the login result; a null Role means the profile carried none.
    /// </summary>
    private sealed record BackendUser(
        string BackendUserId,
        string DisplayName,
        string Email,
        int? Role);
}
