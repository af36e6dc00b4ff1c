using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorvoTec.Cuenta.AiPhoto;

/// <summary>Why a photo AI request could not proceed (or did not, on a completion). User-safe values.</summary>
public enum AiFailure
{
    /// <summary>
    /// None comes first, so default(AiFailure) is None.
    /// </summary>
    None,
    NotSignedIn,
    Offline,
    Unavailable,
    SessionExpired,
    InsufficientCoins,
    StorageFull,
    RateLimited,
    ContentRejected,
    ProtectedContent,
    PromptNotAllowed,
    NoPeople,
    PresetInvalid,
    CustomStyleNotFound,
    CustomStyleLimit,
    TextTooLong,
    MissingText,
    RewriteUnavailable,
    ImageTooLarge,
    Disabled,
    StoreUnavailable,
    InvalidResponse,
    NotAllowed,
    Unreachable,
    DownloadFailed,
    EngineFailure,
}

/// <summary>Preconditions checked before any spend or generation: balance, price and pending work.</summary>
public static class AiPreflight
{
    /// <summary>How long a background read may delay local work that does not need its answer.</summary>
    public static readonly TimeSpan DefaultLimit = TimeSpan.FromSeconds(8);

    /// <summary><paramref name="pending"/> is how many generations the caller needs. The free trials
    /// left are subtracted before pricing.</summary>
    public static AiFailure? Check(AiResult<int> balance, AiResult<int?> price, int pending) =>
        Check(balance, ToOffer(price), pending);

    /// <summary>
    /// Order matters: definite refusals first, then a disabled product, then the coin arithmetic.
    /// </summary>
    public static AiFailure? Check(AiResult<int> balance, AiResult<AiPrice?> offer, int pending)
    {
        // A definite refusal blocks regardless of the arithmetic.
        if (!balance.Success && balance.Failure
            is AiFailure.NotSignedIn or AiFailure.Offline or AiFailure.SessionExpired)
        {
            return balance.Failure;
        }
        if (!balance.Success && balance.Failure == AiFailure.Unavailable)
        {
            // An unavailable balance reads as Unreachable, the same answer as a timed-out
            // preflight.
            return AiFailure.Unreachable;
        }
        // A successful read with no price means the product is missing or inactive.
        if (offer.Success && offer.Value is null)
        {
            return AiFailure.Disabled;
        }

        // Free trials are used before coins. Example: 3 pending with 1 trial left needs 2 paid
        // generations; a failed price read leaves no trials to subtract.
        var needed = Math.Max(0, pending - FreeTrialsLeft(offer));
        if (needed == 0)
        {
            return null;
        }

        // An unknown price is taken as one coin each.
        var each = PricePerGeneration(offer) ?? 1;
        // A balance read that failed for any other reason does not block; only a known balance
        // below needed × each does. Example: 2 needed at 5 coins needs a balance of 10.
        return !balance.Success || balance.Value >= needed * each ? null : AiFailure.InsufficientCoins;
    }

    /// <summary>Reads the balance and the price in parallel, under <paramref name="limit"/>, and
    /// returns the preflight failure or null. When the deadline passes first the result is
    /// <see cref="AiFailure.Unreachable"/>.</summary>
    public static async Task<AiFailure?> CheckWithinAsync(
        Func<CancellationToken, Task<AiResult<int>>> balance,
        Func<CancellationToken, Task<AiResult<AiPrice?>>> offer,
        int pending,
        TimeSpan limit,
        CancellationToken cancellationToken)
    {
        // Both reads share one deadline that `WaitAsync` below enforces.
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timer cancels the reads themselves at the deadline, while WaitAsync stops waiting at
        // the same limit.
        timer.CancelAfter(limit);
        var balanceTask = balance(timer.Token);
        var offerTask = offer(timer.Token);
        try
        {
            // Cancellation by the caller is not caught below and propagates.
            await Task.WhenAll(balanceTask, offerTask).WaitAsync(limit, cancellationToken).ConfigureAwait(false);
            // Both tasks are already complete; awaiting them only takes their results.
            var balanceResult = await balanceTask.ConfigureAwait(false);
            var offerResult = await offerTask.ConfigureAwait(false);
            return Check(balanceResult, offerResult, pending);
        }
        catch (Exception ex) when ((ex is TimeoutException or OperationCanceledException)
            && !cancellationToken.IsCancellationRequested)
        {
            // Stops reads still running before the timer is disposed.
            timer.Cancel();
            return AiFailure.Unreachable;
        }
    }

    /// <summary>Coins per generation, at least one; null when no price was read.</summary>
    public static int? PricePerGeneration(AiResult<int?> price) => PricePerGeneration(ToOffer(price));

    /// <summary>
    /// A price of zero or less counts as one coin.
    /// </summary>
    public static int? PricePerGeneration(AiResult<AiPrice?> offer) =>
        offer.Success && offer.Value is { } price ? Math.Max(1, price.Coins) : null;

    /// <summary>How many more generations the server will serve free, for the preflight to subtract
    /// before pricing. Zero when the read failed.</summary>
    public static int FreeTrialsLeft(AiResult<AiPrice?> offer) =>
        offer.Success && offer.Value is { } price ? Math.Max(0, price.FreeTrialsRemaining) : 0;

    /// <summary>How many more generations the server will serve free across several prices, or
    /// null when no price could be read.</summary>
    public static int? FreeTrialsLeft(IReadOnlyList<AiResult<AiPrice?>> offers) =>
        offers.Any(offer => offer.Success) ? offers.Sum(FreeTrialsLeft) : null;

    /// <summary>
    /// A bare price becomes an offer without trials; a null price stays null, which Check reads as
    /// Disabled. A failure keeps its kind, with an empty reason when none was given.
    /// </summary>
    private static AiResult<AiPrice?> ToOffer(AiResult<int?> price) =>
        price.Success
            ? AiResult<AiPrice?>.Ok(price.Value is { } cents ? new AiPrice(cents, 0, 0) : null)
            : AiResult<AiPrice?>.Fail(price.Failure, price.Reason ?? string.Empty);
}
