/*
 * Serves as the single account facade: the constructor builds one token session,
 * remembered-session store and API client, then wires login, profile, subscription access, plans,
 * purchases, gift codes, AI photo calls and usage counting on top of them. Login, logout and
 * restore are serialized by one semaphore and begin by clearing in-memory state, so tokens, user
 * context, previous local ids and the coin balance are reset together. Most public calls check
 * EstaIniciada, call a service and turn its Result into a ResultadoDeCuenta or AiResult with
 * localized text. Server-reported expiry clears memory and raises SesionCaducada on the captured
 * UI context.
 */
using System.Net.Mail;
using System.Net.Http.Json;
using System.Text.Json;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Cuenta.Authentication;
using TorvoTec.Cuenta.AiPhoto;
using TorvoTec.Cuenta.Backend;
using TorvoTec.Cuenta.Common;
using TorvoTec.Cuenta.Configuration;
using TorvoTec.Cuenta.Subscriptions;
using TorvoTec.Cuenta.Users;

namespace TorvoTec.Cuenta;

/// <summary>
/// Fachada de cuenta. Una instancia posee tokens, perfil y accesos por usuario.
/// </summary>
public sealed class ServicioDeCuenta : IDisposable
{
    private readonly AppEnvironment entorno;
    /// <summary>
    /// Clock shared with the token session, the access service and the subscription service. It
    /// comes from OpcionesDeCuenta.Reloj when one is given, and otherwise reads UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> reloj;
    /// <summary>
    /// Captured in the constructor, so events reach the UI thread only if the instance was created
    /// where a SynchronizationContext was current. When it is null, PostToUi and AlCaducarLaSesion
    /// run handlers on the calling thread.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? contextoDeLaInterfaz;

    /// <summary>
    /// Shared token holder. The API client reads it for authenticated requests, login and restore
    /// fill it, and OlvidarSesionEnMemoria clears it.
    /// </summary>
    private readonly BackendAuthenticationSession tokens;

    private readonly FileRememberedUserSessionStore sesionRecordada;
    private readonly ValvinorApiClient cliente;
    private readonly ValvinorAuthenticationService autenticacion;
    private readonly ValvinorProfileService perfiles;
    private readonly FileWindowsSubscriptionAccessCache cacheDeAcceso;
    private readonly WindowsSubscriptionAccessService acceso;
    private readonly CloudflareTraceWindowsSubscriptionCurrencyResolver moneda;
    private readonly ValvinorWindowsSubscriptionPlanService planes;
    private readonly RevenueCatPurchaseService compras;
    private readonly TimeGiftRedemptionService regalos;
    private readonly AiPhotoService aiPhoto;
    private readonly FileProtectedUsageCounterStore contador;
    private readonly UserSubscriptionService suscripcion;
    private readonly FinalizedOutputUsageService uso;
    /// <summary>
    /// Identity of the current user: local id, backend id, name and login. The profile, access,
    /// subscription and usage services read it, so they follow whoever is signed in without getting
    /// ids per call.
    /// </summary>
    private readonly AccountUserContext contexto = new();
    /// <summary>
    /// One permit, so login, logout and restore never interleave. Profile, access and AI calls do
    /// not take it.
    /// </summary>
    private readonly SemaphoreSlim cambioDeSesion = new(1, 1);

    /// <summary>
    /// Volatile because EstaIniciada reads it from any thread, while async continuations and the
    /// expiry callback replace it.
    /// </summary>
    private volatile SesionDeCuenta? sesionActual;
    /// <summary>
    /// Every local id this user may have stored data under, derived from the backend id and email
    /// variants. The usage owner receives them so counts recorded under an older id still apply.
    /// </summary>
    private IReadOnlyList<Guid> idsAnteriores = Array.Empty<Guid>();
    /// <summary>
    /// True only while CerrarSesionAsync holds the lock. An expiry reported during a voluntary
    /// logout then does not raise SesionCaducada.
    /// </summary>
    private volatile bool cerrandoSesion;

    /// <summary>
    /// Size cap for a downloaded thumbnail: 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    private const long MaxThumbnailBytes = 5L * 1024 * 1024;

    /// <summary>
    /// These are properties, so the text is looked up on every use instead of once.
    /// </summary>
    private static string MotivoSinSesion => TextosDelNucleo.T("Cta_SinSesion");
    private static string MotivoSinSesionGuardada => TextosDelNucleo.T("Cta_SinSesionGuardada");
    private static string MotivoCorreoNoValido => TextosDelNucleo.T("Cta_CorreoNoValido");

    public ServicioDeCuenta() : this(new OpcionesDeCuenta())
    { }

    public ServicioDeCuenta(OpcionesDeCuenta opciones)
    {
        // Creation order matters: later services take earlier ones (tokens, cliente, contexto,
        // cacheDeAcceso, contador, suscripcion) as constructor arguments.
        entorno = AppEnvironment.Current;
        reloj = opciones.Reloj ?? (() => DateTimeOffset.UtcNow);
        contextoDeLaInterfaz = System.Threading.SynchronizationContext.Current;
        // Every file store below lives under this folder; it defaults to the core data root when
        // the options give none.
        var rutas = new TorvoTec.Cuenta.Common.AccountDataPaths(opciones.CarpetaDeDatos ?? TorvoTec.Core.RutasDeDatos.Raiz);
        tokens = new BackendAuthenticationSession(reloj);
        sesionRecordada = new FileRememberedUserSessionStore(rutas.RememberedSession);
        // The client gets the tokens, the remembered-session store and AlCaducarLaSesion as its
        // expiry callback. The server address and HTTP handler can be overridden through the
        // options.
        cliente = new ValvinorApiClient(opciones.DireccionDelServidor ?? new Uri(entorno.BackendBaseUrl), tokens, sesionRecordada, AlCaducarLaSesion, rutas.AppInstanceId, opciones.ManejadorHttp, opciones.HayRed);
        autenticacion = new ValvinorAuthenticationService(cliente, tokens);
        // The profile cache is keyed through a delegate, so each call uses whichever user contexto
        // holds at that moment.
        perfiles = new ValvinorProfileService(cliente, () => contexto.UserId, rutas.BackendProfileCacheDirectory);
        cacheDeAcceso = new FileWindowsSubscriptionAccessCache(rutas.SubscriptionAccessCacheDirectory);
        acceso = new WindowsSubscriptionAccessService(cliente, contexto, cacheDeAcceso, reloj);
        moneda = new CloudflareTraceWindowsSubscriptionCurrencyResolver(opciones.ManejadorHttp);
        planes = new ValvinorWindowsSubscriptionPlanService(cliente, moneda, rutas.SubscriptionPlansCache);
        compras = new RevenueCatPurchaseService(opciones.TokenDeRevenueCat ?? entorno.RevenueCatToken, opciones.RevenueCatDePruebas ?? entorno.RevenueCatSandbox);
        regalos = new TimeGiftRedemptionService(cliente);
        // A retry delay is passed only when the options supply one; otherwise the service's own
        // default applies.
        aiPhoto = opciones.EsperaDeLosReintentos is { } esperaAi
            ? new AiPhotoService(cliente, esperaAi)
            : new AiPhotoService(cliente);
        contador = new FileProtectedUsageCounterStore(rutas.SubscriptionUsageDirectory);
        suscripcion = new UserSubscriptionService(contexto, SubscriptionPlanCatalog.Instance, reloj);
        // The owner and the entitlements are delegates, so each usage read or record reflects the
        // current user and plan.
        uso = new FinalizedOutputUsageService(contador, PropietarioDelUso, suscripcion.GetCurrentEntitlements);
    }

