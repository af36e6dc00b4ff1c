/*
 * Runs an embedded Kestrel web server on selected local-network addresses. It serves per-session
 * photo and clip pages, an event gallery and its wall, embedded CSS and JS, a network test page,
 * and a remote control for the booth. Starting and stopping go through a one-slot semaphore, while
 * the flag snapshot, the running app and the base address are also read by request handlers and
 * link builders. Every request flows through AtenderAsync, then EncaminarAsync, then one route
 * handler; handlers check a scoped token and resolve the event before touching disk. The public
 * link methods join DireccionBase with a freshly minted token, so they return null while the
 * server is stopped.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Storage;

namespace TorvoTec.RedLocal;

/// <summary>
/// Sirve, en la red local del comercio, lo que un invitado ve y lo que un operador usa:
/// la página de cada sesión, la galería y el mural del evento, y el mando de la cabina.
/// </summary>
public sealed partial class ServidorDeRedLocal : IAsyncDisposable
{
    /// <summary>
    /// Once this stop timeout passes, StopAsync is cancelled and the app is disposed anyway.
    /// </summary>
    private static readonly TimeSpan EsperaAlParar = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Maps an event id taken from the URL to its data, or to null when it is unknown. It is called
    /// on each request, so flags such as GaleriaActiva and MandoActivo are always read fresh.
    /// </summary>
    private readonly Func<string, EventoEnRed?> _resolverEvento;
    private readonly IControlRemotoDeCabina _mando;
    private readonly IAlmacenDeClave _almacen;
    /// <summary>
    /// Mints and checks tokens per scope, event and session; it is built on _almacen, so rotating
    /// that key through RegenerarClave affects every token.
    /// </summary>
    private readonly TokensDeRedLocal _tokens;
    /// <summary>
    /// Supplies the addresses to listen on; by default these are the system addresses filtered
    /// through Elegir.
    /// </summary>
    private readonly Func<IReadOnlyList<IPAddress>> _direcciones;
    private readonly Action<string> _anotar;
    /// <summary>
    /// Lets only one start or stop run at a time; request handling never takes it.
    /// </summary>
    private readonly SemaphoreSlim _turno = new(1, 1);

    // Lazy: la primera petición los lee; a partir de ahí los bytes ya están en memoria.
    private readonly Lazy<byte[]> _estilo = new(() => LeerRecurso("estilo.css"));
    private readonly Lazy<byte[]> _script = new(() => LeerRecurso("mando.js"));
    private readonly Lazy<byte[]> _estiloDelMural = new(() => LeerRecurso("mural.css"));
    private readonly Lazy<byte[]> _scriptDelMural = new(() => LeerRecurso("mural.js"));

    /// <summary>
    /// The running app, or null when stopped; Activo is derived from it.
    /// </summary>
    private WebApplication? _app;

    /// <summary>
    /// Ámbitos ofrecidos: galería y mando. Un valor inmutable publicado de un golpe, para que
    /// quien lo lea entre dos cambios no vea una mezcla a medias.
    /// </summary>
    private volatile Instantanea _ajustes = new(false, false);

    /// <summary>
    /// Cap on the wall list: with 80 sessions that have a print, only the first 60 in SesionesDe
    /// order are sent.
    /// </summary>
    internal const int MaximoDelMural = 60;

    /// <summary>
    /// Maximum requests in flight per client IP; the 17th simultaneous request from one address
    /// gets 429.
    /// </summary>
    internal const int MaximoPorCliente = 16;

    // Peticiones en curso de cada cliente; cada petición entra desde su propio hilo.
    private readonly ConcurrentDictionary<IPAddress, int> _enCursoPorCliente = new();

    /// <summary>
    /// Parsed sessions.jsonl per path, valid while the file's last-write time and length both
    /// match; guarded by _candadoDeCache because requests run concurrently.
    /// </summary>
    private readonly Dictionary<string, (DateTime Instante, long Tamano, IReadOnlyList<Sesion> Visto)> _cacheDeSesiones = new();
    private readonly object _candadoDeCache = new();
    /// <summary>
    /// Addresses and port of the listening server; PruebaAsync compares visitors against these
    /// addresses to tell this machine from others.
    /// </summary>
    private IReadOnlyList<IPAddress> _direccionesEnUso = [];
    private string? _preferida;
    private int _puertoEnUso;

    /// <summary>
    /// Only the event resolver and the booth control are required; every other dependency falls
    /// back to a default.
    /// </summary>
    public ServidorDeRedLocal(
        Func<string, EventoEnRed?> resolverEvento,
        IControlRemotoDeCabina mando,
        IAlmacenDeClave? almacen = null,
        Func<IReadOnlyList<IPAddress>>? direcciones = null,
        Action<string>? anotar = null)
    {
        _anotar = anotar ?? (texto => RegistroEnDisco.Anotar("red-local", texto));
        _resolverEvento = resolverEvento;
        _mando = mando;
        _almacen = almacen ?? new AlmacenDeClaveLocal(_anotar);
        // The rotation path is passed only when the store is the local implementation; any other
        // store gives null here.
        _tokens = new TokensDeRedLocal(_almacen, null, (_almacen as AlmacenDeClaveLocal)?.RutaDeRotaciones);
        _direcciones = direcciones
            ?? (() => DireccionesDeRedLocal.Elegir(DireccionesDeRedLocal.LeerDelSistema()));
    }

    /// <summary>
    /// Raised outside the semaphore after a start that reported a change, a stop that really
    /// stopped, a successful key rotation, or an event link rotation.
    /// </summary>
    public event EventHandler? EstadoCambiado;

    /// <summary>Si está atendiendo.</summary>
    public bool Activo => _app is not null;

    /// <summary>Direcciones a las que saldría un enlace recién hecho, con la preferida delante.</summary>
    public IReadOnlyList<IPAddress> DireccionesCandidatas(string? preferida)
        => DireccionesDeRedLocal.Preferir(_direcciones(), preferida);

    /// <summary>
    /// Dirección base con la que construir los enlaces de QR, o <see langword="null"/> si
    /// está parado.
    /// </summary>
    public string? DireccionBase { get; private set; }

    public async Task<ResultadoDeArranque> ArrancarAsync(TorvoTec.Core.Modelo.RedLocal ajustes, CancellationToken cancelacion = default)
    {
        // Disabled settings stop any running server and report Desactivada without touching the
        // other settings.
        if (!ajustes.Habilitada)
        {
            // DetenerAsync takes _turno itself, so it has to run before this method waits on the
            // semaphore.
            await DetenerAsync();
            return ResultadoDeArranque.Fallo(MotivosDeRedLocal.Desactivada);
        }

        var puerto = TorvoTec.Core.Modelo.RedLocal.NormalizarPuerto(ajustes.Puerto);
        // Cancellation also covers the wait for the turn; if it fires here, nothing has changed
        // yet.
        await _turno.WaitAsync(cancelacion);
        ResultadoDeArranque resultado;
        bool cambio;
        try
        {
            // The new flag snapshot is published before starting, so a server that is already
            // running applies new gallery and control flags right away.
            _ajustes = new Instantanea(ajustes.GaleriaDelEvento, ajustes.ControlRemoto);
            _preferida = ajustes.DireccionPreferida;
            (resultado, cambio) = await ArrancarDentroAsync(puerto, cancelacion);
        }
        finally
        {
            // Released in finally so a failed start does not block every later start or stop.
            _turno.Release();
        }

        // Raised after the release, so a handler that starts or stops the server does not wait on
        // a turn this call still holds.
        if (cambio) EstadoCambiado?.Invoke(this, EventArgs.Empty);
        return resultado;
    }

    /// <summary>
    /// Tries to bring back a server on the given addresses and port.
    /// </summary>
    private async Task RecuperarElAnteriorAsync(
        IReadOnlyList<IPAddress>? direcciones, int puerto, CancellationToken cancelacion)
    {
        // Null addresses or a zero port mean there is nothing to restore.
        if (direcciones is null || puerto == 0) return;

        var app = Construir(direcciones, puerto);
        try
        {
            // Only IO and socket errors, for example a port that is now taken, are caught; the app
            // is then disposed and the state stays stopped.
            await app.StartAsync(cancelacion);
            _app = app;
            _direccionesEnUso = direcciones;
            _puertoEnUso = puerto;
            // The first address becomes the host of every link, so the order of the list decides
            // what QR codes carry.
            DireccionBase = $"http://{direcciones[0]}:{puerto}";
            _anotar($"Se mantiene el servidor anterior en el puerto {puerto}.");
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            await app.DisposeAsync();
            _anotar($"El servidor anterior tampoco volvió a arrancar ({ex.GetType().Name}).");
        }
    }

    public async Task DetenerAsync()
    {
        // Waits with no cancellation token, so a stop cannot be abandoned while queued.
        await _turno.WaitAsync();
        bool parado;
        try
        {
            parado = await PararDentroAsync();
        }
        finally
        {
            _turno.Release();
        }

        if (parado) EstadoCambiado?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Cambia la clave compartida: los enlaces que ya estén en circulación dejan de servir,
    /// y los QR viejos con ellos.
    /// </summary>
    public bool RegenerarClave()
    {
        // Rotar reports false when the key could not be changed; then no event is raised.
        var cambiada = _almacen.Rotar();
        _anotar(cambiada ? "Clave de los enlaces regenerada." : "No se pudo regenerar la clave de los enlaces.");
        if (cambiada) EstadoCambiado?.Invoke(this, EventArgs.Empty);
        return cambiada;
    }

    /// <summary>Los enlaces ya emitidos de este evento dejan de servir; los de los demás siguen.</summary>
    public void RotarEnlacesDelEvento(string evento)
    {
        // Unlike RegenerarClave, this only affects tokens for one event, and the event is always
        // raised.
        _tokens.Rotar(evento);
        _anotar("Enlaces de galería y mando del evento renovados.");
        EstadoCambiado?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Enlace de galería del evento, o <see langword="null"/> si no hay red, no se ofrece o el evento no existe.</summary>
    public string? EnlaceDeGaleria(string evento)
    {
        // Needs both the server-wide gallery flag and the event's GaleriaActiva; an unknown event
        // also gives null.
        if (!_ajustes.Galeria || _resolverEvento(evento) is not { GaleriaActiva: true })
            return null;

        return Construir(AmbitoDeAcceso.Galeria, evento, null,
            t => EnlacesDeRedLocal.Galeria(evento, t));
    }

    /// <summary>Enlace del mural del evento.</summary>
    public string? EnlaceDelMural(string evento)
    {
        // Same gate as the gallery link. Both pages are answered by GaleriaAsync, which checks a
        // gallery-scope token.
        if (!_ajustes.Galeria || _resolverEvento(evento) is not { GaleriaActiva: true })
            return null;

        return Construir(AmbitoDeAcceso.Galeria, evento, null,
            t => EnlacesDeRedLocal.Mural(evento, t));
    }

    /// <summary>Enlace de una sesión concreta, o <see langword="null"/> si no se puede firmar.</summary>
    public string? EnlaceDeSesion(string evento, string sesion)
    {
        // The session id is checked here, and the event id is checked inside Construir.
        if (!EnlacesDeRedLocal.EsIdValido(sesion)) return null;

        return Construir(AmbitoDeAcceso.Sesion, evento, sesion,
            t => EnlacesDeRedLocal.Sesion(evento, sesion, t));
    }

    /// <summary>Enlace de prueba, con el que comprobar la red sin abrir ningún evento.</summary>
    public string? EnlaceDePrueba()
        => Construir(AmbitoDeAcceso.Prueba, "prueba", null, EnlacesDeRedLocal.Prueba);

    /// <summary>Última visita de la prueba desde otro dispositivo.</summary>
    public PruebaExterna? UltimaPruebaExterna { get; private set; }

    /// <summary>
    /// Raised on the request's thread when a test visit comes from another device.
    /// </summary>
    public event EventHandler? PruebaRecibida;

    /// <summary>Enlace del mando del evento, o <see langword="null"/> si no se ofrece.</summary>
    public string? EnlaceDelMando(string evento)
    {
        // Needs both the server-wide control flag and the event's MandoActivo.
        if (!_ajustes.Mando || _resolverEvento(evento) is not { MandoActivo: true })
            return null;

        return Construir(AmbitoDeAcceso.Mando, evento, null,
            t => EnlacesDeRedLocal.Mando(evento, t));
    }

    public async ValueTask DisposeAsync()
    {
        // The stop must finish before the semaphore is disposed, because DetenerAsync waits on it.
        await DetenerAsync();
        _turno.Dispose();
    }

    /// <summary>
    /// Una dirección base de éste, con la ruta y la clave de <paramref name="ambito"/>.
    /// <c>null</c> si no hay servidor o no se ha podido acuñar la clave.
    /// </summary>
    private string? Construir(AmbitoDeAcceso ambito, string evento, string? sesion, Func<string, string> ruta)
    {
        // The base is read once so a concurrent stop cannot null it between the check and its use.
        var baseFija = DireccionBase;
        if (baseFija is null || !EnlacesDeRedLocal.EsIdValido(evento)) return null;

        // Token creation can yield null, which means no link is returned.
        var token = _tokens.Crear(ambito, evento, sesion);
        return token is null ? null : baseFija + ruta(token);
    }

    /// <remarks>
    /// Dice <see langword="true"/> sólo si había un servidor que parar.
    /// </remarks>
    private async Task<bool> PararDentroAsync()
    {
        // The reference is cleared before stopping, so Activo and the link builders report stopped
        // while the shutdown is still in progress.
        var app = _app;
        if (app is null) return false;

        _app = null;
        DireccionBase = null;

        // La parada tiene un plazo; pasado éste se deja de esperar.
        using var espera = new CancellationTokenSource(EsperaAlParar);
        try
        {
            // Cancellation from the timeout is swallowed so that disposal always runs.
            await app.StopAsync(espera.Token);
        }
        catch (OperationCanceledException) { }
        await app.DisposeAsync();

        _anotar("Servidor parado.");
        return true;
    }

    /// <summary>
    /// Builds the app but does not start it; the caller runs StartAsync, which is when the
    /// addresses get bound.
    /// </summary>
    private WebApplication Construir(IReadOnlyList<IPAddress> direcciones, int puerto)
    {
        // Sin los servicios del host: nada de consola, ni de señales, ni de configuración.
        var opciones = new WebApplicationOptions
        {
            ApplicationName = typeof(ServidorDeRedLocal).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        };
        // The empty builder registers no default hosting services, so Kestrel has to be added
        // explicitly below.
        var builder = WebApplication.CreateEmptyBuilder(opciones);

        builder.WebHost.UseKestrelCore().ConfigureKestrel(opciones =>
        {
            // Sin cabecera Server en las respuestas.
            opciones.AddServerHeader = false;

            // Límites estrechos: aquí no se sube nada.
            opciones.Limits.MaxRequestBodySize = 1024;
            // Caps all request headers together at 16 KiB.
            opciones.Limits.MaxRequestHeadersTotalSize = 16 * 1024;
            // A server-wide connection limit, on top of the per-client request limit.
            opciones.Limits.MaxConcurrentConnections = 100;

            // One listener per address, all on the same port.
            foreach (var direccion in direcciones)
                opciones.Listen(direccion, puerto);
        });

        var servidor = builder.Build();
        // Installs AtenderAsync as the only terminal handler; there is no routing middleware, and
        // EncaminarAsync does all the routing.
        servidor.Run(AtenderAsync);
        return servidor;
    }

    private async Task AtenderAsync(HttpContext contexto)
    {
        var respuesta = contexto.Response;

        // These headers are set first so that even 403 and 429 answers carry them.
        respuesta.Headers["X-Content-Type-Options"] = "nosniff";
        respuesta.Headers["X-Frame-Options"] = "DENY";
        respuesta.Headers["Referrer-Policy"] = "no-referrer";
        respuesta.Headers["X-Robots-Tag"] = "noindex, nofollow";
        // Everything is limited to the same origin and inline code is blocked, which is why the
        // CSS and JS are served as files under /recursos.
        respuesta.Headers["Content-Security-Policy"] =
            "default-src 'none'; img-src 'self'; media-src 'self'; style-src 'self'; "
            + "script-src 'self'; connect-src 'self'; base-uri 'none'; form-action 'none'; "
            + "frame-ancestors 'none'";

        // Sólo para clientes de la red local, y sólo para peticiones dirigidas a una IP.
        if (!DireccionesDeRedLocal.EsClientePermitido(contexto.Connection.RemoteIpAddress)
            || !IPAddress.TryParse(contexto.Request.Host.Host, out _))
        {
            // A Host that does not parse as an IP literal, such as a hostname, also gets 403.
            respuesta.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var cliente = contexto.Connection.RemoteIpAddress!;
        // The counter is raised first and checked after: with 16 in flight, the next request makes
        // 17, is counted back down through Soltar, and gets 429.
        if (_enCursoPorCliente.AddOrUpdate(cliente, 1, (_, n) => n + 1) > MaximoPorCliente)
        {
            Soltar(cliente);
            respuesta.StatusCode = StatusCodes.Status429TooManyRequests;
            return;
        }

        try
        {
            // Whatever the outcome, finally gives this client's slot back.
            await EncaminarAsync(contexto);
        }
        catch (OperationCanceledException) when (contexto.RequestAborted.IsCancellationRequested)
        {
            // El cliente se fue, o se paró el servidor: no hay a quién contestar.
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged with the method and path. A 500 is set only if the
            // headers have not gone out yet; otherwise the response simply ends.
            _anotar($"{contexto.Request.Method} {contexto.Request.Path}: [{ex.GetType().Name}] {ex.Message}");

            if (!respuesta.HasStarted)
                respuesta.StatusCode = StatusCodes.Status500InternalServerError;
        }
        finally
        {
            Soltar(cliente);
        }
    }

    /// <summary>Descuenta el cliente del recuento, y lo retira cuando ya no le queda ninguna en curso.</summary>
    private void Soltar(IPAddress cliente)
    {
        // A cero o por debajo se retira: el diccionario sólo guarda clientes con algo en curso.
        if (_enCursoPorCliente.AddOrUpdate(cliente, 0, (_, n) => n - 1) <= 0)
            _enCursoPorCliente.TryRemove(cliente, out _);
    }

    /// <summary>
    /// Parses the path and sends each request to its handler.
    /// </summary>
    private async Task EncaminarAsync(HttpContext contexto)
    {
        var peticion = contexto.Request;
        // Empty segments are dropped, so /g//ev/ becomes ["g","ev"]; a null path gives an empty
        // array, which ends in 404.
        var partes = peticion.Path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries) ?? [];

        // Sólo lectura: GET o HEAD.
        var guardada = HttpMethods.IsGet(peticion.Method) || HttpMethods.IsHead(peticion.Method);

        // El evento de las rutas de sesión, galería y mando se valida antes de acercarse al disco.
        if (partes.Length >= 2 && partes[0] is "p" or "g" or "r" && !EnlacesDeRedLocal.EsIdValido(partes[1]))
        {
            // An invalid event id under p, g or r gets 404 before any handler runs.
            await NoEncontradaAsync(contexto);
            return;
        }

        // The session, gallery, test and resource routes match only GET or HEAD; the /r routes
        // take any method because MandoAsync checks methods itself, and everything else gets 404.
        switch (partes)
        {
            case ["p", var evento, var sesion, var accion] when guardada:
                await SesionAsync(contexto, evento, sesion, accion);
                break;

            case ["g", var evento, ..] when guardada:
                await GaleriaAsync(contexto, evento, partes);
                break;

            case ["r", var evento, ..]:
                await MandoAsync(contexto, evento, partes);
                break;

            case ["p", var evento, var sesion] when guardada:
                await SesionAsync(contexto, evento, sesion, null);
                break;

            case ["t", "prueba"] when guardada:
                await PruebaAsync(contexto);
                break;

            case ["recursos", "estilo.css"] when guardada:
                // The embedded files are sent with no-cache, so browsers revalidate them on each
                // use.
                await EscribirAsync(contexto, _estilo.Value, "text/css; charset=utf-8", "no-cache");
                break;

            case ["recursos", "mando.js"] when guardada:
                await EscribirAsync(contexto, _script.Value, "text/javascript; charset=utf-8", "no-cache");
                break;

            case ["recursos", "mural.css"] when guardada:
                await EscribirAsync(contexto, _estiloDelMural.Value, "text/css; charset=utf-8", "no-cache");
                break;

            case ["recursos", "mural.js"] when guardada:
                await EscribirAsync(contexto, _scriptDelMural.Value, "text/javascript; charset=utf-8", "no-cache");
                break;

            default:
                await NoEncontradaAsync(contexto);
                break;
        }
    }

    private async Task PruebaAsync(HttpContext contexto)
    {
        // The k query value must be a test-scope token for the fixed event name prueba.
        if (!_tokens.EsValido(AmbitoDeAcceso.Prueba, "prueba", null, contexto.Request.Query["k"].ToString()))
        {
            await NoEncontradaAsync(contexto);
            return;
        }

        // Una IPv4 mapeada a IPv6 se compara en su forma IPv4.
        var cliente = contexto.Connection.RemoteIpAddress;
        if (cliente is { IsIPv4MappedToIPv6: true })
            cliente = cliente.MapToIPv4();

        if (EsOtroDispositivo(cliente, _direccionesEnUso))
        {
            // Only visits from another device are recorded and announced; visits from this machine
            // still get the page.
            UltimaPruebaExterna = new PruebaExterna(cliente!, DateTimeOffset.Now);
            _anotar($"Prueba desde otro dispositivo ({cliente}).");
            PruebaRecibida?.Invoke(this, EventArgs.Empty);
        }

        await HtmlAsync(contexto, PaginasDeRedLocal.Prueba());
    }

    /// <summary>Si la visita viene de otro equipo: ni del bucle local ni de una dirección propia.</summary>
    internal static bool EsOtroDispositivo(IPAddress? cliente, IReadOnlyList<IPAddress>? propias)
        => cliente is not null
            && !IPAddress.IsLoopback(cliente)
            && !(propias?.Contains(cliente) ?? false);

    /// <summary>
    /// Serves the page, image, clip or download of one session.
    /// </summary>
    private async Task SesionAsync(HttpContext contexto, string evento, string sesion, string? accion)
    {
        // A bad id, a bad token bound to this event and session, or an unknown event all get the
        // same 404.
        if (!EnlacesDeRedLocal.EsIdValido(sesion)
            || !_tokens.EsValido(AmbitoDeAcceso.Sesion, evento, sesion, contexto.Request.Query["k"].ToString())
            || _resolverEvento(evento) is not { } un)
        {
            await NoEncontradaAsync(contexto);
            return;
        }

        // The session counts as real only if its 1x print or its clip exists on disk.
        var carpetas = new EstructuraDeCarpetas(un.Carpeta);
        var rutaPegatina = carpetas.RutaImpresion1x(sesion);
        var pegatina = File.Exists(rutaPegatina);
        var clip = BuscarClip(carpetas, sesion);

        // Una sesión sin pegatina ni clip no se corresponde con nada del evento.
        if (!pegatina && clip is null)
        {
            await NoEncontradaAsync(contexto);
            return;
        }

        // The type comes from the clip's extension; with no clip it is video/mp4 and is never
        // sent.
        var tipoDelClip = TipoDeClip(clip);

        switch (accion)
        {
            // Each action needs its own material; for example, video on a session that only has a
            // print falls through to 404.
            case "imagen" when pegatina:
                await FicheroAsync(contexto, rutaPegatina, "image/jpeg", null);
                break;

            case "descarga" when pegatina:
                await FicheroAsync(contexto, rutaPegatina, "image/jpeg", $"torvotec-{sesion}.jpg");
                break;

            case "video" when clip is not null:
                await FicheroAsync(contexto, clip, tipoDelClip, null);
                break;

            case "descarga-video" when clip is not null:
                await FicheroAsync(contexto, clip, tipoDelClip, $"torvotec-{sesion}{Path.GetExtension(clip)}");
                break;

            case null:
                var bandeja = $"/p/{evento}/{sesion}";
                // The incoming token is escaped again so every link on the page carries it.
                var consulta = $"?k={Uri.EscapeDataString(contexto.Request.Query["k"].ToString())}";

                var pagina = PaginasDeRedLocal.Sesion(un.Nombre, new SesionEnPagina(
                    pegatina ? $"{bandeja}/imagen{consulta}" : null,
                    pegatina ? $"{bandeja}/descarga{consulta}" : null,
                    clip is null ? null : $"{bandeja}/video{consulta}",
                    clip is null ? null : $"{bandeja}/descarga-video{consulta}",
                    tipoDelClip == "image/gif"));

                await HtmlAsync(contexto, pagina);
                break;

            default:
                await NoEncontradaAsync(contexto);
                break;
        }
    }

    /// <summary>El vídeo o la animación de una sesión, con el nombre de fichero real (hay de ambas).</summary>
    private string? BuscarClip(EstructuraDeCarpetas carpetas, string idDeSesion)
    {
        // Looks the id up in the whole cached session list.
        var sesion = LeerSesiones(carpetas).FirstOrDefault(s => s.Id == idDeSesion);
        return sesion is null ? null : ResolverClip(carpetas, sesion);
    }

    private static string? ResolverClip(EstructuraDeCarpetas carpetas, Sesion sesion)
    {
        // Only the file name of the stored path is kept and looked for in Animated, then Videos;
        // for x/abc.mp4 that gives Videos/abc.mp4 when there is no Animated/abc.mp4.
        if (sesion.RutaAnimacion is not { } relativa) return null;

        var nombre = Path.GetFileName(relativa);
        foreach (var carpeta in new[] { carpetas.Animated, carpetas.Videos })
        {
            var ruta = Path.Combine(carpeta, nombre);
            if (File.Exists(ruta)) return ruta;
        }

        return null;
    }

    /// <summary>
    /// A .gif extension in any case gives image/gif; anything else, including null, gives
    /// video/mp4.
    /// </summary>
    private static string TipoDeClip(string? ruta)
        => string.Equals(Path.GetExtension(ruta), ".gif", StringComparison.OrdinalIgnoreCase)
            ? "image/gif"
            : "video/mp4";

    /// <summary>Tipo de una imagen por su extensión; JPEG si no es PNG ni WebP.</summary>
    private static string TipoDeImagen(string ruta) => Path.GetExtension(ruta)
        .ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg",
        };

    /// <summary>
    /// Returns the sessions of the index, parsing it again only when its write time or size has
    /// changed.
    /// </summary>
    private IReadOnlyList<Sesion> LeerSesiones(EstructuraDeCarpetas carpetas)
    {
        var ruta = Path.Combine(carpetas.Raiz, "sesiones.jsonl");

        try
        {
            var info = new FileInfo(ruta);
            // A missing index gives an empty list and leaves the cache as it is.
            if (!info.Exists) return Array.Empty<Sesion>();

            lock (_candadoDeCache)
            {
                // The lock is not held while parsing, so two requests can both parse and the last
                // one to finish fills the cache.
                if (_cacheDeSesiones.TryGetValue(ruta, out var en)
                    && en.Instante == info.LastWriteTimeUtc && en.Tamano == info.Length)
                    return en.Visto;
            }

            var sesiones = new RepositorioDeSesiones(carpetas.Raiz, null, null).Listar();
            lock (_candadoDeCache) _cacheDeSesiones[ruta] = (info.LastWriteTimeUtc, info.Length, sesiones);
            return sesiones;
        }
        catch (IOException)
        {
            // On an IO error, for example while the file is being written, the last cached list is
            // returned, or an empty one if there is none.
            lock (_candadoDeCache)
                return _cacheDeSesiones.TryGetValue(ruta, out var en) ? en.Visto : Array.Empty<Sesion>();
        }
    }

    /// <summary>
    /// Every /g route needs the gallery flag, a gallery-scope token and an event with
    /// GaleriaActiva.
    /// </summary>
    private async Task GaleriaAsync(HttpContext contexto, string evento, string[] partes)
    {
        if (!_ajustes.Galeria
            || !_tokens.EsValido(AmbitoDeAcceso.Galeria, evento, null, contexto.Request.Query["k"].ToString())
            || _resolverEvento(evento) is not { GaleriaActiva: true } un)
        {
            await NoEncontradaAsync(contexto);
            return;
        }

        var carpetas = new EstructuraDeCarpetas(un.Carpeta);
        // The token is escaped once and added to every URL this handler emits.
        var consultaDelToken = $"?k={Uri.EscapeDataString(contexto.Request.Query["k"].ToString())}";

        switch (partes)
        {
            // The wall page links a logo only if the logo file exists when the page is built.
            case [_, _, "mural"]:
                await HtmlAsync(contexto, PaginasDeRedLocal.Mural(
                    un.Nombre,
                    un.Logo is { } logo0 && File.Exists(logo0)
                        ? $"/g/{evento}/mural/logo{consultaDelToken}" : null));
                break;

            case [_, _, "mural", "logo"]:
                // The logo path comes from the event data, not from the URL, and its type comes
                // from its extension.
                if (un.Logo is { } logo && File.Exists(logo))
                {
                    await FicheroAsync(contexto, logo, TipoDeImagen(logo), null);
                }
                else
                {
                    await NoEncontradaAsync(contexto);
                }
                break;

            // Sends a JSON array of objects with sesion and url, built only from sessions that
            // have a 1x print, in SesionesDe order, capped at MaximoDelMural.
            case [_, _, "mural", "lista"]:
                var raizDelMural = $"/g/{evento}";
                var tanda = SesionesDe(carpetas)
                    .Where(s => File.Exists(carpetas.RutaImpresion1x(s)))
                    .Take(MaximoDelMural)
                    .Select(s => new
                    {
                        sesion = s,
                        url = $"{raizDelMural}/imagen/{s}{consultaDelToken}",
                    });
                await EscribirAsync(contexto,
                    JsonSerializer.SerializeToUtf8Bytes(tanda),
                    "application/json; charset=utf-8", "no-store");
                break;

            // The id has been checked by the guard; this route serves only the print, never a
            // clip.
            case [_, _, "imagen", var idDeFoto] when EnlacesDeRedLocal.EsIdValido(idDeFoto):
                var impresion = carpetas.RutaImpresion1x(idDeFoto);
                if (File.Exists(impresion))
                    await FicheroAsync(contexto, impresion, "image/jpeg", null);
                else
                    await NoEncontradaAsync(contexto);
                break;

            // Both actions share the lookup; a session with neither a print nor a clip gets 404.
            case [_, _, "miniatura" or "descarga", var id] when EnlacesDeRedLocal.EsIdValido(id):
                var pegatina = carpetas.RutaImpresion1x(id);
                var clip = BuscarClip(carpetas, id);

                if (!File.Exists(pegatina) && clip is null)
                {
                    await NoEncontradaAsync(contexto);
                    break;
                }

                // The merged pattern does not say which action matched, so the segment itself
                // decides.
                if (partes[2] == "descarga")
                {
                    if (File.Exists(pegatina))
                        await FicheroAsync(contexto, pegatina, "image/jpeg", $"torvotec-{id}.jpg");
                    else
                        await FicheroAsync(contexto, clip!, TipoDeClip(clip), $"torvotec-{id}{Path.GetExtension(clip)}");
                }
                else
                {
                    // Sin miniatura propia, la pegatina; sin pegatina, el icono o la animada del clip.
                    if (File.Exists(pegatina))
                    {
                        // The small thumbnail is used if it exists, otherwise the full print.
                        var miniatura = carpetas.RutaMiniatura(id);
                        await FicheroAsync(contexto,
                            File.Exists(miniatura) ? miniatura : pegatina, "image/jpeg", null);
                        break;
                    }

                    // The icon sits next to the clip with a .jpg extension, so Videos/abc.mp4
                    // gives Videos/abc.jpg; after that a .gif with the same name is tried.
                    var icono = Path.ChangeExtension(clip!, ".jpg");
                    if (File.Exists(icono))
                    {
                        await FicheroAsync(contexto, icono, "image/jpeg", null);
                        break;
                    }

                    var animada = Path.ChangeExtension(clip!, ".gif");
                    if (File.Exists(animada))
                        await FicheroAsync(contexto, animada, "image/gif", null);
                    else
                        await NoEncontradaAsync(contexto);
                }
                break;

            default:
                // Only the exact /g/{evento} path gives the gallery page; any deeper unmatched
                // path gets 404.
                if (partes.Length == 2)
                {
                    var raiz = $"/g/{evento}";
                    var sesiones = SesionesDe(carpetas).ToArray();

                    var html = PaginasDeRedLocal.Galeria(un.Nombre, sesiones.Select(s => new ElementoDeGaleria(
                        $"{raiz}/miniatura/{s}{consultaDelToken}",
                        $"{raiz}/descarga/{s}{consultaDelToken}")).ToArray());

                    await HtmlAsync(contexto, html);
                }
                else
                {
                    await NoEncontradaAsync(contexto);
                }
                break;
        }
    }

    /// <summary>
    /// Identificadores de las sesiones con material: las pegatinas impresas y las sesiones del
    /// índice con pegatina o clip, de la más reciente a la más vieja.
    /// </summary>
    internal static IReadOnlyList<string> SesionesDe(EstructuraDeCarpetas carpetas)
    {
        // The set removes ids that appear both as a print and in the index.
        var ids = new HashSet<string>();

        if (Directory.Exists(carpetas.Prints))
        {
            foreach (var fichero in Directory.EnumerateFiles(carpetas.Prints, "*_1x.jpg"))
            {
                // Strips the suffix, so abc_1x.jpg gives abc; names that fail validation are
                // skipped.
                var id = Path.GetFileName(fichero)[..^"_1x.jpg".Length];
                if (EnlacesDeRedLocal.EsIdValido(id)) ids.Add(id);
            }
        }

        // If the index cannot be read, the ids found from the prints still stand.
        try
        {
            foreach (var sesion in new RepositorioDeSesiones(carpetas.Raiz, null, null).Listar())
                if (EnlacesDeRedLocal.EsIdValido(sesion.Id) && TieneMaterial(carpetas, sesion))
                    ids.Add(sesion.Id);
        }
        catch (IOException)
        {
            // Sin índice, las pegatinas bastan.
        }

        // Sorted by descending ordinal comparison of the id strings.
        return ids.OrderByDescending(id => id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// A session counts when it has a 1x print or a clip that ResolverClip finds.
    /// </summary>
    private static bool TieneMaterial(EstructuraDeCarpetas carpetas, Sesion sesion)
        => File.Exists(carpetas.RutaImpresion1x(sesion.Id)) || ResolverClip(carpetas, sesion) is not null;

    /// <summary>
    /// Handles /r routes in order: the control flag, then the bare page, then the key in
    /// X-Clave-Cabina, then the event.
    /// </summary>
    private async Task MandoAsync(HttpContext contexto, string evento, string[] partes)
    {
        if (!_ajustes.Mando)
        {
            await NoEncontradaAsync(contexto);
            return;
        }

        var peticion = contexto.Request;

        // La ruta sin nada detrás es la página del mando.
        if (partes.Length == 2 && HttpMethods.IsGet(peticion.Method))
        {
            // The bare page needs no key; the key is checked only for the state and order calls
            // below.
            await HtmlAsync(contexto, PaginasDeRedLocal.Mando(evento));
            return;
        }

        var token = peticion.Headers["X-Clave-Cabina"].ToString();
        if (!_tokens.EsValido(AmbitoDeAcceso.Mando, evento, null, token))
        {
            // A bad key gets a 403 with no body, unlike the 404 pages.
            contexto.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        if (_resolverEvento(evento) is not { MandoActivo: true })
        {
            await NoEncontradaAsync(contexto);
            return;
        }

        // If the booth is busy with another event, the state is replaced below by Inactiva.
        var estado = await _mando.EstadoAsync();

        // La clave vale para todos los eventos del comercio: lo que pase en otro
        // no puede verse desde éste.
        if (estado.EventoId is { } activo && activo != evento)
            estado = EstadoDeCabinaRemoto.Inactiva;

        switch (partes)
        {
            // The state is written with web JSON defaults, and enum values appear as names.
            case [_, _, "estado"] when HttpMethods.IsGet(peticion.Method):
                await EscribirAsync(contexto, JsonSerializer.SerializeToUtf8Bytes(estado, OpcionesJson),
                    "application/json; charset=utf-8", "no-store");
                break;

            // Enum.TryParse also accepts numbers, so the int check refuses something like "1". The
            // name has to match a defined member exactly, including case.
            case [_, _, "orden", var nombre] when HttpMethods.IsPost(peticion.Method)
                && Enum.TryParse<OrdenRemota>(nombre, ignoreCase: false, out var orden)
                && Enum.IsDefined(orden)
                && !int.TryParse(nombre, out _):
                await OrdenAsync(contexto, estado, orden);
                break;

            default:
                await NoEncontradaAsync(contexto);
                break;
        }
    }

    private async Task OrdenAsync(HttpContext contexto, EstadoDeCabinaRemoto estado, OrdenRemota orden)
    {
        var cliente = contexto.Connection.RemoteIpAddress;

        // An order against a state with no event, or one that does not allow it, is logged and
        // answered with 409.
        if (estado.EventoId is null || !estado.Permite(orden))
        {
            _anotar($"Mando: {orden} desde {cliente} no disponible en {estado.Etapa}.");
            contexto.Response.StatusCode = StatusCodes.Status409Conflict;
            return;
        }

        // The execution is timed only for the log lines.
        var cronometro = Stopwatch.StartNew();
        var resultado = await _mando.EjecutarAsync(orden);

        if (resultado.Hecha)
        {
            _anotar($"Mando: {orden} desde {cliente} hecha en {cronometro.ElapsedMilliseconds} ms.");
            // Success answers 204 with no body; on failure the reason is logged and 409 is
            // returned.
            contexto.Response.StatusCode = StatusCodes.Status204NoContent;
        }
        else
        {
            _anotar($"Mando: {orden} desde {cliente} falló en {cronometro.ElapsedMilliseconds} ms: {resultado.Motivo}");
            contexto.Response.StatusCode = StatusCodes.Status409Conflict;
        }
    }

    /// <summary>
    /// Sends a file, or one byte range of it, honouring HEAD.
    /// </summary>
    private static async Task FicheroAsync(
        HttpContext contexto, string ruta, string tipo, string? nombreDeDescarga)
    {
        var respuesta = contexto.Response;
        respuesta.ContentType = tipo;
        // Files may be cached privately for one minute.
        respuesta.Headers.CacheControl = "private, max-age=60";
        respuesta.Headers.AcceptRanges = "bytes";
        if (nombreDeDescarga is not null)
            respuesta.Headers.ContentDisposition = $"attachment; filename=\"{nombreDeDescarga}\"";

        var tamano = new FileInfo(ruta).Length;
        var inicio = 0L;
        // For an empty file fin is -1; the range header is ignored and nothing is sent.
        var fin = tamano - 1;

        if (RangeHeaderValue.TryParse(contexto.Request.Headers.Range.ToString(), out var rango)
            && rango.Unit.Equals("bytes", StringComparison.OrdinalIgnoreCase)
            && rango.Ranges.Count == 1
            && tamano > 0)
        {
            var item = rango.Ranges.First();
            // bytes=100- gives 100 to the last byte; bytes=100-199 gives 100 to 199, with the end
            // clamped to the file.
            if (item.From is { } desde)
            {
                inicio = desde;
                fin = Math.Min(item.To ?? fin, fin);
            }
            else if (item.To is { } ultimos)
            {
                // A suffix range bytes=-500 on a 2000-byte file gives 1500 to 1999; a suffix
                // larger than the file starts at 0.
                inicio = Math.Max(0, tamano - ultimos);
            }

            // El alcance pedido cae fuera del fichero.
            if (inicio > fin || inicio >= tamano)
            {
                respuesta.StatusCode = StatusCodes.Status416RangeNotSatisfiable;
                respuesta.Headers.ContentRange = $"bytes */{tamano}";
                return;
            }

            respuesta.StatusCode = StatusCodes.Status206PartialContent;
            respuesta.Headers.ContentRange = $"bytes {inicio}-{fin}/{tamano}";
        }

        // The length is inclusive: 100 to 199 is 100 bytes.
        var longitud = tamano == 0 ? 0 : fin - inicio + 1;
        respuesta.ContentLength = longitud;

        // HEAD gets every header, including the length, but no body.
        if (HttpMethods.IsHead(contexto.Request.Method) || longitud == 0)
            return;

        // Sólo la franja pedida, cancelable si el cliente se va.
        await respuesta.SendFileAsync(ruta, inicio, longitud, contexto.RequestAborted);
    }

    /// <summary>
    /// HTML is always sent with no-store.
    /// </summary>
    private static Task HtmlAsync(HttpContext contexto, string html)
        => EscribirAsync(contexto, Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8", "no-store");

    private static Task NoEncontradaAsync(HttpContext contexto)
    {
        // The status is set before the write, so it is the one that goes out with the generic
        // page.
        contexto.Response.StatusCode = StatusCodes.Status404NotFound;
        return HtmlAsync(contexto, PaginasDeRedLocal.NoEncontrada());
    }

    private static async Task EscribirAsync(HttpContext contexto, byte[] cuerpo, string tipo, string cache)
    {
        var respuesta = contexto.Response;
        respuesta.ContentType = tipo;
        respuesta.Headers.CacheControl = cache;
        // The length is set even for HEAD, which gets no body.
        respuesta.ContentLength = cuerpo.Length;

        if (!HttpMethods.IsHead(contexto.Request.Method))
            await respuesta.Body.WriteAsync(cuerpo, contexto.RequestAborted);
    }

    /// <summary>
    /// Throws if the resource is missing. Through Lazy, that exception is cached and thrown again
    /// on each later access.
    /// </summary>
    private static byte[] LeerRecurso(string nombre)
    {
        // Recurso incrustado en el ensamblado (Web/*.css y Web/*.js).
        var recurso = $"TorvoTec.RedLocal.Web.{nombre}";
        using var flujo = typeof(ServidorDeRedLocal).Assembly.GetManifestResourceStream(recurso)
            ?? throw new InvalidOperationException($"Falta el recurso incrustado {recurso}.");
        using var memoria = new MemoryStream();
        flujo.CopyTo(memoria);
        return memoria.ToArray();
    }

    /// <summary>
    /// Used only for the booth state JSON.
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Immutable pair of flags, swapped as a whole into _ajustes.
    /// </summary>
    private sealed record Instantanea(bool Galeria, bool Mando);
}
