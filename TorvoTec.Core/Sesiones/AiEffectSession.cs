namespace TorvoTec.Core.Sesiones;

/// <summary>Resultado de aplicar el efecto de IA al disparo de una sesión (una o varias fotos).</summary>
/// <param name="Photos">Las rutas resultantes, en el orden de la entrada: la versión con efecto donde la hay y la original donde no.</param>
/// <param name="Applied">Cuántas fotos tienen ya su versión con efecto de IA — las recién hechas y las que ya lo tenían.</param>
/// <param name="FirstFailure">Por qué no han llegado todas, o <c>null</c> si han llegado. Solo se guarda la primera: el resto suele repetirlo.</param>
/// <param name="Fresh">Solo las versiones <i>recién hechas</i> en esta llamada.</param>
public sealed record AiEffectOutcome(
    IReadOnlyList<string> Photos,
    int Applied,
    string? FirstFailure,
    IReadOnlyList<string> Fresh);

/// <summary>Resultado de aplicar el efecto a <i>una</i> foto: dónde ha quedado, o por qué no ha quedado su versión con efecto.</summary>
/// <param name="ResultPath"><see langword="null" /> si la foto no tiene su versión con el efecto.</param>
/// <param name="FailureReason">Por qué no la tiene. <see langword="null" /> si la foto sí tiene su versión.</param>
public sealed record AiPhotoStep(string? ResultPath, string? FailureReason)
{
    /// <summary>La foto tiene su versión con el efecto.</summary>
    public static AiPhotoStep Done(string path) => new(path, null);

    /// <summary>La foto no ha recibido su versión, por <paramref name="reason"/>.</summary>
    public static AiPhotoStep Failed(string reason) => new(null, reason);
}

/// <summary>
/// Aplica el efecto de IA a un disparo de varias fotos y lo vuelve a aplicar cuando al pedirlo por primera vez no ha podido
/// acabar.
/// </summary>
/// <remarks>
/// <b>Idempotencia ligada al contenido.</b> La clave de idempotencia de cada foto sale de su contenido (ruta, tamaño y fecha)
/// y se conserva mientras el intento pueda seguir vivo: una repetición de la misma foto usa la misma clave, y una foto nueva
/// (otro contenido) genera una clave nueva. La clave se olvida cuando el intento acaba; si se agotó el plazo o hubo un error
/// inesperado, se conserva.
/// </remarks>
public sealed class AiEffectSession
{
    private readonly Func<int, string, string, CancellationToken, Task<AiPhotoStep>> applyOne;
    /// <summary>
    /// Content key (full path, length, UTC write time) to the path of the finished version. A photo
    /// whose size or write time changes gets a new key, so it is treated as new and processed
    /// again.
    /// </summary>
    private readonly Dictionary<(string Path, long Length, DateTime Modified), string> done = [];
    /// <summary>
    /// Content key to the idempotency key of an attempt that may still be live. Entries are removed
    /// only when an attempt ends normally.
    /// </summary>
    private readonly Dictionary<(string Path, long Length, DateTime Modified), string> keys = [];
    private TimeSpan timeout;

    /// <summary>
    /// <paramref name="applyOne"/> aplica el efecto a la foto del número dado y recibe una clave de idempotencia (la misma para
    /// todos los intentos de una foto que no haya cambiado). <paramref name="limit"/> es el plazo total del disparo: llegado, los
    /// intentos pendientes se dan por fallidos y su clave se conserva para el reintento. <see cref="Timeout.InfiniteTimeSpan"/>
    /// desactiva el plazo.
    /// </summary>
    public AiEffectSession(Func<int, string, string, CancellationToken, Task<AiPhotoStep>> applyOne, TimeSpan limit)
    {
        this.applyOne = applyOne;
        timeout = limit;
    }

    /// <summary>Cuántas fotos (del lote dado) no tienen aún su versión con efecto: las que todavía habrá que aplicar.</summary>
    public int Pending(IReadOnlyList<string> photos)
        => photos.Count(photo => !done.ContainsKey(KeyOf(photo)));