    /// <summary>Se lanza cuando el servidor da la sesión por caducada.</summary>
    public event EventHandler? SesionCaducada;

    public SesionDeCuenta? SesionActual => sesionActual;
    public bool EstaIniciada => sesionActual != null;
    /// <summary>
    /// Fixed allowance shown to the UI. RequiereMarcaDeAgua compares against the FreeLimit reported
    /// by the usage service instead.
    /// </summary>
    public int LimiteGratis => 50;
    /// <summary>
    /// Reads the usage store on every access.
    /// </summary>
    public int ComposicionesUsadas => uso.Get().HistoricalCount;
    /// <summary>
    /// Clamped at zero: with 53 used, 50 − 53 = −3, so 0 is shown.
    /// </summary>
    public int ComposicionesGratisRestantes => Math.Max(0, LimiteGratis - ComposicionesUsadas);
    public bool RequiereMarcaDeAgua
    {
        get
        {
            FinalizedOutputUsage u = uso.Get();
            // No watermark is needed on an unlimited plan. Otherwise reaching the limit triggers
            // it: FreeLimit 50 with HistoricalCount 50 gives true, and 49 gives false.
            return !u.IsUnlimited && u.HistoricalCount >= u.FreeLimit;
        }
    }

    /// <summary>
    /// Rebuilt from the current entitlements on each read, with no network call.
    /// </summary>
    public AccesoDelPlan AccesoActual => CrearAcceso();

    /// <summary>Última respuesta válida en disco, sin esperar a la red.</summary>
    public PerfilDeUsuario? PerfilEnCache
    {
        get
        {
            // Without a session no profile is returned, even if a cache file exists.
            if (!EstaIniciada) return null;
            BackendProfileSnapshot? perfil = perfiles.CachedSnapshot;
            return perfil is null ? null : CrearPerfil(perfil, desdeCache: true);
        }
    }

    public async Task<ResultadoDeCuenta<SesionDeCuenta>> IniciarSesionAsync(string email, string contrasena, bool recordar, CancellationToken cancelacion = default)
    {
        // Input is validated before taking the semaphore, so bad input never waits behind another
        // session change.
        if (!EsCorreoValido(email))
        {
            return ResultadoDeCuenta<SesionDeCuenta>.Fallo(MotivoCorreoNoValido);
        }
        if (string.IsNullOrWhiteSpace(contrasena))
        {
            return ResultadoDeCuenta<SesionDeCuenta>.Fallo(TextosDelNucleo.T("Cta_EscribeContrasena"));
        }

        // If the token is cancelled here, the call throws instead of returning a failure.
        await cambioDeSesion.WaitAsync(cancelacion).ConfigureAwait(false);
        try
        {
            // Drops the previous tokens and user before the request, so a failed login leaves the
            // account signed out rather than in the old session.
            OlvidarSesionEnMemoria();
            Result<BackendLoginResult> resultado = await autenticacion.LoginAsync(email, contrasena, cancelacion).ConfigureAwait(false);
            // A success that carries no value is also reported as a failure.
            if (resultado.IsFailure || resultado.Value is null)
            {
                return ResultadoDeCuenta<SesionDeCuenta>.Fallo(Traducir(resultado.Error));
            }

            BackendLoginResult datos = resultado.Value;
            // Tokens are stored first because the remembered session below is built from them.
            tokens.Set(datos);
            // Read before the local id is chosen, so a remembered session of the same backend user
            // keeps its existing local id.
            RememberedUserSession? recordada = await sesionRecordada.GetRememberedSessionAsync(cancelacion).ConfigureAwait(false);
            Guid idLocal = ResolverIdLocal(datos.BackendUserId, email, recordada);
            contexto.SetCurrentUser(idLocal, datos.BackendUserId, datos.DisplayName, datos.Email);
            // The session is remembered only when asked and when the server issued a refresh
            // token. Otherwise any older remembered session is cleared, so a later restore cannot
            // bring back a different user.
            if (recordar && !string.IsNullOrWhiteSpace(tokens.RefreshToken))
            {
                await sesionRecordada.RememberAsync(
                    new RememberedUserSession(idLocal, tokens.BackendUserId, tokens.AccessToken, tokens.RefreshToken, tokens.AccessTokenExpiresAtUtc),
                    cancelacion).ConfigureAwait(false);
            }
            else
            {
                await sesionRecordada.ClearAsync(cancelacion).ConfigureAwait(false);
            }

            // Built from contexto's values, which SetCurrentUser just filled, rather than directly
            // from the login data.
            var sesion = new SesionDeCuenta(datos.BackendUserId, contexto.DisplayName, contexto.LoginIdentifier);
            sesionActual = sesion;
            // Refreshes subscription access without forcing it. Its result is ignored, so a
            // failure here does not fail the login.
            await acceso.GetOrRefreshAsync(forceRefresh: false, cancellationToken: cancelacion).ConfigureAwait(false);
            // sesionActual can be null again if expiry fired during the access refresh; the local
            // session is returned in that case.
            return ResultadoDeCuenta<SesionDeCuenta>.Bien(sesionActual ?? sesion);
        }
        finally
        {
            cambioDeSesion.Release();
        }
    }

