using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using TorvoTec.Cuenta.Backend;
using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.AiPhoto;

/// <summary>Cliente de la edición IA de fotos: saldo SnapCoins, regalo de bienvenida, packs de la tienda,
/// precios, estilos y edición de imágenes. Los errores se mapean por código API y, si falta, por estado HTTP.</summary>
internal sealed class AiPhotoService {
    private readonly IBackendApiClient apiClient;

    /// <summary>Errores API codificados (Result.Error.Code) de este servicio, uno por AiFailure.
    /// Prefijo "AiPhoto." para distinguirlos de errores API no codificados.</summary>
    internal static class Errors {
        /// <summary>"AiPhoto.": prefijo de todo Error.Code que emite este servicio.</summary>
        public const string Prefix = "AiPhoto.";

        /// <summary>Fallo → Error tipado (código estable + mensaje del enum).</summary>
        public static Error For(AiFailure failure) {
            // The code is the prefix plus the member name, e.g. AiPhoto.InsufficientCoins; the
            // message is the bare name.
            return new Error(Prefix + failure, failure.ToString());
        }
    }

    /// <summary>
    /// 25 MiB, 26,214,400 bytes: the cap for a decoded or downloaded result.
    /// </summary>
    internal const long MaxResultBytes = 25 * 1024 * 1024;
    internal const int MaxPromptLength = 500;
    internal const int MaxNameLength = 40;
    /// <summary>
    /// Long edits get five times the attempt limit: 150 s with the default 30 s.
    /// </summary>
    private const int LongAttemptFactor = 5;
    /// <summary>
    /// Pending replays are checked up to 5 times, 3 s apart, about 15 s in all.
    /// </summary>
    private const int MaxPendingChecks = 5;
    /// <summary>
    /// For long edits, up to 15 checks 10 s apart, about 150 s.
    /// </summary>
    private const int MaxLongPendingChecks = 15;
    /// <summary>
    /// The wait used between retries; Task.Delay unless another is passed in.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly TimeSpan attemptLimit;
    private readonly TimeSpan downloadLimit;

    /// <param name="apiClient">cliente hacia el Worker de la cuenta; no se desecha aquí.</param>
    public AiPhotoService(IBackendApiClient apiClient) {
        this.apiClient = apiClient;
        delay = Task.Delay;
        attemptLimit = DefaultAttemptLimit;
        downloadLimit = DefaultDownloadLimit;
    }

    /// <summary>Constructor para pruebas: espera propia, tope por intento de edición (attemptLimit) y
    /// tope de la descarga del resultado (downloadLimit).</summary>
    internal AiPhotoService(IBackendApiClient apiClient, Func<TimeSpan, CancellationToken, Task> delay,
        TimeSpan? attemptLimit = null, TimeSpan? downloadLimit = null) : this(apiClient) {
        // The public constructor runs first; these assignments replace its defaults.
        this.delay = delay;
        this.attemptLimit = attemptLimit ?? DefaultAttemptLimit;
        this.downloadLimit = downloadLimit ?? DefaultDownloadLimit;
    }

    /// <summary>Tope propio de la descarga del resultado.</summary>
    private static readonly TimeSpan DefaultDownloadLimit = TimeSpan.FromSeconds(25);

    /// <summary>Saldo SnapCoins de la cuenta (GET snap/store/balance).</summary>
    public async Task<Result<int>> GetBalanceAsync(CancellationToken cancellationToken) {
        var sent = await SendAsync(new BackendApiRequest(
            "snap/store/balance", HttpMethod.Get, Authenticated: true), cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure)
            return Result<int>.Failure(sent.Error);
        // A missing or unreadable balance fails as InvalidResponse instead of reading as zero.
        int? balance = BackendJsonReader.GetInt32(sent.Value.Body, "balance");
        return balance is { } count ? Result<int>.Success(count) : Result<int>.Failure(Errors.For(AiFailure.InvalidResponse)); // Sin balance legible
    }

    /// <summary>Estado actual del regalo de bienvenida (GET snap/store/welcome-gift).</summary>
    public async Task<Result<AiWelcomeGift>> GetWelcomeGiftAsync(CancellationToken cancellationToken) {
        var sent = await SendAsync(new BackendApiRequest(
            "snap/store/welcome-gift", HttpMethod.Get, Authenticated: true), cancellationToken).ConfigureAwait(false);
        return sent.IsFailure ? Result<AiWelcomeGift>.Failure(sent.Error) : ReadGift(sent.Value.Body);
    }

    /// <summary>Canjea el regalo de bienvenida (POST snap/store/welcome-gift/claim, sin body).</summary>
    public async Task<Result<AiWelcomeGift>> ClaimWelcomeGiftAsync(CancellationToken cancellationToken) {
        var sent = await SendAsync(new BackendApiRequest(
            "snap/store/welcome-gift/claim", HttpMethod.Post, Authenticated: true), cancellationToken).ConfigureAwait(false);
        return sent.IsFailure ? Result<AiWelcomeGift>.Failure(sent.Error) : ReadGift(sent.Value.Body);
    }

