namespace TorvoTec.Cuenta.Subscriptions;

/// <summary>Estado de las salidas finalizadas que quedan por hacer sin suscripción.</summary>
internal sealed record FinalizedOutputUsage(
    int HistoricalCount,
    int FreeLimit,
    bool IsUnlimited)
{
    /// <summary>
    /// With a limit of 50, a count of 12 leaves 38. A count of 60 leaves 0, never a negative value.
    /// </summary>
    public int Remaining => IsUnlimited ? int.MaxValue : Math.Max(0, FreeLimit - HistoricalCount);
}

/// <summary>Resultado de consumir una salida finalizada: si se permite, qué queda y si lleva marca de agua.</summary>
internal sealed record FinalizedOutputRecordResult(
    bool IsAllowed,
    FinalizedOutputUsage Usage,
    bool RequiresWatermark = false);

/// <summary>
/// Titular de un recuento: su propio contador, los contadores anteriores cuyo valor arrastra y,
/// si lo hay, otro titular al que también se le anota cada consumo.
/// </summary>
internal sealed record UsageOwner(
    Guid UserId,
    IReadOnlyList<Guid> LegacyUserIds,
    Guid? AlsoCountFor = null);

/// <summary>Cupo gratuito de salidas finalizadas del titular actual.</summary>
internal sealed class FinalizedOutputUsageService(
    FileProtectedUsageCounterStore counterStore,
    Func<UsageOwner> currentOwner,
    Func<SubscriptionEntitlements> currentEntitlements)
{
    /// <summary>
    /// Past 50, outputs are still allowed but carry a watermark.
    /// </summary>
    private const int FreeLimit = 50;

    private readonly object gate = new();
    /// <summary>
    /// This holds the highest count seen for each owner. A failed write or unreadable file cannot
    /// lower it within the process.
    /// </summary>
    private readonly Dictionary<Guid, int> knownCounts = new();

    public FinalizedOutputUsage Get()
    {
        // The lock is needed even for reads, because ReadCount updates knownCounts and may write.
        lock (gate) return CreateUsage(ReadCount(currentOwner()));
    }

    /// <summary>
    /// Anota un consumo al titular actual y, si lo hay, al titular que también lleva la cuenta.
    /// Superado el cupo gratuito, la salida se sigue permitiendo pero con marca de agua.
    /// </summary>
    public FinalizedOutputRecordResult TryRecord()
    {
        lock (gate)
        {
            var owner = currentOwner();
            var usage = CreateUsage(ReadCount(owner));
            if (usage.IsUnlimited)
                return new FinalizedOutputRecordResult(true, usage);

            // The count saturates at int.MaxValue instead of overflowing to a negative value.
            var count = usage.HistoricalCount == int.MaxValue ? int.MaxValue : usage.HistoricalCount + 1;
            knownCounts[owner.UserId] = count;
            TryWrite(owner.UserId, count);
            // The backer receives the owner's count, not its own count plus 1. It is skipped when
            // it is the owner itself, to avoid a second write.
            if (owner.AlsoCountFor is { } backer && backer != owner.UserId)
                TryWrite(backer, count);

            // Count 50 has no watermark; count 51 has one.
            return new FinalizedOutputRecordResult(true, CreateUsage(count), count > FreeLimit);
        }
    }

    private int ReadCount(UsageOwner owner)
    {
        var count = knownCounts.GetValueOrDefault(owner.UserId);
        var own = counterStore.Read(owner.UserId);
        // The result is the maximum of memory, the owner's own file and each earlier file, never
        // their sum. For example, own 10 and earlier 30 gives 30.
        count = Math.Max(count, own ?? 0);

        foreach (var legacyUserId in owner.LegacyUserIds)
        {
            if (legacyUserId == owner.UserId) continue;
            var legacy = counterStore.Read(legacyUserId);
            if (legacy is not { } value) continue;
            count = Math.Max(count, value);
        }

        knownCounts[owner.UserId] = count;
        // Writes back only when the owner's file is missing or behind. After that, later reads no
        // longer need the earlier counters.
        if (own is null || own < count) TryWrite(owner.UserId, count);
        return count;
    }

    private void TryWrite(Guid userId, int count)
    {
        // Write failures are ignored. The count still lives in knownCounts for this process.
        try { counterStore.Write(userId, count); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Security.Cryptography.CryptographicException) { }
    }

    private FinalizedOutputUsage CreateUsage(int historicalCount) => new(
        historicalCount,
        FreeLimit,
        currentEntitlements().HasUnlimitedFinalizedOutputs);
}