    public async Task<ResultadoDeCuenta> RegistrarAsync(string nombre, string apellidos, string email, string telefono, string contrasena, string? codigoDeDistribuidor = null, CancellationToken cancelacion = default)
    {
        // The surname is not required; a null value is sent as empty text below.
        if (string.IsNullOrWhiteSpace(nombre) || string.IsNullOrWhiteSpace(telefono) || string.IsNullOrWhiteSpace(contrasena))
        {
            return ResultadoDeCuenta.Fallo(TextosDelNucleo.T("Cta_RellenaRegistro"));
        }
        if (!EsCorreoValido(email))
        {
            return ResultadoDeCuenta.Fallo(MotivoCorreoNoValido);
        }
        // The distributor code is checked locally, so a malformed one is reported before any
        // request.
        string? problema = DistributorCodeProblem(codigoDeDistribuidor);
        if (problema is not null)
        {
            return ResultadoDeCuenta.Fallo(problema);
        }
        // The distributor code is normalized before sending.
        return Convertir(await autenticacion.RegisterAsync(
            nombre, apellidos ?? string.Empty, email, telefono, contrasena,
            CodigoDeDistribuidor.Normalizar(codigoDeDistribuidor), cancelacion).ConfigureAwait(false));
    }

    /// <summary>Comprueba el código antes de darlo por válido: el alta no puede fallar por él a última hora.</summary>
    public static string? DistributorCodeProblem(string? codigoDeDistribuidor)
    {
        (DistributorCodeInput lector, _) = CodigoDeDistribuidor.Validate(codigoDeDistribuidor);
        // Any reading other than Invalid passes, so CodigoDeDistribuidor.Validate decides whether
        // an empty code is acceptable.
        return lector is DistributorCodeInput.Invalid
            ? TextosDelNucleo.T("Cta_Err_CodigoDeDistribuidor")
            : null;
    }

    public async Task<ResultadoDeCuenta> PedirCodigoDeRecuperacionAsync(string email, CancellationToken cancelacion = default)
    {
        if (!EsCorreoValido(email))
        {
            return ResultadoDeCuenta.Fallo(MotivoCorreoNoValido);
        }
        // The email is validated locally first; the server's error, if any, is translated.
        return Convertir(await autenticacion.RequestPasswordResetAsync(email, cancelacion).ConfigureAwait(false));
    }

    /// <summary>Con el código que llegó por correo, lo comprueba y pone la contraseña nueva.</summary>
    public async Task<ResultadoDeCuenta> RestablecerContrasenaAsync(string codigo, string contrasenaNueva, CancellationToken cancelacion = default)
    {
        // The code is verified first. The reset call is made only when that succeeds, and either
        // failure comes back translated.
        ResultadoDeCuenta verificado = Convertir(await autenticacion.VerifyPasswordResetAsync(codigo, cancelacion).ConfigureAwait(false));
        if (!verificado.Exito)
        {
            return verificado;
        }
        return Convertir(await autenticacion.ResetPasswordAsync(codigo, contrasenaNueva, cancelacion).ConfigureAwait(false));
    }

    public async Task<ResultadoDeCuenta> CerrarSesionAsync(CancellationToken cancelacion = default)
    {
        await cambioDeSesion.WaitAsync(cancelacion).ConfigureAwait(false);
        // Set after the lock is taken and cleared in finally, so it covers the server logout and
        // the clearing of stored state.
        cerrandoSesion = true;
        try
        {
            // A server logout is only attempted when tokens are in memory. Its result is ignored,
            // so a server failure still clears local state.
            if (tokens.IsAuthenticated)
            {
                await autenticacion.LogoutAsync(cancelacion).ConfigureAwait(false);
            }
            // The remembered file is cleared even when no tokens were in memory.
            await sesionRecordada.ClearAsync(cancelacion).ConfigureAwait(false);
            OlvidarSesionEnMemoria();
            return ResultadoDeCuenta.Bien();
        }
        finally
        {
            cerrandoSesion = false;
            cambioDeSesion.Release();
        }
    }

    public async Task<ResultadoDeCuenta<SesionDeCuenta>> RestaurarSesionAsync(CancellationToken cancelacion = default)
    {
        await cambioDeSesion.WaitAsync(cancelacion).ConfigureAwait(false);
        try
        {
            RememberedUserSession? recordada = await sesionRecordada.GetRememberedSessionAsync(cancelacion).ConfigureAwait(false);
            if (recordada is null)
            {
                return ResultadoDeCuenta<SesionDeCuenta>.Fallo(MotivoSinSesionGuardada);
            }
            // A remembered guest, or a session without backend credentials, cannot be restored.
            // The file is deleted so it is not tried again.
            if (recordada.UserId == AccountUserContext.GuestUserId || !recordada.HasBackendCredentials)
            {
                await sesionRecordada.ClearAsync(cancelacion).ConfigureAwait(false);
                return ResultadoDeCuenta<SesionDeCuenta>.Fallo(MotivoSinSesionGuardada);
            }

            OlvidarSesionEnMemoria();
            // HasBackendCredentials passed above, so the backend id is used without a null check.
            string idDelServidor = recordada.BackendUserId!;
            tokens.Restore(idDelServidor, recordada.AccessToken, recordada.RefreshToken, recordada.AccessTokenExpiresAtUtc);
            // Name and login start empty. A cached profile fills them below, or a profile fetch
            // after the lock does.
            contexto.SetCurrentUser(recordada.UserId, idDelServidor, string.Empty, string.Empty);
            BackendProfileSnapshot? perfilEnCache = perfiles.CachedSnapshot;
            if (perfilEnCache is not null)
            {
                contexto.UpdateIdentity(perfilEnCache.DisplayName, perfilEnCache.Email);
            }
            // Candidates include email-derived ids when the cached profile supplied an email, so
            // usage recorded under those ids keeps counting.
            idsAnteriores = CandidatosDeIdLocal(idDelServidor, contexto.LoginIdentifier);
            // Only cached access is applied, so restoring works without network.
            await acceso.ApplyCachedAsync(cancelacion).ConfigureAwait(false);
            sesionActual = new SesionDeCuenta(idDelServidor, contexto.DisplayName, contexto.LoginIdentifier);
        }
        finally
        {
            cambioDeSesion.Release();
        }

        // The profile is fetched after the lock is released. If the server rejects the tokens
        // during the fetch, expiry clears sesionActual and an expired session is reported below.
        if (string.IsNullOrWhiteSpace(contexto.LoginIdentifier))
        {
            await ObtenerPerfilAsync(cancelacion).ConfigureAwait(false);
        }
        return sesionActual is { } sesion
            ? ResultadoDeCuenta<SesionDeCuenta>.Bien(sesion)
            : ResultadoDeCuenta<SesionDeCuenta>.Fallo(Traducir(BackendApiErrors.SessionExpired));
    }