    /// <summary>Packs web de la tienda (GET snap/store/web-packs), ordenados por coins ascendente.
    /// Se omiten packs sin coins, producto o enlace de pago, y precios sin moneda o importe.</summary>
    public async Task<Result<IReadOnlyList<AiCoinPack>>> GetCoinPacksAsync(CancellationToken cancellationToken) {
        var sent = await SendAsync(
            new BackendApiRequest("snap/store/web-packs", HttpMethod.Get, Authenticated: true), cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure)
            return Result<IReadOnlyList<AiCoinPack>>.Failure(sent.Error);
        var packs = new List<AiCoinPack>();
        foreach (JsonElement item in Items(sent.Value.Body)) {
            int? coins = BackendJsonReader.GetInt32(item, "coins");
            // The null-forgiving operator only quiets the compiler; IsNullOrWhiteSpace below still
            // rejects null.
            string productId = BackendJsonReader.GetDirectString(item, "stripeProductId")!;
            string paymentLink = BackendJsonReader.GetDirectString(item, "paymentLink")!;
            // coins is not > 0 also rejects null, so a pack needs a positive count.
            if (coins is not > 0 || string.IsNullOrWhiteSpace(productId) || string.IsNullOrWhiteSpace(paymentLink))
                continue;
            var prices = new List<AiPackPrice>();
            // FirstArray returns an undefined element when prices is missing, so the pack is kept
            // with no prices.
            JsonElement rates = FirstArray(item, "prices");
            if (rates.ValueKind == JsonValueKind.Array) {
                foreach (JsonElement rate in rates.EnumerateArray()) {
                    string currency = BackendJsonReader.GetDirectString(rate, "currency")!;
                    if (string.IsNullOrWhiteSpace(currency))
                        continue;
                    // Amounts are in the currency's minor units; an unreadable or negative one
                    // drops that price, not the pack.
                    long minorAmount = BackendJsonReader.GetInt64(rate, "amount") is { } unit ? unit : -1; // Sin importe legible → -1
                    if (minorAmount >= 0)
                        prices.Add(new AiPackPrice(currency.Trim(), minorAmount));
                }
            }
            packs.Add(new AiCoinPack(coins!.Value, productId!, BackendJsonReader.GetDirectString(item, "name"), paymentLink!, prices));
        }
        var ordered = new List<AiCoinPack>();
        // OrderBy is stable, so packs with equal coins keep the server order.
        ordered.AddRange(packs.OrderBy(p => p.Coins));
        return Result<IReadOnlyList<AiCoinPack>>.Success(new ReadOnlyCollection<AiCoinPack>(ordered));
    }

    /// <summary>Precio en SnapCoins del producto, o null si el producto no existe o no está activo.</summary>
    public async Task<Result<int?>> GetPriceAsync(string productId, CancellationToken cancellationToken) {
        Result<AiPrice?> offer = await GetOfferAsync(productId, cancellationToken).ConfigureAwait(false);
        // Only the coins are kept; trial counts are dropped.
        return offer.IsFailure ? Result<int?>.Failure(offer.Error) : Result<int?>.Success(offer.Value?.Coins);
    }

    /// <summary>Oferta del producto (GET snap/store/products/{id}): precio, pruebas gratis y pruebas restantes.
    /// null si el producto no existe (404) o está desactivado.</summary>
    public async Task<Result<AiPrice?>> GetOfferAsync(string productId, CancellationToken cancellationToken) {
        // Calls the client directly instead of SendAsync, which would turn the 404 into a Disabled
        // error instead of a null offer.
        Result<BackendApiResponse<JsonElement>> sent = await apiClient.SendAsync<JsonElement>(new BackendApiRequest(
            "snap/store/products/" + Uri.EscapeDataString(productId),
            HttpMethod.Get, Authenticated: true), cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure || sent.Value is null)
            return Result<AiPrice?>.Failure(sent.IsFailure ? sent.Error : BackendApiErrors.InvalidResponse);
        BackendApiResponse<JsonElement> answer = sent.Value!;
        if (answer.StatusCode == (int)HttpStatusCode.NotFound) // Producto inexistente
            return Result<AiPrice?>.Success(null);
        if (!answer.IsSuccessStatusCode)
            return Result<AiPrice?>.Failure(MapStatus(answer));
        // A missing isActive counts as active; only an explicit false disables.
        if (BackendJsonReader.GetBoolean(answer.Body, "isActive") == false) // Desactivado
            return Result<AiPrice?>.Success(null);
        if (BackendJsonReader.GetInt32(answer.Body, "price") is not { } price) // Sin precio legible
            return Result<AiPrice?>.Failure(Errors.For(AiFailure.InvalidResponse));
        // A negative allowance counts as zero.
        int allowance = BackendJsonReader.GetInt32(answer.Body, "freeTrials") ?? 0; // Sin campo: sin prueba gratis
        int base0 = Math.Max(0, allowance);
        int legacy = BackendJsonReader.GetInt32(answer.Body, "freeTrialsRemaining") ?? 0;
        // Example: freeTrials 3 with freeTrialsRemaining 5 gives 3; without freeTrials both are 0.
        int remaining = Math.Clamp(legacy, 0, base0); // Limitado a 0..base0
        return Result<AiPrice?>.Success(new AiPrice(price, base0, remaining));
    }

