/*
 * Checks the account service's rules and error paths. Most tests plug a ManejadorFalso into the
 * service, answering each request by path and counting calls. One test uses the shared
 * ServidorDePrueba instead, to exercise real token refresh and expiry. The clock and network
 * delegates given to Crear let a test log in, then move time forward and cut the network before
 * checking access. Retry waits are set to return at once, so retries cost no time.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Cuenta;
using TorvoTec.Cuenta.AiPhoto;
using TorvoTec.Cuenta.Configuration;

namespace TorvoTec.Tests.Cuenta;

/// <summary>Las reglas y los caminos de error en los que descansan los trabajos de la cuenta.</summary>
public sealed class ReglasDeCuentaTests(ServidorDePrueba servidor) : PruebasDeCuenta, IClassFixture<ServidorDePrueba>
{
    /// <summary>
    /// This host is never resolved; the fake handlers answer every request to it.
    /// </summary>
    private static readonly Uri Falso = new("http://servidor.prueba/");

    /// <summary>
    /// Builds a response with a UTF-8 JSON body and the given status.
    /// </summary>
    private static HttpResponseMessage Json(HttpStatusCode estado, string json)
        => new(estado) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>Un servidor de mentira que deja entrar a cualquiera y contesta lo demás con la función.</summary>
    private static ManejadorFalso ServidorFalso(Func<HttpRequestMessage, HttpResponseMessage?> resto) => new(peticion =>
        peticion.RequestUri!.AbsolutePath switch
        {
            "/snap/login" => Json(HttpStatusCode.OK, """{"token":"t1","refreshToken":"r1","id":"u1","email":"ana@ejemplo.es","expiresIn":3600}"""),
            "/snap/users/me" => Json(HttpStatusCode.OK, """{"id":"u1","email":"ana@ejemplo.es","name":"Ana"}"""),
            _ => resto(peticion) ?? Json(HttpStatusCode.NotFound, "{}"),
        });

    /// <summary>
    /// Trace: with no network no request is made (0). A thrown connection error is tried once, a
    /// 500 is retried up to three calls, an HTML body with a 200 is Incompatible, and the default
    /// branch returns 401 for bad credentials.
    /// </summary>
    [Theory]
    [InlineData("sin red", "Cta_Err_SinConexion", 0)]
    [InlineData("sin respuesta", "Cta_Err_NoDisponible", 1)]
    [InlineData("500", "Cta_Err_NoDisponible", 3)] // los 5xx se reintentan
    [InlineData("cuerpo roto", "Cta_Err_Incompatible", 1)]
    [InlineData("401", "Cta_Err_Credenciales", 1)]
    public async Task LosFallosDelTransporteLleganComoErroresDeLaCuenta(string caso, string texto, int peticiones)
    {
        // The default branch would also match "sin red", but in that case the handler is never
        // called.
        var manejador = new ManejadorFalso(_ => caso switch
        {
            "sin respuesta" => throw new HttpRequestException("Connection refused"),
            "500" => Json(HttpStatusCode.InternalServerError, "{}"),
            "cuerpo roto" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>") },
            _ => Json(HttpStatusCode.Unauthorized, "{}"),
        });
        using ServicioDeCuenta cuenta = Crear(Falso, Carpeta(), manejador, hayRed: () => caso != "sin red");
        ResultadoDeCuenta<SesionDeCuenta> sesion = await cuenta.IniciarSesionAsync("ana@ejemplo.es", Clave, recordar: false);
        Assert.Equal(TextosDelNucleo.T(texto), sesion.Motivo);
        // Peticiones counts every call that reached the handler, retries included.
        Assert.Equal(peticiones, manejador.Peticiones);
    }

    [Fact]
    public async Task ElTokenSeRenuevaYCuandoElServidorLoRechazaLaSesionCaduca()
    {
        // Un token que siempre está a menos de un minuto de caducar: cada llamada lo renueva antes.
        servidor.Almacen.VidaDelAcceso = TimeSpan.FromSeconds(30);
        string carpeta = Carpeta();
        (ServicioDeCuenta primera, string correo) = await ConSesionAsync(servidor.Direccion, carpeta, recordar: true);
        // The profile call forces a refresh, which must rewrite the remembered session with the
        // new refresh token.
        Assert.True((await primera.ObtenerPerfilAsync()).Exito);
        // Disposing this instance and building another on the same folder acts like a restart.
        primera.Dispose();

        // Cada token de renovación vale una vez: sólo se restaura si cada renovación reescribió la sesión recordada.
        using ServicioDeCuenta tras = Crear(servidor.Direccion, carpeta);
        Assert.True((await tras.RestaurarSesionAsync()).Exito);
        Assert.True((await tras.ObtenerPerfilAsync()).Exito);
        // The session-expired event is awaited through a TaskCompletionSource; TrySetResult keeps
        // a repeated event from throwing.
        var caducada = new TaskCompletionSource();
        tras.SesionCaducada += (_, _) => caducada.TrySetResult();

        // Cambiar la contraseña cierra en el servidor todas las sesiones de la cuenta.
        Assert.True((await tras.PedirCodigoDeRecuperacionAsync(correo)).Exito);
        // The reset is posted with a separate client, straight to the server, as if done from
        // elsewhere.
        using var http = new HttpClient { BaseAddress = servidor.Direccion };
        (await http.PostAsJsonAsync("snap/login/password/reset",
            new { code = servidor.Almacen.CodigoDeRecuperacion(correo), newPassword = "otraClave1" })).EnsureSuccessStatusCode();

        // The profile call fails once the refresh token is rejected, and the service must then
        // raise SesionCaducada and drop the session.
        Assert.False((await tras.ObtenerPerfilAsync()).Exito);
        await caducada.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(tras.EstaIniciada);
    }

    /// <summary>
    /// The two licences differ only in revalidateAfter, which decides how long the result may be
    /// trusted without asking again.
    /// </summary>
    private const string Activa = """{"product":"torvotec_windows","active":true,"expiresAt":"2030-01-01T00:00:00Z"}""";
    private const string ActivaHasta2030 = """{"product":"torvotec_windows","active":true,"expiresAt":"2030-01-01T00:00:00Z","revalidateAfter":"2030-01-01T00:00:00Z"}""";

    /// <summary>
    /// Trace: a nested "data" with status "trialing" counts as active; another product, an expiry
    /// before the test's start, or no expiry at all do not. A clock 60 minutes behind the server's
    /// Date fails; 7 hours without revalidateAfter exceeds the 6-hour limit. With revalidateAfter,
    /// 3 days offline is within the 7-day grace and 8 days is not.
    /// </summary>
    [Theory]
    [InlineData(Activa, 0, true)]
    [InlineData("""{"data":{"product":"torvotec_windows","status":"trialing","expiresAt":"2030-01-01T00:00:00Z"}}""", 0, true)]
    [InlineData("""{"product":"otro_producto","active":true,"expiresAt":"2030-01-01T00:00:00Z"}""", 0, false)]
    [InlineData("""{"product":"torvotec_windows","active":true,"expiresAt":"2026-05-01T00:00:00Z"}""", 0, false)] // caducada
    [InlineData("""{"product":"torvotec_windows","active":true}""", 0, false)] // sin caducidad no se verifica
    [InlineData(Activa, -60, false)] // el reloj atrasado una hora
    [InlineData(Activa, 7 * 60, false)] // sin revalidateAfter, a las 6 horas hay que volver a preguntar
    [InlineData(ActivaHasta2030, 3 * 24 * 60, true)] // sin red, dentro de los 7 días de gracia
    [InlineData(ActivaHasta2030, 8 * 24 * 60, false)] // sin red más allá de la gracia
    public async Task SoloUnaLicenciaVigenteYComprobadaDaPro(string licencia, int minutosDespues, bool esPro)
    {
        // ahora is captured by the clock lambda, so reassigning it later moves the service's
        // clock.
        DateTimeOffset inicio = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero), ahora = inicio;
        bool hayRed = true;
        // Only the subscription path is answered here. The pattern sets the response's Date header
        // to inicio inline, giving the service a server time to compare its own clock with.
        ManejadorFalso manejador = ServidorFalso(peticion => peticion.RequestUri!.AbsolutePath != "/account/subscription"
            ? null
            : Json(HttpStatusCode.OK, licencia) is var respuesta && (respuesta.Headers.Date = inicio) is { } ? respuesta : null);
        using ServicioDeCuenta cuenta = Crear(Falso, Carpeta(), manejador, () => ahora, () => hayRed);
        Assert.True((await cuenta.IniciarSesionAsync("ana@ejemplo.es", Clave, recordar: false)).Exito);

        (ahora, hayRed) = (inicio.AddMinutes(minutosDespues), false);
        await cuenta.ObtenerAccesoAsync();
        Assert.Equal(esPro, cuenta.AccesoActual.EsPro);
        Assert.Equal(esPro ? PlanDeCuenta.Pro : PlanDeCuenta.Gratis, cuenta.AccesoActual.Plan);
    }

    /// <summary>
    /// Insufficient coins is recognized from the error code or from a message about the balance;
    /// the other statuses map one to one.
    /// </summary>
    [Theory]
    [InlineData(400, """{"code":"INSUFFICIENT_SNAPCOINS"}""", AiFailure.InsufficientCoins)]
    [InlineData(400, """{"message":"Saldo insuficiente para esta edición"}""", AiFailure.InsufficientCoins)]
    [InlineData(400, """{"code":"NO_PEOPLE_DETECTED"}""", AiFailure.NoPeople)]
    [InlineData(401, "{}", AiFailure.SessionExpired)]
    [InlineData(404, "{}", AiFailure.Disabled)]
    [InlineData(429, "{}", AiFailure.RateLimited)]
    [InlineData(503, "{}", AiFailure.Unavailable)]
    public async Task LasNegativasDeLaIaLleganComoSuFallo(int estado, string cuerpo, AiFailure fallo)
    {
        ManejadorFalso manejador = ServidorFalso(peticion => peticion.RequestUri!.AbsolutePath == "/snap/ai-photo/background"
            ? Json((HttpStatusCode)estado, cuerpo)
            : null);
        using ServicioDeCuenta cuenta = Crear(Falso, Carpeta(), manejador);
        Assert.True((await cuenta.IniciarSesionAsync("ana@ejemplo.es", Clave, recordar: false)).Exito);

        // The three bytes are never inspected, because the fake server answers by status alone.
        AiResult<AiEditedImage> editada = await cuenta.ApplyAiEditAsync([1, 2, 3], new AiEdit.Background("playa"));
        Assert.Equal(fallo, editada.Failure);
        // The failure's text must equal what AiReason gives for that failure.
        Assert.Equal(ServicioDeCuenta.AiReason(fallo), editada.Reason);
    }

    [Fact]
    public async Task UnaMiniaturaDeMasDe5MBNoSeDescarga()
    {
        // "/grande.png" returns 5 * 1024 * 1024 + 1 = 5242881 bytes, one over the limit, so it
        // yields null. Any other path returns 1000 bytes, which come back whole.
        var manejador = new ManejadorFalso(peticion => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(new byte[peticion.RequestUri!.AbsolutePath == "/grande.png" ? 5 * 1024 * 1024 + 1 : 1000]),
        });
        using ServicioDeCuenta cuenta = Crear(Falso, Carpeta(), manejador);
        Assert.Null(await cuenta.DownloadAiThumbnailAsync("http://servidor.prueba/grande.png"));
        Assert.Equal(1000, (await cuenta.DownloadAiThumbnailAsync("http://servidor.prueba/pequena.png"))!.Length);
    }

    [Theory]
    [InlineData("1.4.0", false, "http://127.0.0.1:5080", AppEnvironment.ProductionBackendUrl)] // producción: la variable no cuenta
    [InlineData("1.4.0-beta.2", false, "http://127.0.0.1:5080", "http://127.0.0.1:5080/")]
    [InlineData("1.4.0", true, "https://pruebas.ejemplo.es/api/", "https://pruebas.ejemplo.es/api/")]
    [InlineData("1.4.0", true, "http://servidor.prueba:5080/", AppEnvironment.DevelopmentBackendUrl)] // http sólo en esta máquina
    public void ElServidorSoloSeCambiaEnLasVersionesDeDesarrollo(string version, bool depuracion, string variable, string esperado)
    {
        // The environment reader answers only TORVOTEC_BACKEND_BASE_URL and returns null for any
        // other name.
        AppEnvironment entorno = AppEnvironment.Resolve(version, depuracion,
            nombre => nombre == "TORVOTEC_BACKEND_BASE_URL" ? variable : null);
        Assert.Equal(esperado, entorno.BackendBaseUrl);
    }

    [Theory]
    [InlineData(CalidadSticker.Baja, "low")]
    [InlineData(CalidadSticker.Media, "medium")]
    [InlineData(CalidadSticker.Alta, "high")]
    public void LaCalidadDeLosStickersLlegaAlServidorEnSuNombre(CalidadSticker calidad, string enviada)
    {
        // Both the sticker and the caricature generation send the quality as a lowercase English
        // word.
        Assert.Equal(enviada, AiGenerations.Stickers(new ModoSticker { Calidad = calidad }).Quality);
        Assert.Equal(enviada, AiGenerations.Caricature(new ModoCaricatura { Calidad = calidad }).Quality);
    }
}