    /// <summary>
    /// Lee el perfil del usuario activo. Si falla, devuelve la copia en caché marcada como tal.
    /// </summary>
    public async Task<ResultadoDeCuenta<PerfilDeUsuario>> ObtenerPerfilAsync(CancellationToken cancelacion = default)
    {
        if (!EstaIniciada)
        {
            return ResultadoDeCuenta<PerfilDeUsuario>.Fallo(MotivoSinSesion, null);
        }
        // Remembered so that an answer arriving after the user changed is not applied to the new
        // user.
        Guid id = contexto.UserId;
        Result<BackendProfileSnapshot> resultado = await perfiles.GetAsync(cancelacion).ConfigureAwait(false);
        if (resultado.IsSuccess && resultado.Value is not null && contexto.UserId == id)
        {
            contexto.UpdateIdentity(resultado.Value.DisplayName, resultado.Value.Email);
            SesionDeCuenta? actual = sesionActual;
            if (actual is not null)
            {
                // Replaced through with rather than edited, so readers holding the previous
                // session are unaffected.
                sesionActual = actual with
                {
                    Nombre = contexto.DisplayName,
                    Email = contexto.LoginIdentifier
                };
            }
            return ResultadoDeCuenta<PerfilDeUsuario>.Bien(CrearPerfil(resultado.Value, desdeCache: false));
        }

        // The cached profile, if any, is attached to the failure so the UI can still show it. A
        // success with no value is reported as unavailable.
        return ResultadoDeCuenta<PerfilDeUsuario>.Fallo(
            resultado.IsFailure ? Traducir(resultado.Error) : Traducir(BackendApiErrors.Unavailable),
            PerfilEnCache);
    }

    public async Task<ResultadoDeCuenta<AccesoDelPlan>> ObtenerAccesoAsync(bool forzar = false, CancellationToken cancelacion = default)
    {
        if (!EstaIniciada)
        {
            // Even without a session an access value is returned, built from local entitlements
            // with the no-session reason.
            return ResultadoDeCuenta<AccesoDelPlan>.Fallo(MotivoSinSesion, CrearAcceso(MotivoSinSesion));
        }

        Result<WindowsSubscriptionAccessSnapshot> resultado = await acceso.GetOrRefreshAsync(forzar, cancelacion).ConfigureAwait(false);
        // The returned snapshot is not read; the plan is rebuilt from suscripcion's current
        // entitlements. On failure the translated message is also the reason in the access value.
        return resultado.IsSuccess
            ? ResultadoDeCuenta<AccesoDelPlan>.Bien(CrearAcceso())
            : ResultadoDeCuenta<AccesoDelPlan>.Fallo(Traducir(resultado.Error), CrearAcceso(Traducir(resultado.Error)));
    }

    public async Task<ResultadoDeCuenta<bool>> CanjearCodigoAsync(string codigo, CancellationToken cancelacion = default)
    {
        if (!EstaIniciada)
        {
            return ResultadoDeCuenta<bool>.Fallo(MotivoSinSesion, false);
        }
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return ResultadoDeCuenta<bool>.Fallo(TextosDelNucleo.T("Cta_EscribeElCodigo"), false);
        }