    /// <summary>Presets de estilo en el idioma indicado.</summary>
    public Task<Result<IReadOnlyList<AiStylePreset>>> GetStylePresetsAsync(string language, CancellationToken cancellationToken)
        => GetPresetsAsync("style", language, cancellationToken);

    /// <summary>Lista presets por tipo e idioma; se omiten los de otro tipo o sin ID.</summary>
    public async Task<Result<IReadOnlyList<AiStylePreset>>> GetPresetsAsync(string type, string language,
        CancellationToken cancellationToken) {
        Result<BackendApiResponse<JsonElement>> sent = await SendAsync(new BackendApiRequest(
            "snap/ai-photo/presets?type=" + Uri.EscapeDataString(type) + "&lang=" + Uri.EscapeDataString(language),
            HttpMethod.Get, Authenticated: true), cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure)
            return Result<IReadOnlyList<AiStylePreset>>.Failure(sent.Error);
        var presets = new List<AiStylePreset>();
        foreach (JsonElement item in Items(sent.Value.Body)) {
            string id = BackendJsonReader.GetDirectString(item, "id")!;
            string? code = BackendJsonReader.GetDirectString(item, "type");
            // Items without a type are kept; with one, it must match the requested type exactly.
            if (string.IsNullOrWhiteSpace(id) || code is not null && code != type)
                continue;// Fuera de tipo, o sin ID utilizable
            // Only style presets are grouped by category; any other category, or none, falls into
            // artistic.
            string groupCode = type == "style" ? BackendJsonReader.GetDirectString(item, "category") switch {
                "character" => "character", "profession" => "profession", _ => "artistic",// Estilos sin categoría conocida → artístico; otros tipos por tipo
            } : type;
            presets.Add(new AiStylePreset(id, BackendJsonReader.GetDirectString(item, "name") ?? id, groupCode,
                BackendJsonReader.GetDirectString(item, "thumbnailUrl")));
        }
        return Result<IReadOnlyList<AiStylePreset>>.Success(presets);
    }

