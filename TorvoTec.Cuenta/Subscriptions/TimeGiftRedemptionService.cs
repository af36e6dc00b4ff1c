/*
 * Sends a trimmed gift code as a POST to the backend redeem endpoint and turns the reply into a
 * Result<bool>. On success the value says whether the body reports the code as already redeemed.
 * On failure, HTTP status codes map to session, gift-specific or generic unavailability errors.
 * TimeGiftErrors holds the gift-specific messages shown to the user.
 */
using TorvoTec.Cuenta.Backend;
using TorvoTec.Cuenta.Common;
using System.Text.Json;

namespace TorvoTec.Cuenta.Subscriptions;

// Canjea un código de tiempo regalado.
internal sealed class TimeGiftRedemptionService
{
    private readonly IBackendApiClient apiClient;

    public TimeGiftRedemptionService(IBackendApiClient apiClient)
    {
        this.apiClient = apiClient;
    }

    public async Task<Result<bool>> RedeemAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        // code must not be null, since it is trimmed before being sent.
        Result<BackendApiResponse<JsonElement>?> result =
            await apiClient.SendAsync<JsonElement>(new BackendApiRequest(
                    "snap/time-gifts/redeem", HttpMethod.Post,
                    new { code = code.Trim() }), cancellationToken)
                .ConfigureAwait(false);

        // A call that succeeds but yields no response object counts as InvalidResponse, not
        // success.
        if (result.IsFailure || result.Value is null)
        {
            return Result<bool>.Failure(result.IsFailure
                ? result.Error
                : BackendApiErrors.InvalidResponse);
        }

        BackendApiResponse<JsonElement> response = result.Value;

        if (response.IsSuccessStatusCode)
        {
            // The result is true only when alreadyRedeemed reads as true; any other reading gives
            // false.
            return Result<bool>.Success(BackendJsonReader.GetBoolean(
                response.Body, "alreadyRedeemed") == true);
        }

        // 400 and 404 both mean an unknown code. A 409 counts as revoked only when the body's code
        // field is exactly TIME_GIFT_REVOKED, and otherwise as already redeemed. Every other
        // status becomes Unavailable.
        Error error = response.StatusCode switch
        {
            401 => BackendApiErrors.SessionExpired,
            400 or 404 => TimeGiftErrors.NotFound,
            409 => BackendJsonReader.GetString(response.Body, "code") is "TIME_GIFT_REVOKED"
                ? TimeGiftErrors.Revoked
                : TimeGiftErrors.AlreadyRedeemed,
            429 => TimeGiftErrors.TooManyAttempts,
            _ => BackendApiErrors.Unavailable
        };

        return Result<bool>.Failure(error);
    }
}

internal static class TimeGiftErrors
{
    public static readonly Error NotFound = new(
        "TimeGift.NotFound",
        "Ese código no existe. Revisa que esté bien escrito.");

    public static readonly Error AlreadyRedeemed = new(
        "TimeGift.AlreadyRedeemed",
        "Ese código ya lo ha canjeado otra cuenta.");

    public static readonly Error Revoked = new(
        "TimeGift.Revoked",
        "Ese código ya no es válido.");

    public static readonly Error TooManyAttempts = new(
        "TimeGift.TooManyAttempts",
        "Demasiados intentos. Prueba otra vez más tarde.");
}