        // The gift code is sent as typed; only blank text is rejected locally.
        Result<bool> resultado = await regalos.RedeemAsync(codigo, cancelacion).ConfigureAwait(false);
        if (resultado.IsFailure)
        {
            return ResultadoDeCuenta<bool>.Fallo(Traducir(resultado.Error), false);
        }
        // Access is refreshed with forzar true after a successful redeem. The refresh result does
        // not change the redeem result.
        await ObtenerAccesoAsync(forzar: true, cancelacion).ConfigureAwait(false);
        return ResultadoDeCuenta<bool>.Bien(resultado.Value);
    }

    public async Task<ResultadoDeCuenta<IReadOnlyList<PlanDeSuscripcion>>> ObtenerPlanesAsync(CancellationToken cancelacion = default)
    {
        // The cached catalog is read before the session check, so a signed-out caller still gets
        // the last known plans with the failure.
        WindowsSubscriptionPlanCatalogSnapshot? cache = planes.CachedCatalog;
        IReadOnlyList<PlanDeSuscripcion>? guardados = cache is null ? null : CrearPlanes(cache);
        if (!EstaIniciada)
        {
            return ResultadoDeCuenta<IReadOnlyList<PlanDeSuscripcion>>.Fallo(MotivoSinSesion, guardados);
        }

        // A failed fetch returns the cached plans, if any, alongside the translated message.
        Result<WindowsSubscriptionPlanCatalogSnapshot> resultado = await planes.GetPlansAsync(cancelacion).ConfigureAwait(false);
        return resultado.IsSuccess && resultado.Value is not null
            ? ResultadoDeCuenta<IReadOnlyList<PlanDeSuscripcion>>.Bien(CrearPlanes(resultado.Value))
            : ResultadoDeCuenta<IReadOnlyList<PlanDeSuscripcion>>.Fallo(Traducir(resultado.Error), guardados);
    }

    public Uri? EnlaceDeCompra(string paqueteId, string? moneda = null, string? codigoDeDescuento = null)
    {
        string? usuario = contexto.BackendUserId;
        // Null without a session, a package id or a backend id. The URL carries the backend id,
        // login, currency and discount code.
        return !EstaIniciada || string.IsNullOrWhiteSpace(paqueteId) || string.IsNullOrWhiteSpace(usuario)
            ? null
            : new Uri(compras.GeneratePurchaseUrl(paqueteId, usuario, contexto.LoginIdentifier, moneda, codigoDeDescuento));
    }

    /// <summary>
    /// Código de descuento del distribuidor del usuario, para la pasarela.
    /// Nunca lanza: sin sesión, si el servidor falla o no responde en 5 segundos, es null.
    /// </summary>
    public async Task<string?> CodigoDeDescuentoDeDistribuidorAsync(CancellationToken cancellationToken = default)
    {
        if (!EstaIniciada)
        {
            return null;
        }
        // Linked source: the caller's token still cancels, and the 5 s limit adds its own timeout
        // on top.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limite.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            // Authenticated GET to the discount endpoint. Transport failure and a non-success HTTP
            // status both give null.
            Result<BackendApiResponse<JsonElement>> resultado = await cliente.SendAsync<JsonElement>(
                new BackendApiRequest("snap/subscriptions/me/distributor-discount", HttpMethod.Get, requiresAuth: true),
                limite.Token).ConfigureAwait(false);
            if (resultado.IsFailure || resultado.Value is not { } respuesta || !respuesta.IsSuccessStatusCode)
            {
                return null;
            }
            // Expects a body shaped like {"discount": {"discountCode": "..."}}; any other shape
            // gives null.
            if (respuesta.Body.ValueKind != JsonValueKind.Object
                || !respuesta.Body.TryGetProperty("discount", out JsonElement descuento)
                || descuento.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            string? codigo = BackendJsonReader.GetDirectString(descuento, "discountCode")?.Trim();
            // A code that is blank after trimming is returned as null.
            return string.IsNullOrEmpty(codigo) ? null : codigo;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the 5 s timeout is swallowed here; a cancellation from the caller's own token
            // propagates.
            return null;
        }
    }

    public bool RegistrarComposicionFinalizada()
    {
        // Records one finished composition and returns whether that output must carry the
        // watermark.
        return uso.TryRecord().RequiresWatermark;
    }

    public void AplicarMarcaDeAgua(SkiaSharp.SKBitmap composicion)
    {
        // A null bitmap throws before drawing; the watermark is drawn onto the given bitmap.
        ArgumentNullException.ThrowIfNull(composicion);
        Photos.SubscriptionWatermarkRenderer.Draw(
            composicion,
            SubscriptionPlanCatalog.FreeWatermark);
    }

    /// <summary>Cada vez que el backend devuelve un saldo; null si no hay conexión.</summary>
    public event Action<int?>? SnapCoinBalanceChanged;

    /// <summary>El último saldo (para pintar el botón nada más abrir).</summary>
    public int? LastSnapCoinBalance { get; private set; }

    /// <summary>
    /// Saldo del usuario. Si la sesión cambió mientras tanto, se da por no iniciada.
    /// </summary>
    public async Task<AiResult<int>> GetSnapCoinBalanceAsync(CancellationToken cancellationToken = default)
    {
        if (!EstaIniciada) return NotSignedIn<int>();
        // The backend id is taken before the call and compared after. A balance fetched for a user
        // who has since logged out or switched is reported as not signed in.
        string account = contexto.BackendUserId;
        Result<int> resultado = await aiPhoto.GetBalanceAsync(cancellationToken).ConfigureAwait(false);
        if (!EstaIniciada || contexto.BackendUserId != account) return NotSignedIn<int>();
        if (resultado.IsSuccess)
        {
            // Stored before notifying, so handlers that read LastSnapCoinBalance see the new
            // value.
            LastSnapCoinBalance = resultado.Value;
            // Raised on the UI context when one was captured.
            PostToUi(() => SnapCoinBalanceChanged?.Invoke(resultado.Value));
            return AiResult<int>.Ok(resultado.Value);
        }
        return AiFail<int>(resultado.Error);
    }

    /// <summary>
    /// Sin sesión no hay usuario al que darle nada.
    /// </summary>
    public async Task<AiResult<AiWelcomeGift>> GetWelcomeGiftAsync(CancellationToken cancellationToken = default)
        => EstaIniciada ? ToAi(await aiPhoto.GetWelcomeGiftAsync(cancellationToken).ConfigureAwait(false)) : NotSignedIn<AiWelcomeGift>();

    /// <summary>
    /// Al reclamarlo el servidor ya ha cambiado el saldo, así que el recuento se refresca solo.
    /// </summary>
    public async Task<AiResult<AiWelcomeGift>> ClaimWelcomeGiftAsync(CancellationToken cancellationToken = default)
    {
        // Without a session this returns NotSignedIn, and no request is made.
        if (!EstaIniciada) return NotSignedIn<AiWelcomeGift>();
        Result<AiWelcomeGift> resultado = await aiPhoto.ClaimWelcomeGiftAsync(cancellationToken).ConfigureAwait(false);
        AiResult<AiWelcomeGift> ai = ToAi(resultado);
        // The balance refresh result is ignored; it only updates LastSnapCoinBalance and raises
        // the event.
        if (ai.Success) await GetSnapCoinBalanceAsync(cancellationToken).ConfigureAwait(false);
        return ai;
    }

    /// <summary>El precio vigente del servidor.</summary>
    public async Task<AiResult<int?>> GetAiPriceAsync(string? productId, CancellationToken cancellationToken = default)
        => EstaIniciada ? ToAi(await aiPhoto.GetPriceAsync(productId, cancellationToken).ConfigureAwait(false)) : NotSignedIn<int?>();

    /// <summary>
    /// Same pattern as the other AI reads: without a session it returns NotSignedIn with no
    /// request, and otherwise the service result is mapped by ToAi.
    /// </summary>
    public async Task<AiResult<AiPrice>> GetAiOfferAsync(string productId, CancellationToken cancellationToken = default)
        => EstaIniciada ? ToAi(await aiPhoto.GetOfferAsync(productId, cancellationToken).ConfigureAwait(false)) : NotSignedIn<AiPrice>();

    public async Task<AiResult<IReadOnlyList<AiCoinPack>>> GetCoinPacksAsync(CancellationToken cancellationToken = default)
        => EstaIniciada ? ToAi(await aiPhoto.GetCoinPacksAsync(cancellationToken).ConfigureAwait(false)) : NotSignedIn<IReadOnlyList<AiCoinPack>>();

    /// <summary>
    /// El enlace de pago del pack con el identificador del usuario ya puesto.
    /// </summary>
    public Uri? CoinPaymentUri(AiCoinPack pack)
    {
        // Prefers the user id read from the access token and falls back to contexto's backend id
        // when the token is missing or unreadable.
        string? budget = TokenUserId(tokens.AccessToken) ?? contexto.BackendUserId;
        // Null without a session; otherwise the pack's payment link is built with the id and the
        // login.
        return EstaIniciada ? AiCoinStore.PaymentUri(pack.PaymentLink, budget, contexto.LoginIdentifier) : null;
    }

    public async Task<AiResult<IReadOnlyList<AiStylePreset>>> GetAiStylesAsync(string? language, CancellationToken cancellationToken = default)
        => EstaIniciada ? ToAi(await aiPhoto.GetStylePresetsAsync(language, cancellationToken).ConfigureAwait(false)) : NotSignedIn<IReadOnlyList<AiStylePreset>>();

    public async Task<AiResult<IReadOnlyList<AiStylePreset>>> GetAiPresetsAsync(string type, string? language, CancellationToken cancellationToken = default)
        => EstaIniciada ? ToAi(await aiPhoto.GetPresetsAsync(type, language, cancellationToken).ConfigureAwait(false)) : NotSignedIn<IReadOnlyList<AiStylePreset>>();

    public async Task<AiResult<IReadOnlyList<AiStyleCombo>>> GetAiCombosAsync(string? language, CancellationToken cancellationToken = default)
        => EstaIniciada ? ToAi(await aiPhoto.GetCombosAsync(language, cancellationToken).ConfigureAwait(false)) : NotSignedIn<IReadOnlyList<AiStyleCombo>>();

    /// <summary>Los estilos guardados de un evento.</summary>
    public async Task<AiResult<IReadOnlyList<AiCustomStyle>>> GetAiCustomStylesAsync(long cloudEventId, CancellationToken cancellationToken = default)
        => EstaIniciada ? ToAi(await aiPhoto.GetCustomStylesAsync(cloudEventId, cancellationToken).ConfigureAwait(false)) : NotSignedIn<IReadOnlyList<AiCustomStyle>>();

    public async Task<AiResult<AiCustomStyle>> SaveAiCustomStyleAsync(string? id, long cloudEventId, string name, string prompt, CancellationToken cancellationToken = default)
    {
        if (!EstaIniciada) return NotSignedIn<AiCustomStyle>();
        // Name and prompt are checked locally against the service's limits. MissingText or
        // TextTooLong is returned without a request.
        if (CheckText(name, AiPhotoService.MaxNameLength) is { } invalidoNombre) return AiResult<AiCustomStyle>.Fail(invalidoNombre, AiReason(invalidoNombre));
        if (CheckText(prompt, AiPhotoService.MaxPromptLength) is { } invalidoPrompt) return AiResult<AiCustomStyle>.Fail(invalidoPrompt, AiReason(invalidoPrompt));
        return ToAi(await aiPhoto.SaveCustomStyleAsync(id, cloudEventId, name, prompt, cancellationToken).ConfigureAwait(false));
    }

    public async Task<AiResult<bool>> DeleteAiCustomStyleAsync(string id, CancellationToken cancellationToken = default)
    {
        if (!EstaIniciada) return NotSignedIn<bool>();
        Result resultado = await aiPhoto.DeleteCustomStyleAsync(id, cancellationToken).ConfigureAwait(false);
        // Success always carries true; every failure goes through AiFail.
        return resultado.IsSuccess ? AiResult<bool>.Ok(true) : AiFail<bool>(resultado.Error);
    }

    /// <summary>El id del evento nuevo.</summary>
    public async Task<AiResult<long>> CreateCloudEventAsync(string name, DateOnly date, CancellationToken cancellationToken = default)
    {
        // Needs both a session and a non-blank id; if either is missing, the result reads as not
        // signed in.
        string? budget = TokenUserId(tokens.AccessToken) ?? contexto.BackendUserId;
        return !EstaIniciada || string.IsNullOrWhiteSpace(budget)
            ? NotSignedIn<long>()
            : ToAi(await aiPhoto.CreateCloudEventAsync(budget, name, date, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// El identificador de usuario leído del access token. null si el token no tiene la forma esperada
    /// o no trae ninguno.
    /// </summary>
    internal static string? TokenUserId(string? token)
    {
        // The token must split into exactly three dot-separated parts; a null token or any other
        // count gives null.
        string?[]? partes = token?.Split('.');
        if (partes is not { Length: 3 })
        {
            return null;
        }
        try
        {
            // The middle part is base64url, so '-' and '_' become '+' and '/' before
            // Convert.FromBase64String.
            string base64 = partes[1]!.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4. A 22-character segment gets (4 − 22 % 4) % 4 = 2 '=' signs;
            // a 24-character one gets (4 − 0) % 4 = 0.
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            using JsonDocument claims = JsonDocument.Parse(Convert.FromBase64String(base64));
            // Looks the id up at the root of the claims under the names userId, user_id and sub.
            return BackendJsonReader.GetDirectString(claims.RootElement, "userId", "user_id", "sub");
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // Malformed base64 or JSON gives null; other exceptions are not caught here.
            return null;
        }
    }

    public async Task<AiResult<AiEditedImage>> ApplyAiEditAsync(byte[] jpeg, AiEdit edit, CancellationToken cancellationToken = default, string? idempotencyKey = null)
    {
        if (!EstaIniciada) return NotSignedIn<AiEditedImage>();
        // Rejected locally with no request: a caricature theme longer than AiEdit.MaxThemeLength,
        // or a prompt that is blank or too long after trimming.
        if (edit is AiEdit.Caricature { Theme: { Length: > AiEdit.MaxThemeLength } })
            return AiResult<AiEditedImage>.Fail(AiFailure.TextTooLong, AiReason(AiFailure.TextTooLong));
        if (edit is AiEdit.Prompt p && CheckText(p.Text, AiPhotoService.MaxPromptLength) is { } invalido)
            return AiResult<AiEditedImage>.Fail(invalido, AiReason(invalido));
        // The idempotency key is passed through unchanged to the edit request.
        AiResult<AiEditedImage> ai = ToAi(await aiPhoto.EditAsync(jpeg, edit, cancellationToken, idempotencyKey).ConfigureAwait(false));
        // The balance refresh is started without being awaited, so the edit result returns at
        // once.
        RefreshBalanceQuietlyAsync();
        return ai;
    }

    /// <summary>Miniatura. Si la descarga falla, null: la página se queda como estaba.</summary>
    public async Task<byte[]?> DownloadAiThumbnailAsync(string url, CancellationToken cancellationToken = default)
    {
        // Only absolute URLs are downloaded; anything else gives null without a request.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? destino))
        {
            return null;
        }
        // The client gets MaxThumbnailBytes as its size limit. Any failed result becomes null.
        Result<DownloadedFile> resultado = await cliente.DownloadAsync(destino, MaxThumbnailBytes, cancellationToken).ConfigureAwait(false);
        return resultado.IsSuccess ? resultado.Value.Bytes : null;
    }

    /// <summary>Refresca el saldo tras una edición; sin conexión avisa con null.</summary>
    private async Task RefreshBalanceQuietlyAsync()
    {
        // Only an Offline failure announces null. Other failures leave listeners with the last
        // value they received.
        AiResult<int> balance = await GetSnapCoinBalanceAsync().ConfigureAwait(false);
        if (!balance.Success && balance.Failure == AiFailure.Offline)
            PostToUi(() => SnapCoinBalanceChanged?.Invoke(null));
    }

    private void PostToUi(Action action)
    {
        // Post queues the action for the UI thread, so it runs later. Without a context it runs
        // inline.
        if (contextoDeLaInterfaz is { } contexto) contexto.Post(_ => action(), null);
        else action();
    }

    /// <summary>
    /// Blank text gives MissingText. Length is measured after trimming, so "  abc  " with max 3
    /// passes and "abcd" fails.
    /// </summary>
    private static AiFailure? CheckText(string? text, int maxLength)
        => string.IsNullOrWhiteSpace(text) ? AiFailure.MissingText
            : text.Trim().Length > maxLength ? AiFailure.TextTooLong : null;

    private static AiResult<T> NotSignedIn<T>() => AiResult<T>.Fail(AiFailure.NotSignedIn, MotivoSinSesion);

    private static AiResult<T> ToAi<T>(Result<T> result)
        => result.IsSuccess ? AiResult<T>.Ok(result.Value!) : AiFail<T>(result.Error);

    private static AiResult<T> AiFail<T>(Error error)
    {
        // Three backend codes map directly. "AiPhoto.X" maps to the AiFailure member named X when
        // one exists, and anything else becomes InvalidResponse. For example,
        // "AiPhoto.TextTooLong" gives TextTooLong.
        AiFailure clave = error.Code switch
        {
            "BackendApi.Offline" => AiFailure.Offline,
            "BackendApi.Unavailable" => AiFailure.Unavailable,
            "BackendApi.SessionExpired" => AiFailure.SessionExpired,
            _ when error.Code.StartsWith("AiPhoto.", StringComparison.Ordinal)
                && Enum.TryParse(error.Code["AiPhoto.".Length..], out AiFailure detectado) => detectado,
            _ => AiFailure.InvalidResponse,
        };
        return AiResult<T>.Fail(clave, AiReason(clave));
    }

    /// <summary>
    /// Four failures have fixed text keys. Every other member reads "Ia_Err_" plus its name, so
    /// TextTooLong looks up "Ia_Err_TextTooLong".
    /// </summary>
    public static string AiReason(AiFailure failure) => failure switch
    {
        AiFailure.NotSignedIn => MotivoSinSesion,
        AiFailure.Offline => TextosDelNucleo.T("Cta_Err_SinConexion"),
        AiFailure.SessionExpired => TextosDelNucleo.T("Cta_Err_SesionCaducada"),
        AiFailure.InvalidResponse => TextosDelNucleo.T("Cta_Err_RespuestaInesperada"),
        _ => TextosDelNucleo.T("Ia_Err_" + failure),
    };

    public void Dispose()
    {
        cliente.Dispose();
        moneda.Dispose();
        cambioDeSesion.Dispose();
    }

    /// <summary>
    /// Callback the API client invokes when the server reports the session as expired.
    /// </summary>
    private void AlCaducarLaSesion()
    {
        // Durante un cierre de sesión voluntario no se avisa de caducidad.
        if (cerrandoSesion)
        {
            return;
        }
        // Only memory is cleared here; this method leaves the remembered-session file as it is.
        OlvidarSesionEnMemoria();
        if (contextoDeLaInterfaz is { } contexto)
        {
            // Posted so subscribers handle expiry on the UI thread, whatever thread the client
            // called from.
            contexto.Post(_ => SesionCaducada?.Invoke(this, EventArgs.Empty), null);
        }
        else
        {
            SesionCaducada?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OlvidarSesionEnMemoria()
    {
        // Clears every per-user value held in memory. Session changes call it first so nothing of
        // the previous user survives into the next one.
        sesionActual = null;
        tokens.Clear();
        contexto.ClearCurrentUser();
        idsAnteriores = Array.Empty<Guid>();
        LastSnapCoinBalance = null;
    }

    /// <summary>
    /// The owner combines the machine id with the current local user, or with the guest id when
    /// nobody is signed in. Previous ids only count for a signed-in user.
    /// </summary>
    private UsageOwner PropietarioDelUso()
        => ContadorPorEquipo.Propietario(
            ContadorPorEquipo.IdDelEquipo,
            contexto.HasUser ? contexto.UserId : AccountUserContext.GuestUserId,
            contexto.HasUser ? idsAnteriores : Array.Empty<Guid>());

    /// <summary>
    /// Picks the local id in this order: the remembered session's id if it belongs to the same
    /// backend user; then the first candidate with profile, access or usage data already on disk;
    /// then the id derived from the backend id.
    /// </summary>
    private Guid ResolverIdLocal(string idDelServidor, string? emailEscrito, RememberedUserSession? recordada)
    {
        IReadOnlyList<Guid> candidatos = CandidatosDeIdLocal(idDelServidor, emailEscrito);
        Guid idLocal = recordada is not null
            && recordada.UserId != AccountUserContext.GuestUserId
            && string.Equals(recordada.BackendUserId, idDelServidor, StringComparison.Ordinal)
            ? recordada.UserId
            : candidatos.FirstOrDefault(id =>
                perfiles.HasCache(id) || cacheDeAcceso.Exists(id) || contador.Exists(id));
        // FirstOrDefault gives Guid.Empty when no candidate has data, so the backend-derived id at
        // index 0 is used.
        if (idLocal == Guid.Empty)
        {
            idLocal = candidatos[0];
        }
        // The chosen id comes first, then the other candidates without repeats. Chosen B with
        // candidates [A, B, C] gives [B, A, C].
        idsAnteriores = candidatos.Prepend(idLocal).Distinct().ToArray();
        return idLocal;
    }

    private static IReadOnlyList<Guid> CandidatosDeIdLocal(string idDelServidor, string? email)
    {
        // Index 0 is always the backend-derived id. The trimmed email and its lower-case form can
        // add up to two more, and Distinct drops repeats, so an email already in lower case adds
        // one.
        var candidatos = new List<Guid> { AccountUserContext.DeriveLocalUserId(idDelServidor) };
        if (!string.IsNullOrWhiteSpace(email))
        {
            candidatos.Add(AccountUserContext.DeriveLocalUserId(email.Trim()));
            candidatos.Add(AccountUserContext.DeriveLocalUserId(email.Trim().ToLowerInvariant()));
        }
        return candidatos.Distinct().ToArray();
    }

    private AccesoDelPlan CrearAcceso(string? motivoDeFallo = null)
    {
        SubscriptionEntitlements entitlements = suscripcion.GetCurrentEntitlements();
        // Unlimited finalized outputs means Pro with no reason text.
        if (entitlements.HasUnlimitedFinalizedOutputs)
        {
            return new AccesoDelPlan(
                true,
                PlanDeCuenta.Pro,
                entitlements.ExpiresAtUtc,
                entitlements.LastVerifiedAtUtc,
                MotivoSiNoEsPro: null);
        }
        // An explicit failure message wins over the trust-state text. A free plan with no trust
        // problem reads as free when signed in and as no session otherwise.
        string motivo = motivoDeFallo ?? (entitlements.TrustState switch
        {
            SubscriptionTrustState.NotVerified => TextosDelNucleo.T("Cta_Sub_NoVerificada"),
            SubscriptionTrustState.ClockRolledBack => TextosDelNucleo.T("Cta_Sub_RelojAtrasado"),
            SubscriptionTrustState.Expired => TextosDelNucleo.T("Cta_Sub_Caducada"),
            SubscriptionTrustState.OfflineGraceExceeded => TextosDelNucleo.T("Cta_Sub_SinComprobar"),
            SubscriptionTrustState.RevalidationDue => TextosDelNucleo.T("Cta_Sub_Revalidar"),
            _ => EstaIniciada ? TextosDelNucleo.T("Cta_Sub_Gratuito") : MotivoSinSesion
        });
        return new AccesoDelPlan(
            EsPro: false,
            PlanDeCuenta.Gratis,
            entitlements.ExpiresAtUtc,
            entitlements.LastVerifiedAtUtc,
            motivo);
    }

    private PerfilDeUsuario CrearPerfil(BackendProfileSnapshot perfil, bool desdeCache)
    {
        SubscriptionEntitlements entitlements = suscripcion.GetCurrentEntitlements();
        return new PerfilDeUsuario(
            perfil.DisplayName,
            perfil.Email,
            entitlements.HasUnlimitedFinalizedOutputs ? PlanDeCuenta.Pro : PlanDeCuenta.Gratis,
            contexto.SubscriptionExpiresAtUtc ?? perfil.SubscriptionExpiresAtUtc,
            perfil.SubscriptionStatus,
            desdeCache,
            perfil.SubscriptionProductId,
            perfil.SubscriptionPriceAmount,
            perfil.SubscriptionPriceCurrency,
            perfil.SubscriptionRenewalCancelled);
    }

    /// <summary>
    /// Plans are ordered for display and mapped one to one. Annual plans are labelled annual, and
    /// all others monthly.
    /// </summary>
    private static IReadOnlyList<PlanDeSuscripcion> CrearPlanes(WindowsSubscriptionPlanCatalogSnapshot catalogo)
        => PurchasePlanPresentation.OrderForDisplay(catalogo.Plans)
            .Select(plan =>
            {
                WindowsSubscriptionPlanPrice? precio = PurchasePlanPresentation.DisplayPrice(plan);
                return new PlanDeSuscripcion(
                    plan.Id,
                    plan.PackageId,
                    PurchasePlanPresentation.IsAnnualPlan(plan) ? TextosDelNucleo.T("Cta_Plan_Anual") : TextosDelNucleo.T("Cta_Plan_Mensual"),
                    PurchasePlanPresentation.FormatDisplayPrice(precio) ?? string.Empty,
                    plan.IsDefault,
                    PurchasePlanPresentation.IsAnnualPlan(plan),
                    precio?.Currency ?? catalogo.PreferredCurrency);
            })
            .ToArray();

    /// <summary>
    /// Known backend, auth, subscription and gift codes map to localized texts. Offline,
    /// Unavailable and response errors share one text across both prefixes, and any other code
    /// shows the error's own message.
    /// </summary>
    private static string Traducir(Error error) => error.Code switch
    {
        "BackendApi.Offline" or "BackendAuth.Offline" => TextosDelNucleo.T("Cta_Err_SinConexion"),
        "BackendApi.Unavailable" or "BackendAuth.Unavailable" => TextosDelNucleo.T("Cta_Err_NoDisponible"),
        "BackendApi.InvalidResponse" or "BackendAuth.UnexpectedResponse" => TextosDelNucleo.T("Cta_Err_RespuestaInesperada"),
        "BackendApi.IncompatibleResponse" or "BackendAuth.IncompatibleResponse" => TextosDelNucleo.T("Cta_Err_Incompatible"),
        "BackendApi.SessionExpired" => TextosDelNucleo.T("Cta_Err_SesionCaducada"),
        "BackendAuth.InvalidCredentials" => TextosDelNucleo.T("Cta_Err_Credenciales"),
        "BackendAuth.EmailAlreadyRegistered" => TextosDelNucleo.T("Cta_Err_CorreoYaRegistrado"),
        "BackendAuth.InvalidRegistration" => TextosDelNucleo.T("Cta_Err_RegistroNoValido"),
        "BackendAuth.InvalidDistributorCode" => TextosDelNucleo.T("Cta_Err_CodigoDeDistribuidor"),
        "BackendAuth.InvalidResetCode" => TextosDelNucleo.T("Cta_Err_CodigoNoValido"),
        "BackendAuth.InvalidNewPassword" => TextosDelNucleo.T("Cta_Err_ContrasenaNoValida"),
        "BackendAuth.InvalidRecoveryEmail" => TextosDelNucleo.T("Cta_Err_CorreoRecuperacionNoValido"),
        "BackendAuth.RecoveryRateLimitExceeded" => TextosDelNucleo.T("Cta_Err_DemasiadasSolicitudes"),
        "WindowsSubscription.AuthenticationRequired" => TextosDelNucleo.T("Cta_Err_SuscripcionIniciaSesion"),
        "WindowsSubscription.RevalidationRequired" => TextosDelNucleo.T("Cta_Err_SuscripcionRevalidar"),
        "WindowsSubscription.InvalidResponse" => TextosDelNucleo.T("Cta_Err_SuscripcionRespuesta"),
        "WindowsSubscription.PlansUnavailable" => TextosDelNucleo.T("Cta_Err_PlanesNoDisponibles"),
        "WindowsSubscription.PlansInvalidResponse" => TextosDelNucleo.T("Cta_Err_PlanesRespuesta"),
        "TimeGift.NotFound" => TextosDelNucleo.T("Cta_Err_RegaloNoExiste"),
        "TimeGift.AlreadyRedeemed" => TextosDelNucleo.T("Cta_Err_RegaloYaCanjeado"),
        "TimeGift.Revoked" => TextosDelNucleo.T("Cta_Err_RegaloAnulado"),
        "TimeGift.TooManyAttempts" => TextosDelNucleo.T("Cta_Err_DemasiadosIntentosDeCanje"),
        _ => error.Message
    };

    /// <summary>
    /// Success carries no message; a failure is translated through Traducir.
    /// </summary>
    private static ResultadoDeCuenta Convertir(Result resultado)
        => resultado.IsSuccess
            ? ResultadoDeCuenta.Bien()
            : ResultadoDeCuenta.Fallo(Traducir(resultado.Error));

    private static bool EsCorreoValido(string? email)
        => !string.IsNullOrWhiteSpace(email)
            && MailAddress.TryCreate(email.Trim(), out MailAddress? correo)
            && correo.Address.Contains('.', StringComparison.Ordinal);
}