    /// <summary>Combos publicados (tema + acabado) en el idioma indicado; se omiten los incompletos.</summary>
    public async Task<Result<IReadOnlyList<AiStyleCombo>>> GetCombosAsync(string language, CancellationToken cancellationToken) {
        Result<BackendApiResponse<JsonElement>> sent = await SendAsync(new BackendApiRequest(
            "snap/ai-photo/presets/combos?lang=" + Uri.EscapeDataString(language),
            HttpMethod.Get, Authenticated: true), cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure)
            return Result<IReadOnlyList<AiStyleCombo>>.Failure(sent.Error);
        var combos = new List<AiStyleCombo>();
        foreach (JsonElement item in Items(sent.Value.Body)) {
            string? id = BackendJsonReader.GetDirectString(item, "id");
            string? themeId = BackendJsonReader.GetDirectString(item, "themeId");
            string? finishId = BackendJsonReader.GetDirectString(item, "finishId");
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(themeId) || string.IsNullOrWhiteSpace(finishId))
                continue;// Incompleto: no combo utilizable
            combos.Add(new AiStyleCombo(id!, themeId!, finishId!, BackendJsonReader.GetDirectString(item, "name") ?? id!,
                BackendJsonReader.GetDirectString(item, "thumbnailUrl")));
        }
        return Result<IReadOnlyList<AiStyleCombo>>.Success(combos);
    }

    /// <summary>Estilos personalizados de la cuenta para el evento. Acepta el array directo o envuelto en
    /// items|customStyles|data; se omiten los elementos no utilizables.</summary>
    public async Task<Result<IReadOnlyList<AiCustomStyle>>> GetCustomStylesAsync(long eventId, CancellationToken cancellationToken) {
        Result<BackendApiResponse<JsonElement>> sent = await SendAsync(new BackendApiRequest(
            $"snap/ai-photo/custom-styles?eventId={eventId}", HttpMethod.Get, Authenticated: true), cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure)
            return Result<IReadOnlyList<AiCustomStyle>>.Failure(sent.Error);
        JsonElement body = sent.Value.Body;
        // With no known wrapper, Items yields nothing and the result is an empty success.
        JsonElement list = body.ValueKind == JsonValueKind.Array ? body : FirstArray(body, "items", "customStyles", "data");
        var styles = new List<AiCustomStyle>();
        foreach (JsonElement item in Items(list)) {
            AiCustomStyle? style = ReadCustomStyle(item, eventId);
            if (style is not null)
                styles.Add(style);
        }
        return Result<IReadOnlyList<AiCustomStyle>>.Success(styles);
    }

    /// <summary>Crea (id null, POST) o actualiza (PUT con id) un estilo propio con eventId, nombre y prompt recortados.</summary>
    /// <returns>Estilo guardado, leído de customStyle|item|data o del cuerpo directo.</returns>
    public async Task<Result<AiCustomStyle>> SaveCustomStyleAsync(
        string? id, long eventId, string name, string prompt, CancellationToken cancellationToken) {
        // POST and PUT send the same body; only the path and method differ.
        var request = id is null
            ? new BackendApiRequest("snap/ai-photo/custom-styles", HttpMethod.Post, Authenticated: true,
                Body: new { eventId, name = name.Trim(), prompt = prompt.Trim() })
            : new BackendApiRequest("snap/ai-photo/custom-styles/" + Uri.EscapeDataString(id), HttpMethod.Put, Authenticated: true,
                Body: new { eventId, name = name.Trim(), prompt = prompt.Trim() });
        Result<BackendApiResponse<JsonElement>> sent = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure)
            return Result<AiCustomStyle>.Failure(sent.Error);
        JsonElement body = sent.Value.Body;
        // With no wrapper object, the body itself is read as the style.
        AiCustomStyle? saved = ReadCustomStyle(FirstObject(body, "customStyle", "item", "data") ?? body, eventId);
        return saved is null ? Result<AiCustomStyle>.Failure(Errors.For(AiFailure.InvalidResponse)) // Sin estilo en la respuesta
            : Result<AiCustomStyle>.Success(saved);
    }

    /// <summary>Elimina un estilo propio (DELETE).</summary>
    public async Task<Result> DeleteCustomStyleAsync(string id, CancellationToken cancellationToken) {
        Result<BackendApiResponse<JsonElement>> sent = await SendAsync(new BackendApiRequest(
            "snap/ai-photo/custom-styles/" + Uri.EscapeDataString(id), HttpMethod.Delete, Authenticated: true), cancellationToken).ConfigureAwait(false);
        return sent.IsFailure ? Result.Failure(sent.Error) : Result.Success();
    }

    /// <summary>Crea un evento en la nube (POST snap/events/user/{userId}, multipart con name y fecha ISO).</summary>
    /// <returns>Identificador del nuevo evento.</returns>
    public async Task<Result<long>> CreateCloudEventAsync(string userId, string name, DateOnly date,
        CancellationToken cancellationToken) {
        // The date uses the invariant culture so its digits and calendar do not follow the
        // machine's settings.
        var sent = await SendAsync(new BackendApiRequest(
            "snap/events/user/" + Uri.EscapeDataString(userId), HttpMethod.Post, Authenticated: true,
            ContentFactory: () => new MultipartFormDataContent {// Un contenido nuevo en cada envío
                { new StringContent(name), "name" },
                { new StringContent(date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)), "date" }}), cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure)
            return Result<long>.Failure(sent.Error);
        long? id = BackendJsonReader.GetInt64(sent.Value.Body, "id");
        return id is { } createdId ? Result<long>.Success(createdId)
            : Result<long>.Failure(Errors.For(AiFailure.InvalidResponse));// Sin identificador
    }

    /// <summary>Edición IA: POST multipart con el JPEG (image) y los campos del tipo de edición, con Idempotency-Key.
    /// Sin respuesta: un reintento con la misma clave. 409 por bloqueo de compra o clave reutilizada: reintentos
    /// espaciados con clave nueva. Replay pendiente: nuevas consultas con la misma clave hasta agotar los intentos
    /// (entonces Unavailable). Si la descarga del resultado falla, se repite la edición una vez.</summary>
    /// <param name="idempotencyKey">Idempotency-Key opcional; si es null se genera una nueva.</param>
    /// <returns>Imagen editada; PNG si el mimeType lo indica.</returns>
    public async Task<Result<AiEditedImage>> EditAsync(byte[] jpeg, AiEdit edit,
        CancellationToken cancellationToken, string? idempotencyKey = null) {
        // Passing the same key across calls lets the server see them as one edit; by default each
        // call gets a new key.
        string key = idempotencyKey ?? Guid.NewGuid().ToString("D");
        Result<BackendApiResponse<JsonElement>> sent = await PostWithLimitAsync(jpeg, edit, key, cancellationToken).ConfigureAwait(false);
        // The retry keeps the key so the server can treat it as the same request. It happens once;
        // a second missing answer falls through to the failure below.
        if (GotNoAnswer(sent)) {// Sin respuesta: un reintento con la misma clave
            await delay(TimeoutRetryDelay, cancellationToken).ConfigureAwait(false);
            sent = await PostWithLimitAsync(jpeg, edit, key, cancellationToken).ConfigureAwait(false);
        } else if (sent.IsSuccess && sent.Value.StatusCode == (int)HttpStatusCode.Conflict
            && CodeOf(sent.Value.Body) is null or "IDEMPOTENCY_KEY_REUSED") {
            // Bloqueo de compra o clave reutilizada: reintentos con clave nueva
            // (edición larga sin code: 3 s, 6 s, 12 s, 18 s; resto: 3 s).
            TimeSpan[] delays = edit.IsLong && CodeOf(sent.Value.Body) is null
                ? [.. LongLockRetryDelays] : [PurchaseLockRetryDelay];
            // A long edit blocked without a code gets four tries, 3, 6, 12 and 18 s apart; a
            // reused key or a short edit gets one try after 3 s.
            foreach (TimeSpan step in delays) {
                await delay(step, cancellationToken).ConfigureAwait(false);
                // A fresh key each time, since the old one is held by the lock or already spent.
                key = Guid.NewGuid().ToString("D");
                sent = await PostWithLimitAsync(jpeg, edit, key, cancellationToken).ConfigureAwait(false);
                // Stops at the first answer that is not a code-less 409; a lock still present
                // after the last try reaches MapStatus below as Unavailable.
                if (!IsPurchaseLock(sent))
                    break;
            }
        }
        // A success result can still carry no value; that counts as InvalidResponse.
        if (sent.IsFailure || sent.Value is null)
            return Result<AiEditedImage>.Failure(sent.IsFailure ? sent.Error : BackendApiErrors.InvalidResponse);
        if (!sent.Value.IsSuccessStatusCode)
            return Result<AiEditedImage>.Failure(MapStatus(sent.Value));
        // Replay pendiente (idempotentReplay con transacción pending): nuevas consultas con la misma clave.
        int pendingChecks = edit.IsLong ? MaxLongPendingChecks : MaxPendingChecks;
        TimeSpan pendingDelay = edit.IsLong ? LongPendingRetryDelay : PurchaseLockRetryDelay;
        // Each check reposts with the same key so the server replays the same transaction; any
        // failure during the checks ends the edit at once, without the no-answer retry.
        for (int check = 0; check < pendingChecks && IsPending(sent.Value.Body); check++) {
            await delay(pendingDelay, cancellationToken).ConfigureAwait(false);
            sent = await PostWithLimitAsync(jpeg, edit, key, cancellationToken).ConfigureAwait(false);
            if (sent.IsFailure || sent.Value is null)
                return Result<AiEditedImage>.Failure(sent.IsFailure ? sent.Error : BackendApiErrors.InvalidResponse);
            if (!sent.Value.IsSuccessStatusCode)
                return Result<AiEditedImage>.Failure(MapStatus(sent.Value));
        }
        // Still pending after the last check.
        if (IsPending(sent.Value.Body))
            return Result<AiEditedImage>.Failure(Errors.For(AiFailure.Unavailable)); // Sigue en curso tras agotar las consultas
        Result<AiEditedImage> answer = await DownloadResultAsync(sent.Value, cancellationToken).ConfigureAwait(false);
        // Only a failed download repeats the edit; the repeat keeps the key and runs once.
        if (answer.IsSuccess || answer.Error != Errors.For(AiFailure.DownloadFailed)) // Éxito u otro error que no es de descarga
            return answer;
        await delay(TimeoutRetryDelay, cancellationToken).ConfigureAwait(false);
        Result<BackendApiResponse<JsonElement>> retried = await PostWithLimitAsync(jpeg, edit, key, cancellationToken).ConfigureAwait(false);
        // If the repeat fails or is not 2xx, the first DownloadFailed stands; a repeat that is
        // still pending is not checked again.
        return retried.IsSuccess && retried.Value.IsSuccessStatusCode
            ? await DownloadResultAsync(retried.Value, cancellationToken).ConfigureAwait(false)
            : answer;
    }

    /// <summary>Sin respuesta utilizable: fallo Unavailable, o estado 502–504 sin code ni message.</summary>
    private static bool GotNoAnswer(Result<BackendApiResponse<JsonElement>> response) =>
        response.IsFailure
            ? response.Error == BackendApiErrors.Unavailable
            : response.Value is { } answer && answer.StatusCode is >= 502 and <= 504
                && CodeOf(answer.Body) is null && BackendJsonReader.GetDirectString(answer.Body, "message") is null;

    /// <summary>Obtiene la imagen del resultado: imageBase64 si cabe en el tope; si no, descarga imageUrl con
    /// tope de tiempo y de 25 MB. Descarga sin respuesta o sin conexión → DownloadFailed.</summary>
    private async Task<Result<AiEditedImage>> DownloadResultAsync(BackendApiResponse<JsonElement> answer, CancellationToken cancellationToken) {
        // Inline base64 is preferred; when it is too long, invalid or decodes to nothing, imageUrl
        // is tried instead.
        string? base64 = BackendJsonReader.GetDirectString(answer.Body, "imageBase64");
        // A length pre-filter only; TryDecode still enforces MaxResultBytes on the decoded bytes.
        const long Base64Max = 34_952_540; // Base64 de unos 25 MB decodificados
        if (base64 is { Length: > 0 } && base64.Length <= Base64Max) {
            byte[]? bytes = TryDecode(base64);
            if (bytes is not null)
                return Result<AiEditedImage>.Success(new AiEditedImage(bytes,
                    string.Equals(BackendJsonReader.GetDirectString(answer.Body, "mimeType"), "image/png", StringComparison.OrdinalIgnoreCase)));
        }
        string? url = BackendJsonReader.GetDirectString(answer.Body, "imageUrl");
        // No usable image at all is Unavailable, not DownloadFailed, so EditAsync does not repeat
        // the edit for it.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? downloadAddress))
            return Result<AiEditedImage>.Failure(Errors.For(AiFailure.Unavailable));
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The download has its own deadline, separate from the attempt limit.
        limit.CancelAfter(downloadLimit);
        Result<DownloadedFile> download;
        try {
            download = await apiClient.DownloadAsync(downloadAddress, MaxResultBytes, limit.Token).ConfigureAwait(false);
        } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
            download = Result<DownloadedFile>.Failure(BackendApiErrors.Unavailable);
        }
        // Timeouts and offline downloads become DownloadFailed, the one error EditAsync repeats
        // for; other download errors pass through.
        if (download.IsFailure && (download.Error == BackendApiErrors.Unavailable || download.Error == BackendApiErrors.Offline))
            return Result<AiEditedImage>.Failure(Errors.For(AiFailure.DownloadFailed)); // Sin respuesta, sin conexión o tope vencido
        if (download.IsFailure || download.Value is null)
            return Result<AiEditedImage>.Failure(download.IsFailure ? download.Error : BackendApiErrors.InvalidResponse);
        // The mimeType of the edit response wins over the downloaded media type.
        string mime = BackendJsonReader.GetDirectString(answer.Body, "mimeType") ?? download.Value.MediaType;
        bool png = string.Equals(mime, "image/png", StringComparison.OrdinalIgnoreCase);
        return Result<AiEditedImage>.Success(new AiEditedImage(download.Value.Bytes, png));
    }

    /// <summary>Decodifica base64; null si es inválido, vacío o supera 25 MB.</summary>
    private static byte[]? TryDecode(string base64) {
        try {
            byte[] bytes = Convert.FromBase64String(base64);
            // Empty or over-cap results return null so the caller falls back to imageUrl.
            return bytes is { Length: > 0 } && bytes.Length <= MaxResultBytes ? bytes : null;
        } catch (FormatException) {
            return null;
        }
    }

    /// <summary>Envía la edición con tope de tiempo por intento (x5 en ediciones largas); el tope propio
    /// vencido se devuelve como Unavailable.</summary>
    private async Task<Result<BackendApiResponse<JsonElement>>> PostWithLimitAsync(byte[] jpeg, AiEdit edit, string key, CancellationToken cancellationToken) {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each attempt gets its own deadline; it does not cover the waits between attempts.
        limit.CancelAfter(edit.IsLong ? attemptLimit * LongAttemptFactor : attemptLimit);
        try {
            return await PostEditAsync(jpeg, edit, key, limit.Token).ConfigureAwait(false);
        } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
            // The expired deadline becomes Unavailable, which GotNoAnswer treats as no answer; a
            // cancellation by the caller propagates.
            return Result<BackendApiResponse<JsonElement>>.Failure(BackendApiErrors.Unavailable);
        }
    }

    /// <summary>
    /// An unknown edit type throws ArgumentOutOfRangeException, which escapes EditAsync. Style
    /// repeats presetIds once per preset; faces uses the invariant culture.
    /// </summary>
    private Task<Result<BackendApiResponse<JsonElement>>> PostEditAsync(
            byte[] jpeg, AiEdit edit, string key, CancellationToken cancellationToken) {
        (string path, (string Name, string Value)[] fields) = edit switch
        {
            AiEdit.Style s => ("snap/ai-photo/style", [.. s.PresetIds.Select(id => ("presetIds", id))]),
            AiEdit.Background b => ("snap/ai-photo/background", [("presetId", b.PresetId)]),
            AiEdit.Stickers s => ("snap/torvotec-ai/stickers", Fields(
                ("style", s.StyleId), ("faces", s.Faces.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("quality", s.Quality), ("theme", s.Theme))),
            AiEdit.Caricature c => ("snap/torvotec-ai/caricature", Fields(
                ("style", c.StyleId), ("engine", c.Engine), ("quality", c.Quality), ("orientation", c.Orientation), ("theme", c.Theme))),
            AiEdit.SavedCustom c => ("snap/ai-photo/custom", [("customStyleId", c.CustomStyleId)]),
            AiEdit.Prompt p => ("snap/ai-photo/custom", [("prompt", p.Text.Trim())]),
            _ => throw new ArgumentOutOfRangeException(nameof(edit)),
        };
        // El contenido multipart se crea de nuevo en cada envío.
        return apiClient.SendAsync<JsonElement>(new BackendApiRequest(
            path, HttpMethod.Post, Authenticated: true,
            Headers: new Dictionary<string, string>(StringComparer.Ordinal) { ["Idempotency-Key"] = key },
            ContentFactory: () => {
                // Built anew on every call of the factory, from the same jpeg array.
                var part = new ByteArrayContent(jpeg);
                part.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                var form = new MultipartFormDataContent { { part, "image", "photo.jpg" } };
                foreach ((string name, string value) field in fields)
                    form.Add(new StringContent(field.value), field.name);
                return form;
            }, BusinessLockRetriesAfterAcceptance: false), cancellationToken);
    }

    /// <summary>Campos opcionales de la edición: valor vacío = campo no enviado; valores recortados.</summary>
    private static (string Name, string Value)[] Fields(params (string Name, string Value)[] fields) =>
        [.. fields.Where(field => !string.IsNullOrWhiteSpace(field.Value)).Select(field => (field.Name, field.Value.Trim()))];

    /// <summary>Envía la petición: 2xx → respuesta; otro estado → error de MapStatus.</summary>
    private async Task<Result<BackendApiResponse<JsonElement>>> SendAsync(BackendApiRequest request, CancellationToken cancellationToken) {
        // Every non-2xx becomes an error here; GetOfferAsync and the edit post call the client
        // directly because they must read such answers.
        Result<BackendApiResponse<JsonElement>> result = await apiClient.SendAsync<JsonElement>(request, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure || result.Value is null) // Sin respuesta → InvalidResponse
            return Result<BackendApiResponse<JsonElement>>.Failure(result.IsFailure ? result.Error : BackendApiErrors.InvalidResponse);
        return result.Value!.IsSuccessStatusCode
            ? result : Result<BackendApiResponse<JsonElement>>.Failure(MapStatus(result.Value));
    }

    /// <summary>Mapea una respuesta no 2xx a Error: primero por code estable, después por estado HTTP
    /// (400 según el mensaje). 401 → sesión caducada.</summary>
    internal static Error MapStatus(BackendApiResponse<JsonElement> response) {
        string? code = CodeOf(response.Body);
        // Lowercased so the message matching below ignores case.
        string detail = BackendJsonReader.GetDirectString(response.Body, "message")?.ToLowerInvariant() ?? string.Empty;
        // A stable code wins over the status; an unknown code falls back to the status.
        AiFailure failure = code switch { // Código estable
            "WEB_PACKS_UNAVAILABLE" => AiFailure.StoreUnavailable,
            "INSUFFICIENT_SNAPCOINS" => AiFailure.InsufficientCoins,
            "INSUFFICIENT_STORAGE" => AiFailure.StorageFull,
            "AI_PHOTO_PROTECTED_CONTENT" => AiFailure.ProtectedContent,
            "AI_PHOTO_PROMPT_NOT_ALLOWED" => AiFailure.PromptNotAllowed,
            "NO_PEOPLE_DETECTED" => AiFailure.NoPeople,
            "AI_PHOTO_CONTENT_NOT_ALLOWED" => AiFailure.ContentRejected,
            "AI_PHOTO_PRESET_INVALID" or "AI_PHOTO_INPUT_REQUIRED" => AiFailure.PresetInvalid,
            "AI_PHOTO_CUSTOM_STYLE_NOT_FOUND" => AiFailure.CustomStyleNotFound,
            "AI_PHOTO_CUSTOM_STYLE_LIMIT" => AiFailure.CustomStyleLimit,
            "AI_PHOTO_TEXT_TOO_LONG" => AiFailure.TextTooLong,
            "AI_PHOTO_REWRITE_UNAVAILABLE" => AiFailure.RewriteUnavailable,
            "AI_PHOTO_IMAGE_TOO_LARGE" => AiFailure.ImageTooLarge,
            _ => response.StatusCode switch { // Sin code conocido: por estado HTTP
                401 => AiFailure.SessionExpired,
                403 => AiFailure.NotAllowed,
                 400 when detail.Contains("saldo insuficiente", StringComparison.Ordinal) => AiFailure.InsufficientCoins,
                 400 when detail.Contains("se revirtió el cobro", StringComparison.Ordinal)
                     || detail.Contains("rechaz", StringComparison.Ordinal) => AiFailure.ContentRejected,
                404 => AiFailure.Disabled,
                413 => AiFailure.ImageTooLarge,
                429 => AiFailure.RateLimited,
                _ => AiFailure.Unavailable,
            },
        };
        // 401 returns the shared SessionExpired error, without the AiPhoto prefix.
        return failure == AiFailure.SessionExpired ? BackendApiErrors.SessionExpired : Errors.For(failure);
    }

    /// <summary>"code" del cuerpo de error, o null si el cuerpo no es un objeto.</summary>
    private static string? CodeOf(JsonElement body) =>
        body.ValueKind == JsonValueKind.Object ? BackendJsonReader.GetDirectString(body, "code") : null;

    /// <summary>Estado del regalo de bienvenida: claimed obligatorio; amount ausente = 0, nunca negativo.</summary>
    private static Result<AiWelcomeGift> ReadGift(JsonElement body) {
        // claimed must be a readable boolean; a negative amount reads as zero.
        if (BackendJsonReader.GetDirectBoolean(body, "claimed") is not { } claimed) // Sin claimed legible
            return Result<AiWelcomeGift>.Failure(Errors.For(AiFailure.InvalidResponse));
        int amount = BackendJsonReader.GetInt32(body, "amount") ?? 0;
        return Result<AiWelcomeGift>.Success(new AiWelcomeGift(claimed, Math.Max(0, amount)));
    }

    /// <summary>Estilo propio desde un objeto JSON: id obligatorio; nombre vacío → id; null si no es utilizable.</summary>
    private static AiCustomStyle? ReadCustomStyle(JsonElement item, long eventId) {
        if (item.ValueKind != JsonValueKind.Object)
            return null;
        string? id = BackendJsonReader.GetDirectString(item, "id");
        if (string.IsNullOrWhiteSpace(id))
            return null;
        string? name = BackendJsonReader.GetDirectString(item, "name");
        // A blank name falls back to the id; eventId is the one requested, not read from the item.
        return new AiCustomStyle(id!, eventId, string.IsNullOrWhiteSpace(name) ? id : name,
            BackendJsonReader.GetDirectString(item, "prompt"));
    }

    /// <summary>Objetos del array (se omiten los elementos que no son objeto); vacío si no es un array.</summary>
    private static IEnumerable<JsonElement> Items(JsonElement list) =>
        list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object)
            : [];

    /// <summary>Primer array de primer nivel presente bajo alguno de los nombres.</summary>
    private static JsonElement FirstArray(JsonElement body, params string[] names) {
        // A non-array under a name is skipped and the next name tried; with none found the result
        // is default, whose ValueKind is Undefined.
        foreach (string name in names) {
            if (BackendJsonReader.TryGetProperty(body, name, out JsonElement value) && value.ValueKind == JsonValueKind.Array)
                return value;
        }
        return default;
    }

    /// <summary>Primer objeto de primer nivel presente bajo alguno de los nombres.</summary>
    private static JsonElement? FirstObject(JsonElement body, params string[] names) {
        foreach (string name in names) {
            if (BackendJsonReader.TryGetProperty(body, name, out JsonElement value) && value.ValueKind == JsonValueKind.Object)
                return value;
        }
        return null;
    }

    /// <summary>Replay pendiente: idempotentReplay true con transaction.status "pending".</summary>
    private static bool IsPending(JsonElement body) {
        // A missing or false idempotentReplay means the answer is not a pending replay.
        if (BackendJsonReader.GetBoolean(body, "idempotentReplay") != true)
            return false;
        JsonElement? found = FirstObject(body, "transaction");
        return found is { } transaction && BackendJsonReader.GetDirectString(transaction, "status") == "pending";
    }

    /// <summary>Bloqueo de compra: 409 sin code.</summary>
    private static bool IsPurchaseLock(Result<BackendApiResponse<JsonElement>> response) =>
        response.IsSuccess && response.Value.StatusCode == (int)HttpStatusCode.Conflict && CodeOf(response.Value.Body) is null;

    private static readonly TimeSpan TimeoutRetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PurchaseLockRetryDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DefaultAttemptLimit = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LongPendingRetryDelay = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Four lock retries, 39 s of waiting in all.
    /// </summary>
    private static readonly TimeSpan[] LongLockRetryDelays =
        [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(18)];
}