    /// <summary>
    /// Aplica la IA a cada una de las <paramref name="photos"/> que aún no la tengan, en paralelo. Cada resultado se escribe en
    /// su slot, en el orden de la entrada. Si se cancela <paramref name="cancellation"/>, la cancelación se propaga; si solo se
    /// agota el plazo, el intento se da por fallido.
    /// </summary>
    public async Task<AiEffectOutcome> ApplyAsync(IReadOnlyList<string> photos, CancellationToken cancellation)
    {
        // Starts as a copy of the input so that any photo without a result keeps its original
        // path.
        var result = photos.ToArray();
        string? firstFailure = null;
        var applied = 0;
        var fresh = new List<string>();

        // This local shadows the field. It is linked so that either the caller's cancellation or
        // the deadline cancels every attempt. With an infinite limit, only the caller can cancel.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(this.timeout);

        // Los que ya se aplicaron en un intento anterior no salen: se pide la IA solo por los que faltan, y en paralelo.
        var started = new List<(int Index, (string Path, long Length, DateTime Modified) Key, Task<AiPhotoStep> Task)>();
        for (var i = 0; i < photos.Count; i++)
        {
            var key = KeyOf(photos[i]);
            if (done.TryGetValue(key, out var path))
            {
                result[i] = path;
                applied++;
            }
            else
            {
                // These are per-iteration copies, so each lambda captures its own photo and its
                // 1-based number.
                var number = i + 1;
                var photo = photos[i];
                if (!keys.TryGetValue(key, out var idempotencyKey))
                {
                    // A key is generated only when none is kept, so retries of an unchanged photo
                    // send the same key.
                    keys[key] = idempotencyKey = Guid.NewGuid().ToString("D");
                }

                // If the token is already cancelled, Task.Run never starts the delegate and the
                // task ends as cancelled.
                started.Add((i, key, Task.Run(() => applyOne(number, photo, idempotencyKey, timeout.Token), timeout.Token)));
            }
        }

        // All attempts are already running. Awaiting them in input order makes the order of fresh
        // and the choice of firstFailure follow the input, not completion order.
        foreach (var (index, key, task) in started)
        {
            bool keepKey = false;
            AiPhotoStep step;
            try { step = await task.ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                // El plazo ha expirado (no la orden): se da el intento por fallido, pero se conserva la clave de idempotencia
                // para que un reintento de la misma foto la reutilice.
                step = AiPhotoStep.Failed(TimedOutReason);
                keepKey = true;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Unexpected?.Invoke(index + 1, exception);
                // Error inesperado: se conserva la clave, por si la petición llegó al proveedor.
                step = AiPhotoStep.Failed(UnexpectedReason);
                keepKey = true;
            }

            // The attempt has ended, either with a result or with a failure reported by applyOne.
            // A retry will then get a new key.
            if (!keepKey)
            {
                keys.Remove(key);
            }

            // A returned path counts only if the file exists. Otherwise the photo fails like any
            // other.
            if (step.ResultPath is { } path && File.Exists(path))
            {
                result[index] = path;
                done[key] = path;
                fresh.Add(path);
                applied++;
            }
            else
            {
                // Only the earliest failure in input order is kept. A step with no path and no
                // reason is reported as a timeout.
                firstFailure ??= step.FailureReason ?? TimedOutReason;
            }
        }

        return new AiEffectOutcome(result, applied, firstFailure, fresh);
    }

    /// <summary>Motivo con el que queda una foto cuando su intento falla por un error inesperado; el error concreto se notifica por <see cref="Unexpected"/>.</summary>
    public string UnexpectedReason { get; init; } = "error";

    /// <summary>Se llama por cada error inesperado en un intento paralelo (para que el llamador lo registre en el log).</summary>
    public Action<int, Exception>? Unexpected { get; init; }

    /// <summary>Motivo con el que queda una foto cuando se agota el plazo o no llega resultado.</summary>
    public string TimedOutReason { get; init; } = "timeout";

    private static (string, long, DateTime) KeyOf(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing or unreadable file is keyed by its raw path with length -1, so it never
            // matches a key taken from an existing file.
            return info.Exists ? (info.FullName, info.Length, info.LastWriteTimeUtc) : (path, -1, DateTime.MinValue);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (path, -1, DateTime.MinValue);
        }
    }
}
