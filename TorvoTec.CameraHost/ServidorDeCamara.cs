using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using CameraControl.Devices;
using CameraControl.Devices.Classes;
using TorvoTec.Camera;

namespace TorvoTec.CameraHost;

/// <summary>
/// El proceso de cámara en modo servidor: la otra punta de <see cref="ServicioDeCamara"/>.
///
/// La app abre la tubería y nos lanza con su nombre; aquí se conecta a ella, se atienden sus órdenes
/// una detrás de otra (las de la cámara no pueden pisarse) y se le cuenta el estado de la cámara, los
/// fotogramas de la vista en vivo, los disparos, las fotos y las líneas de nuestro registro.
/// </summary>
internal sealed class ServidorDeCamara : IDisposable
{
    /// <summary>Lo que se espera a conectar: la tubería ya está abierta cuando la app nos lanza.</summary>
    private static readonly TimeSpan EsperaDeLaConexion = TimeSpan.FromSeconds(10);

    /// <summary>Lo que se espera a que la cámara entregue la foto: menos que los 30 s de la app, para
    /// que la respuesta le llegue antes de que ella la dé por perdida.</summary>
    private static readonly TimeSpan EsperaDeLaFoto = TimeSpan.FromSeconds(20);

    /// <summary>El respiro antes de disparar, con la vista en vivo ya parada.</summary>
    private const int RespiroAntesDeDisparar = 600;

    /// <summary>Cada cuánto se mira si la cámara sigue ahí, si llegó la réflex o si la vista se quedó parada.</summary>
    private static readonly TimeSpan CadaVigilancia = TimeSpan.FromSeconds(3);

    /// <summary>Sin cámara, cada cuánto se vuelve a buscar sin que nadie lo pida.</summary>
    private const long BuscarDeNuevoCadaMs = 30_000;

    /// <summary>Una vista parada para un disparo que no llega vuelve a ponerse pasado este tiempo.</summary>
    private const long VistaParadaSinDisparoMs = 5_000;

    /// <summary>Pausa entre fotogramas de la vista en vivo: unos 25 por segundo como mucho.</summary>
    private const int PausaEntreFotogramas = 40;

    // Órdenes propias: no vienen de la app, pero van por la misma cola que las suyas.
    private const string Vigilar = "vigilar";
    /// <summary>
    /// These private actions share the switch with the app's actions, so their names must differ
    /// from every ComandoDeCamara value.
    /// </summary>
    private const string PrepararDisparo = "preparar_disparo";
    private const string CanonApagada = "canon_apagada";

    private readonly string _tuberia;
    private readonly string _carpetaDeCapturas;
    /// <summary>
    /// Both channels are unbounded: TryWrite fails only after the channel has been completed.
    /// </summary>
    private readonly Channel<ComandoDeCamara> _ordenes = Channel.CreateUnbounded<ComandoDeCamara>();
    private readonly Channel<(TipoDeMensaje Tipo, byte[] Carga)> _salida = Channel.CreateUnbounded<(TipoDeMensaje, byte[])>();

    /// <summary>Una llamada a la librería de cámara cada vez: la vista en vivo y el disparo no se pisan.</summary>
    private readonly object _sdk = new();

    /// <summary>Guarda lo que espera el disparo en curso, que se lee desde el aviso de la foto.</summary>
    private readonly object _disparo = new();

    private NamedPipeClientStream? _conexion;
    private CameraDeviceManager? _gestor;
    private CameraDeviceManager? _descartado;
    private ICameraDevice? _camara;
    private string? _via;
    /// <summary>
    /// True once a full search found nothing. Usar and PerderLaCamara clear it.
    /// </summary>
    private bool _busquedaAgotada;
    private string? _motivoSinCamara = "Buscando la cámara...";
    /// <summary>
    /// TickCount64 at the end of the last search. It limits how often a Canon seen only by Windows
    /// triggers another search.
    /// </summary>
    private long _buscadaEn;
    private bool _elegidaPorLaApp;
    /// <summary>
    /// TickCount64 of the last order other than "estado"; 0 if none has arrived yet.
    /// </summary>
    private long _ultimaOrdenEn;
    /// <summary>
    /// 1 while a "vigilar" order is queued or running, so the timer adds at most one.
    /// </summary>
    private int _vigilanciaPendiente;
    /// <summary>
    /// Set once by Dispose. A search that ends afterwards closes what it found instead of keeping
    /// it.
    /// </summary>
    private int _cerrado;

    // La vista en vivo: si la app la quiere y el bucle que manda los fotogramas.
    private volatile bool _vistaPedida;
    private CancellationTokenSource? _vista;
    private Task? _bucleDeVista;
    /// <summary>
    /// Frames written to the output channel but not yet sent. The live-view loop asks for a new
    /// frame only at 0.
    /// </summary>
    private int _fotogramasEnCola;

    // El disparo: la ruta que pide el de ahora, la de uno que ya se dio por perdido y si es una prueba.
    private string? _esperado;
    /// <summary>
    /// Path of a shot that timed out. A late photo still goes there but is not announced.
    /// </summary>
    private string? _abandonado;
    private bool _eraPrueba;
    private TaskCompletionSource? _entregada;
    private volatile bool _disparoEnCurso;
    /// <summary>
    /// TickCount64 when live view was stopped for a shot; 0 means not prepared.
    /// </summary>
    private long _preparadoEn;

    public ServidorDeCamara(string tuberia, string carpetaDeCapturas)
    {
        _tuberia = tuberia;
        _carpetaDeCapturas = carpetaDeCapturas;
    }

    /// <summary>
    /// Conecta con la app y la atiende hasta que pide <c>salir</c> o cierra la tubería.
    /// </summary>
    /// <returns>El código de salida del proceso: 0, o 1 si no se pudo conectar.</returns>
    public async Task<int> EjecutarAsync(CancellationToken ct)
    {
        // CurrentUserOnly makes the connection only to a pipe whose server runs as the same user.
        _conexion = new NamedPipeClientStream(".", _tuberia, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            // Only a timeout becomes exit code 1. Cancellation through ct reaches the caller.
            await _conexion.ConnectAsync(EsperaDeLaConexion, ct);
        }
        catch (TimeoutException)
        {
            Console.Error.WriteLine($"No se pudo conectar con la tubería «{_tuberia}» de la aplicación.");
            return 1;
        }

        // Log lines are forwarded only from here on, once there is a pipe to send them through.
        RegistroEnDisco.LineaAnotada += AlAnotarLinea;
        ConectorDeCamara.CanonApagada += AlApagarseLaCanon;
        RegistroEnDisco.Anotar("camara", "Proceso de cámara conectado con la aplicación.");

        using var fin = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The writer is not tied to the cancellation. It drains the output channel until that
        // channel is completed.
        _ = Task.Run(EscribirAsync, CancellationToken.None);
        var trabajo = Task.Run(() => AtenderAsync(fin.Token), CancellationToken.None);
        _ = Task.Run(() => VigilarAsync(fin.Token), CancellationToken.None);

        // La primera búsqueda va por la cola, como un «refrescar»; mientras, la app sabe que se busca.
        AnunciarEstado();
        _ordenes.Writer.TryWrite(new ComandoDeCamara(ComandoDeCamara.Refrescar));

        await LeerOrdenesAsync(fin.Token);
        // Cancelling and completing the order queue is what ends AtenderAsync.
        fin.Cancel();
        _ordenes.Writer.TryComplete();

        // La orden en curso puede estar dentro de la librería, que no se deja cancelar: se le da un
        // rato y el cierre sigue en Dispose.
        await Task.WhenAny(trabajo, Task.Delay(TimeSpan.FromSeconds(5), CancellationToken.None));
        // 0 is returned even if the order in progress has not finished within the 5 seconds.
        return 0;
    }

    /// <summary>Lee las órdenes de la app y las pone en la cola; vuelve con <c>salir</c> o al cerrarse la tubería.</summary>
    private async Task LeerOrdenesAsync(CancellationToken ct)
    {
        while (true)
        {
            Mensaje? mensaje;
            try
            {
                mensaje = await Protocolo.LeerAsync(_conexion!, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException)
            {
                RegistroEnDisco.Anotar("camara", $"Se perdió la tubería con la aplicación: {e.Message}");
                return;
            }

            if (mensaje is null)
            {
                RegistroEnDisco.Anotar("camara", "La aplicación cerró la tubería; el proceso de cámara termina.");
                return;
            }
            // Any message type other than a command is ignored.
            if (mensaje.Tipo != TipoDeMensaje.Comando) continue;

            ComandoDeCamara? orden;
            try { orden = mensaje.ComoJson<ComandoDeCamara>(); }
            catch (JsonException e)
            {
                RegistroEnDisco.Anotar("camara", $"Orden ilegible de la aplicación: {e.Message}");
                continue;
            }
            if (orden?.Accion is null) continue;

            if (orden.Accion == ComandoDeCamara.Salir)
            {
                RegistroEnDisco.Anotar("camara", "La aplicación pide salir.");
                return;
            }

            // Status requests do not count as activity, so the app's polling does not hold back
            // the switch from webcam to reflex.
            if (orden.Accion != ComandoDeCamara.Estado) Interlocked.Exchange(ref _ultimaOrdenEn, Environment.TickCount64);
            _ordenes.Writer.TryWrite(orden);
        }
    }

    /// <summary>Atiende la cola de órdenes, una detrás de otra.</summary>
    private async Task AtenderAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var orden in _ordenes.Reader.ReadAllAsync(ct))
            {
                try
                {
                    await AtenderAsync(orden, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception e)
                {
                    RegistroEnDisco.Anotar("camara", $"La orden «{orden.Accion}» falló: {e.GetType().Name}: {e.Message}");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task AtenderAsync(ComandoDeCamara orden, CancellationToken ct)
    {
        switch (orden.Accion)
        {
            case ComandoDeCamara.Estado:
                AnunciarEstado();
                break;

            case ComandoDeCamara.Refrescar:
                Refrescar();
                break;

            case ComandoDeCamara.SeleccionarCamara:
                Seleccionar(orden.Valor);
                break;

            case ComandoDeCamara.IniciarVistaEnVivo:
                _vistaPedida = true;
                ArrancarLaVista();
                break;

            case ComandoDeCamara.PararVistaEnVivo:
                _vistaPedida = false;
                PararLaVista();
                break;

            case ComandoDeCamara.AdelantarDisparo:
                Adelantar(orden.Valor);
                break;

            case PrepararDisparo:
                PrepararElDisparo();
                break;

            case ComandoDeCamara.TomarFotoDePrueba:
                await DispararAsync(null, ct);
                break;

            // A capture with a blank path matches no case here and is logged as an unknown order.
            case ComandoDeCamara.Capturar when !string.IsNullOrWhiteSpace(orden.Valor):
                await DispararAsync(orden.Valor, ct);
                break;

            case ComandoDeCamara.Ajustar:
                Ajustar(orden.Propiedad, orden.Valor);
                break;

            case Vigilar:
                VigilarLaCamara();
                break;

            case CanonApagada:
                PerderLaCamara("La cámara se ha apagado o desconectado; se vuelve a buscar.");
                break;

            default:
                RegistroEnDisco.Anotar("camara", $"Orden desconocida: «{orden.Accion}».");
                break;
        }
    }

    // ----- La cámara: buscarla, elegirla, soltarla -----

    /// <summary>Vuelve a enumerar: con una réflex en uso basta con contar lo que hay; si no, se busca de nuevo.</summary>
    private void Refrescar()
    {
        // A connected reflex only needs its state reported. A webcam, or no camera at all, leads
        // to a full search, which releases the current one.
        if (_camara is { } camara && EstaConectada(camara) && !ConectorDeCamara.EsWebcam(camara))
        {
            AnunciarEstado();
            return;
        }
        Buscar(avisando: true);
    }

    /// <summary>
    /// Suelta lo que hubiera y busca la cámara por todas las vías. Sin aviso (la búsqueda periódica
    /// cuando no hay cámara) solo se anuncia si se encuentra.
    /// </summary>
    private void Buscar(bool avisando)
    {
        // The current camera and the previous discarded manager are released first, so the search
        // does not find the USB device busy by our own doing.
        Soltar();
        if (_descartado is { } anterior) ConectorDeCamara.CerrarSiEstaLibre(anterior);
        _descartado = null;
        _elegidaPorLaApp = false;

        var (gestor, descartado, via) = ConectorDeCamara.ConectarOEsperar(
            avisando ? linea => RegistroEnDisco.Anotar("camara", linea) : null);
        _buscadaEn = Environment.TickCount64;
        _descartado = descartado;

        // Dispose may have run during the search, which can take several seconds. In that case
        // whatever was found is closed and not kept.
        if (Volatile.Read(ref _cerrado) == 1)
        {
            if (gestor is not null) ConectorDeCamara.Cerrar(gestor);
            return;
        }

        // A manager without a selected camera counts as no camera, and it is closed here.
        if (gestor?.SelectedCameraDevice is not { } camara)
        {
            if (gestor is not null) ConectorDeCamara.Cerrar(gestor);
            _busquedaAgotada = true;
            _motivoSinCamara = MotivoSinCamara();
            if (avisando)
            {
                RegistroEnDisco.Anotar("camara", "No se ha encontrado ninguna cámara.");
                AnunciarEstado();
            }
            return;
        }

        _gestor = gestor;
        _via = via;
        // The handler is attached before the camera is used and detached in Soltar before the
        // manager is closed.
        gestor.PhotoCaptured += AlLlegarLaFoto;
        Usar(camara);
        AnunciarEstado();
        if (_vistaPedida) ArrancarLaVista();
    }

    /// <summary>Lo que se le dice al usuario cuando no hay cámara.</summary>
    private static string MotivoSinCamara()
    {
        // The order matters. A half-started Canon wins, then a Canon present without the EDSDK (a
        // WMI query run only in that case), then the general advice.
        if (ConectorDeCamara.CanonIniciadaAMedias)
            return "La Canon no terminó de iniciarse. Apáguela, espere unos segundos y vuelva a encenderla.";
        if (!ConectorDeCamara.EdsdkIniciado && ConectorDeCamara.HayCanonEnWindows())
            return "Hay una Canon conectada, pero no se pudo abrir su SDK (EDSDK.dll junto al proceso de cámara). " +
                   "Cierre otros programas que la usen y vuelva a intentarlo.";
        return ConectorDeCamara.Consejos;
    }

    /// <summary>Deja la cámara lista para trabajar: su aviso de apagado y dónde guarda las fotos.</summary>
    private void Usar(ICameraDevice camara)
    {
        _camara = camara;
        _busquedaAgotada = false;
        _motivoSinCamara = null;
        RegistroEnDisco.Anotar("camara", ConectorDeCamara.Describir(camara, _via ?? "elegida"));
        ConectorDeCamara.ProtegerDelApagado(camara);

        // The environment variable is read each time a camera is taken into use.
        var conTarjeta = MemoryCapture.SwitchOn(Environment.GetEnvironmentVariable(MemoryCapture.NikonWithCardVariable));
        var enMemoria = MemoryCapture.Suits(camara.Manufacturer, camara.GetType().Name, conTarjeta);
        try
        {
            lock (_sdk) camara.CaptureInSdRam = enMemoria;
            if (!enMemoria)
                RegistroEnDisco.Anotar("camara", $"La Nikon guarda en su tarjeta ({MemoryCapture.NikonWithCardVariable}=1).");
        }
        catch (Exception e)
        {
            RegistroEnDisco.Anotar("camara", $"No se pudo elegir dónde guarda la cámara: {e.Message}");
        }
    }

    /// <summary>Pasa a otra cámara del mismo gestor.</summary>
    private void CambiarA(ICameraDevice camara)
    {
        // Choosing the camera already in use changes nothing, not even live view.
        if (ReferenceEquals(camara, _camara)) return;
        PararLaVista();
        // The camera always comes from _gestor here (Buscar or ReflexConectada on it), so _gestor
        // is set.
        _gestor!.SelectedCameraDevice = camara;
        Usar(camara);
    }

    private void Seleccionar(string? id)
    {
        if (ConectorDeCamara.Buscar(_gestor, id) is not { } camara)
        {
            RegistroEnDisco.Anotar("camara", $"Se pidió la cámara «{id}», que no está conectada.");
            AnunciarEstado();
            return;
        }

        // La que elige la app manda: aunque sea una webcam, no se cambia sola a la réflex.
        _elegidaPorLaApp = true;
        CambiarA(camara);
        AnunciarEstado();
        if (_vistaPedida) ArrancarLaVista();
    }

    /// <summary>La cámara se fue: se avisa de que se busca otra vez y se busca.</summary>
    private void PerderLaCamara(string motivo)
    {
        RegistroEnDisco.Anotar("camara", motivo);
        Soltar();
        // Clearing the flag makes the app show "searching" with this reason before the search
        // runs.
        _busquedaAgotada = false;
        _motivoSinCamara = motivo;
        AnunciarEstado();
        Buscar(avisando: true);
    }

    /// <summary>Cierra la cámara y su gestor, para que el USB quede libre.</summary>
    private void Soltar()
    {
        PararLaVista();
        if (_gestor is { } gestor)
        {
            gestor.PhotoCaptured -= AlLlegarLaFoto;
            ConectorDeCamara.Cerrar(gestor);
        }
        _gestor = null;
        _camara = null;
        _via = null;
    }

    private static bool EstaConectada(ICameraDevice camara)
    {
        try { return camara.IsConnected; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Lo que se mira cada poco: que la cámara siga conectada, que una réflex recién llegada releve a
    /// la webcam cuando hay calma y que la vista pedida siga puesta.
    /// </summary>
    private void VigilarLaCamara()
    {
        // The flag is cleared first, so the next tick can queue another check while this one runs.
        Interlocked.Exchange(ref _vigilanciaPendiente, 0);
        // Nothing is checked during a shot.
        if (_disparoEnCurso) return;

        if (_camara is not { } camara) return;

        if (!EstaConectada(camara))
        {
            PerderLaCamara("La cámara se ha desconectado; se vuelve a buscar.");
            return;
        }

        if (ConectorDeCamara.EsWebcam(camara) && !_elegidaPorLaApp && CambiarALaReflexSiHay()) return;

        // Live view that was wanted but is not running is restarted, unless a shot was prepared
        // less than 5 s ago. With checks every 3 s, a preparation at t is left alone at t+3 s and
        // undone at t+6 s.
        if (_vistaPedida && _bucleDeVista is null
            && (_preparadoEn == 0 || Environment.TickCount64 - _preparadoEn > VistaParadaSinDisparoMs))
        {
            _preparadoEn = 0;
            ArrancarLaVista();
        }
    }

    /// <summary>Con la webcam en uso, pasa a la réflex que haya llegado si no se está trabajando con ella.</summary>
    private bool CambiarALaReflexSiHay()
    {
        var reflex = _gestor is null ? null : ConectorDeCamara.ReflexConectada(_gestor);
        // Una Canon enchufada que el gestor no ve pide otra búsqueda; no más de una cada tanto.
        var hayReflex = reflex is not null
            || (Environment.TickCount64 - _buscadaEn >= BuscarDeNuevoCadaMs && ConectorDeCamara.HayCanonEnWindows());
        var ultima = Interlocked.Read(ref _ultimaOrdenEn);
        var decision = EleccionDeCamara.DecidirCambioDeWebcam(hayReflex, _disparoEnCurso,
            ultima == 0 ? null : Environment.TickCount64 - ultima);
        if (decision != DecisionDeWebcam.Cambiar) return false;

        RegistroEnDisco.Anotar("camara", "Hay una réflex y la webcam está en calma: se pasa a la réflex.");
        // If the reflex is only seen by Windows, switching means a full search.
        if (reflex is null)
        {
            Buscar(avisando: true);
            return true;
        }
        CambiarA(reflex);
        AnunciarEstado();
        if (_vistaPedida) ArrancarLaVista();
        return true;
    }

    private async Task VigilarAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Task.Delay throws on cancellation, which ends the loop.
                await Task.Delay(CadaVigilancia, ct);
                // Si la anterior aún espera en la cola (una búsqueda larga), no se amontonan.
                if (Interlocked.Exchange(ref _vigilanciaPendiente, 1) == 0)
                    _ordenes.Writer.TryWrite(new ComandoDeCamara(Vigilar));
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The EDSDK callback only queues the order. The release itself runs on the order task, one
    /// order after another.
    /// </summary>
    private void AlApagarseLaCanon() => _ordenes.Writer.TryWrite(new ComandoDeCamara(CanonApagada));

    // ----- El estado -----

    private void AnunciarEstado() => EnviarJson(TipoDeMensaje.Estado, EstadoActual());

    private EstadoDeCamara EstadoActual()
    {
        var camaras = ConectorDeCamara.Utilizables(_gestor);
        // With no camera, or one that stopped answering, the state still lists the usable cameras.
        if (_camara is not { } camara || !EstaConectada(camara))
            return EstadoDeCamara.SinCamara(_motivoSinCamara) with { Camaras = camaras, BusquedaAgotada = _busquedaAgotada };

        try
        {
            var (flashControlable, flashActivo) = FlashDeCanon.Leer(camara);
            lock (_sdk)
            {
                var webcam = ConectorDeCamara.EsWebcam(camara);
                var compresion = camara.CompressionSetting?.Value;
                return new EstadoDeCamara
                {
                    Conectada = true,
                    Nombre = camara.DeviceName,
                    Fabricante = camara.Manufacturer,
                    NumeroDeSerie = camara.SerialNumber,
                    Id = ConectorDeCamara.IdDe(camara),
                    Camaras = camaras,
                    Modo = camara.Mode?.Value,
                    TieneVistaEnVivo = camara.HaveLiveView,
                    Obturador = camara.ShutterSpeed?.Value,
                    ObturadoresPosibles = Posibles(camara.ShutterSpeed),
                    Apertura = camara.FNumber?.Value,
                    AperturasPosibles = Posibles(camara.FNumber),
                    Iso = camara.IsoNumber?.Value,
                    IsosPosibles = Posibles(camara.IsoNumber),
                    BalanceDeBlanco = camara.WhiteBalance?.Value,
                    BalancesPosibles = Posibles(camara.WhiteBalance),
                    Enfoque = camara.FocusMode?.Value,
                    EnfoquesPosibles = Posibles(camara.FocusMode),
                    Compresion = compresion,
                    CompresionesPosibles = Posibles(camara.CompressionSetting),
                    GuardaEnRaw = compresion?.Contains("RAW", StringComparison.OrdinalIgnoreCase) == true,
                    CompensacionDeExposicion = camara.ExposureCompensation?.Value,
                    CompensacionesPosibles = Posibles(camara.ExposureCompensation),
                    Medicion = camara.ExposureMeteringMode?.Value,
                    MedicionesPosibles = Posibles(camara.ExposureMeteringMode),
                    // Una webcam no tiene batería; una cámara que da 0 no la sabe.
                    Bateria = !webcam && camara.Battery is > 0 and <= 100 ? camara.Battery : -1,
                    FlashControlable = flashControlable,
                    FlashActivo = flashActivo,
                };
            }
        }
        catch (Exception e)
        {
            RegistroEnDisco.Anotar("camara", $"La cámara no contesta a sus ajustes: {e.Message}");
            // Any failure while reading the settings reports no camera for this state only.
            // _camara is kept.
            return EstadoDeCamara.SinCamara($"La cámara no responde: {e.Message}") with { Camaras = camaras };
        }
    }

    /// <summary>Las opciones de un ajuste, si la cámara deja cambiarlo.</summary>
    private static string[] Posibles(PropertyValue<long>? ajuste)
        => ajuste is { IsEnabled: true, Values: { } valores } ? [.. valores] : [];

    // ----- Los ajustes -----

    private static PropertyValue<long>? Ajuste(ICameraDevice camara, string? propiedad) => propiedad switch
    {
        ComandoDeCamara.PropObturador => camara.ShutterSpeed,
        ComandoDeCamara.PropApertura => camara.FNumber,
        ComandoDeCamara.PropIso => camara.IsoNumber,
        ComandoDeCamara.PropBalanceDeBlanco => camara.WhiteBalance,
        ComandoDeCamara.PropEnfoque => camara.FocusMode,
        ComandoDeCamara.PropCompresion => camara.CompressionSetting,
        ComandoDeCamara.PropCompensacion => camara.ExposureCompensation,
        ComandoDeCamara.PropMedicion => camara.ExposureMeteringMode,
        _ => null,
    };

    private void Ajustar(string? propiedad, string? valor)
    {
        if (_camara is not { } camara || valor is null)
        {
            RegistroEnDisco.Anotar("camara", $"Ajuste «{propiedad}» sin cámara o sin valor: no se hace.");
            return;
        }

        if (propiedad == ComandoDeCamara.PropFlash)
        {
            // Only "1" (after trimming) turns the flash on; anything else turns it off. 0 is
            // success, and null means the flash cannot be controlled.
            var resultado = FlashDeCanon.Poner(camara, valor.Trim() == "1");
            if (resultado != 0)
                Avisar(resultado is null
                    ? "Esta cámara no deja mandar su flash desde aquí."
                    : $"La cámara no aceptó el cambio de flash (EDSDK 0x{resultado:X}).");
        }
        else if (Ajuste(camara, propiedad) is { IsEnabled: true } ajuste && ajuste.Values.Contains(valor))
        {
            try
            {
                lock (_sdk) ajuste.Value = valor;
                RegistroEnDisco.Anotar("camara", $"Ajuste: {propiedad} = {valor}.");
            }
            catch (Exception e)
            {
                Avisar(ImpedimentosDeLaCamara.Mensaje($"{propiedad} = {valor}", e.Message));
            }
        }
        else
        {
            Avisar($"La cámara no deja poner «{propiedad}» a «{valor}» ahora mismo.");
        }

        // The state is always sent afterwards, so the app shows what the camera really holds.
        AnunciarEstado();
    }

    // ----- La vista en vivo -----

    private void ArrancarLaVista()
    {
        // Only one frame loop at a time.
        if (_camara is not { } camara || _bucleDeVista is not null) return;

        // A reported impediment only produces a warning; starting is still attempted.
        if (Impedimento(camara, "LiveView") is { } impedimento)
            Avisar(ImpedimentosDeLaCamara.Mensaje("vista en vivo", impedimento));

        try
        {
            lock (_sdk) camara.StartLiveView();
        }
        catch (Exception e)
        {
            // Hay cámaras que protestan al arrancarla y dan fotogramas igual: se sigue.
            RegistroEnDisco.Anotar("camara", $"Vista en vivo: aviso al arrancar ({e.Message}). Se sigue igualmente.");
        }

        _vista = new CancellationTokenSource();
        var testigo = _vista.Token;
        // LongRunning gives the loop its own thread, since it blocks on the SDK lock and on
        // WaitOne.
        _bucleDeVista = Task.Factory.StartNew(() => MandarFotogramas(camara, testigo), testigo,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void MandarFotogramas(ICameraDevice camara, CancellationToken testigo)
    {
        var fallosSeguidos = 0;
        while (!testigo.IsCancellationRequested)
        {
            // Mientras la app no ha recibido el anterior no se pide otro: no se amontonan.
            if (Volatile.Read(ref _fotogramasEnCola) == 0)
            {
                try
                {
                    LiveViewData? vista;
                    lock (_sdk) vista = camara.GetLiveViewImage();

                    if (vista?.ImageData is { Length: > 0 } bytes)
                    {
                        // The image starts at ImageDataPosition, clamped to the buffer. For a
                        // 1000-byte buffer at position 16, 984 bytes go out; at 1000 or beyond,
                        // nothing is sent.
                        var inicio = Math.Clamp(vista.ImageDataPosition, 0, bytes.Length);
                        if (inicio < bytes.Length)
                        {
                            // The counter goes up before the frame is queued, so the writer's
                            // decrement can never come first.
                            Interlocked.Increment(ref _fotogramasEnCola);
                            Enviar(TipoDeMensaje.Fotograma, bytes[inicio..]);
                        }
                    }
                    fallosSeguidos = 0;
                }
                catch (Exception e)
                {
                    // La cámara a veces no tiene el fotograma listo: de una racha se anota la primera.
                    if (fallosSeguidos++ == 0) RegistroEnDisco.Anotar("camara", $"Vista en vivo: {e.Message}");
                }
            }
            // WaitOne returns at once when the token is cancelled, and otherwise waits 40 ms,
            // whether or not a frame was sent.
            testigo.WaitHandle.WaitOne(PausaEntreFotogramas);
        }
    }

    private void PararLaVista()
    {
        if (_bucleDeVista is not { } bucle) return;
        // The loop gets up to 3 s to leave. A timeout or an exception from it does not stop the
        // shutdown.
        _vista!.Cancel();
        try { bucle.Wait(TimeSpan.FromSeconds(3)); }
        catch (AggregateException) { }
        _vista.Dispose();
        _vista = null;
        _bucleDeVista = null;

        // Si se quedara abierta, la cámara dejaría de enviar las fotos del disparador.
        if (_camara is not { } camara) return;
        try { lock (_sdk) camara.StopLiveView(); }
        catch (Exception e) { RegistroEnDisco.Anotar("camara", $"Vista en vivo: aviso al pararla ({e.Message})."); }
    }

    // ----- El disparo -----

    /// <summary>
    /// La app avisa de cuánto falta para el cero: la vista en vivo se para a tiempo de que el respiro
    /// antes de disparar acabe justo entonces, y el disparo sale sin esperas.
    /// </summary>
    private void Adelantar(string? valor)
    {
        // A value that is not a number, or is negative, counts as 0. For example, 2000 ms waits
        // 1400 ms and then prepares, while 500 ms prepares at once.
        var hastaElCero = int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms) ? Math.Max(0, ms) : 0;
        var antes = hastaElCero - RespiroAntesDeDisparar;
        if (antes <= 0)
        {
            PrepararElDisparo();
            return;
        }
        // The preparation goes through the queue, so it never runs alongside another order.
        _ = Task.Delay(antes).ContinueWith(_ => _ordenes.Writer.TryWrite(new ComandoDeCamara(PrepararDisparo)),
            TaskScheduler.Default);
    }

    /// <summary>Para la vista en vivo de una réflex y la marca libre para disparar (una webcam dispara con ella puesta).</summary>
    private void PrepararElDisparo()
    {
        // Only one preparation per shot. _preparadoEn goes back to 0 in DispararAsync's finally or
        // in VigilarLaCamara.
        if (_camara is not { } camara || ConectorDeCamara.EsWebcam(camara) || _preparadoEn != 0) return;
        PararLaVista();
        try { lock (_sdk) camara.IsBusy = false; }
        catch (Exception) { }
        _preparadoEn = Environment.TickCount64;
    }

    /// <summary>
    /// Dispara y espera la foto. Con <paramref name="ruta"/> es la foto que pide la app; sin ella, una
    /// foto de prueba, que va a la carpeta de capturas.
    /// </summary>
    private async Task DispararAsync(string? ruta, CancellationToken ct)
    {
        if (_camara is not { } camara)
        {
            Responder(ruta, "No hay ninguna cámara conectada.");
            return;
        }

        // Continuations run asynchronously, so TrySetResult in the photo handler does not run the
        // rest of this method on the library's thread.
        var entregada = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disparoEnCurso = true;
        try
        {
            if (Impedimento(camara, "Capture") is { } impedimento)
            {
                Responder(ruta, ImpedimentosDeLaCamara.Mensaje("disparar", impedimento));
                return;
            }

            if (!ConectorDeCamara.EsWebcam(camara))
            {
                PrepararElDisparo();
                // Only the rest of the 600 ms is waited. If Adelantar prepared 450 ms earlier, 150
                // ms remain; if preparation happens now, the whole 600 ms.
                var falta = RespiroAntesDeDisparar - (Environment.TickCount64 - _preparadoEn);
                if (falta > 0) await Task.Delay(TimeSpan.FromMilliseconds(falta), ct);
            }

            // The expectation is set before firing, because the photo event can arrive on another
            // thread before Disparar returns.
            lock (_disparo)
            {
                _esperado = ruta;
                _eraPrueba = ruta is null;
                _entregada = entregada;
            }

            if (Disparar(camara) is { } error)
            {
                lock (_disparo)
                {
                    _esperado = null;
                    _eraPrueba = false;
                }
                Responder(ruta, error);
                return;
            }
            Enviar(TipoDeMensaje.Disparado, []);

            // If ct is cancelled, the delay finishes first and the next line throws.
            var aTiempo = await Task.WhenAny(entregada.Task, Task.Delay(EsperaDeLaFoto, ct)) == entregada.Task;
            ct.ThrowIfCancellationRequested();
            if (aTiempo) return;

            // Si llega después, va a la ruta de este disparo, pero ya no se anuncia.
            bool perdida;
            lock (_disparo)
            {
                // A shot counts as lost only if its expectation is still in place. A photo that
                // slipped in just after the timeout has already cleared it, so no error is sent.
                perdida = ruta is null ? _eraPrueba : _esperado == ruta;
                if (ruta is null) _eraPrueba = false;
                else if (perdida) (_abandonado, _esperado) = (ruta, null);
            }
            if (perdida) Responder(ruta, "La cámara no ha entregado la foto a tiempo.");
        }
        finally
        {
            // The completion source is cleared only if it is still this shot's.
            lock (_disparo)
                if (_entregada == entregada) _entregada = null;
            _disparoEnCurso = false;
            _preparadoEn = 0;
            // Wanted live view comes back after every outcome: success, error or timeout.
            if (_vistaPedida) ArrancarLaVista();
        }
    }

    /// <summary>
    /// Pide el disparo a la cámara y, si falla, lo repite cuando tiene arreglo: sin enfocar si no
    /// enfoca, y tras una pausa si está ocupada.
    /// </summary>
    /// <returns>El motivo para el usuario si no se pudo disparar; <c>null</c> si disparó.</returns>
    private string? Disparar(ICameraDevice camara)
    {
        var esCanon = ConectorDeCamara.EsCanonPorEdsdk(camara);
        var sinEnfocar = false;
        // At most three attempts. Each one clears IsBusy under the SDK lock first.
        for (var intento = 1; ; intento++)
        {
            try
            {
                lock (_sdk)
                {
                    camara.IsBusy = false;
                    if (sinEnfocar) camara.CapturePhotoNoAf();
                    else camara.CapturePhoto();
                }
                return null;
            }
            catch (Exception e)
            {
                var mensajes = new List<string>();
                for (var x = e; x is not null; x = x.InnerException) mensajes.Add(x.Message);
                var clase = FallosDeCamara.Clasificar(esCanon, mensajes, Codigo(e));
                RegistroEnDisco.Anotar("camara", $"El disparo falló (intento {intento}, {clase}): {string.Join(" / ", mensajes)}");
                try { camara.IsBusy = false; }
                catch (Exception) { }

                // The shot gives up on the third attempt, on an unclassified or release failure,
                // or on a focus failure when already shooting without AF.
                var sinArreglo = intento >= 3 || clase is ClaseDeFallo.Otro or ClaseDeFallo.SoltarFallido
                    || (clase == ClaseDeFallo.NoEnfoca && sinEnfocar);
                // mensajes[0] is the outermost exception's message.
                if (sinArreglo) return Explicar(clase, mensajes[0]);

                if (clase == ClaseDeFallo.NoEnfoca)
                {
                    // La app lo enseña en la pantalla de la captura.
                    Avisar("[enfoque] La cámara no consigue enfocar; se dispara sin enfocar.");
                    sinEnfocar = true;
                }
                // A busy camera gets 500 ms; the other retried case gets 250 ms.
                Thread.Sleep(clase == ClaseDeFallo.Ocupada ? 500 : 250);
            }
        }
    }

    private static string Explicar(ClaseDeFallo clase, string mensaje) => clase switch
    {
        ClaseDeFallo.NoEnfoca => ImpedimentosDeLaCamara.Mensaje("disparar", "focus"),
        ClaseDeFallo.Ocupada => ImpedimentosDeLaCamara.Mensaje("disparar", "busy"),
        ClaseDeFallo.SoltarFallido => "El disparador de la cámara no llegó a soltar. Compruebe que no tiene el menú abierto y vuelva a intentarlo.",
        _ => ImpedimentosDeLaCamara.Mensaje("disparar", mensaje),
    };

    /// <summary>El código de error que trae la excepción de la librería, si trae uno.</summary>
    private static long? Codigo(Exception e)
    {
        for (Exception? x = e; x is not null; x = x.InnerException)
        {
            try
            {
                // The first ErrorCode found, from the outer exception inward, is used. A value
                // that does not convert is skipped.
                if (x.GetType().GetProperty("ErrorCode")?.GetValue(x) is { } codigo)
                    return Convert.ToInt64(codigo, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// Lo que la cámara dice que impide una operación (por su nombre en la librería), o <c>null</c>.
    /// La pregunta es opcional en la librería: se busca como en <c>Program.Preguntar</c>.
    /// </summary>
    private string? Impedimento(ICameraDevice camara, string operacion)
    {
        try
        {
            var metodo = camara.GetType().GetMethod("GetProhibitionCondition");
            // Only a method with exactly one enum parameter is used, and the operation name must
            // be one of that enum's members, ignoring case.
            if (metodo?.GetParameters() is not [{ ParameterType: { IsEnum: true } tipo }]) return null;
            if (!Enum.TryParse(tipo, operacion, ignoreCase: true, out var caso)) return null;

            string? porque;
            lock (_sdk) porque = metodo.Invoke(camara, [caso]) as string;
            return string.IsNullOrWhiteSpace(porque) ? null : porque;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// La librería avisa de que hay una foto: se decide adónde va, se trae al disco y, si la espera
    /// alguien, se le anuncia.
    /// </summary>
    private void AlLlegarLaFoto(object sender, PhotoCapturedEventArgs e)
    {
        EntregaDeFoto entrega;
        TaskCompletionSource? avisar = null;
        lock (_disparo)
        {
            // The decision and the clearing of the state happen under the same lock, so a second
            // photo can never match the same shot.
            entrega = DestinoDeLaFoto.Decidir(_esperado, _abandonado, _eraPrueba);
            switch (entrega.Clase)
            {
                case ClaseDeEntrega.AEsteDisparo:
                    _esperado = null;
                    avisar = _entregada;
                    break;
                case ClaseDeEntrega.ADestiempo:
                    _abandonado = null;
                    break;
                case ClaseDeEntrega.Prueba:
                    _eraPrueba = false;
                    avisar = _entregada;
                    break;
            }
        }

        // Without a destination, the photo gets a loose name in the captures folder, built from
        // the time and the camera's extension.
        var destino = entrega.Destino ?? Path.Combine(_carpetaDeCapturas,
            DestinoDeLaFoto.NombreSuelto(entrega.Clase, DateTime.Now, Path.GetExtension(e.FileName)));
        // La librería no escribe en rutas con caracteres fuera de ASCII: entonces va a otra.
        var ruta = FotoEnDisco.RutaDeTransferencia(destino, _carpetaDeCapturas, Path.GetTempPath());

        string? error = null;
        try
        {
            if (Path.GetDirectoryName(ruta) is { Length: > 0 } carpeta) Directory.CreateDirectory(carpeta);
            e.CameraDevice.TransferFile(e.Handle, ruta);
            // A file that is not complete is reported as an error, and it is deleted if it is
            // empty.
            if (!FotoEnDisco.EstaCompleta(ruta))
            {
                FotoEnDisco.BorrarSiEstaVacia(ruta);
                error = "La cámara entregó la foto vacía.";
            }
        }
        catch (Exception ex)
        {
            error = $"No se pudo traer la foto de la cámara: {ex.Message}";
        }
        finally
        {
            // IsBusy is cleared whatever happened, so the next shot is not refused.
            try { e.CameraDevice.IsBusy = false; }
            catch (Exception) { }
        }

        RegistroEnDisco.Anotar("camara", error is null ? $"Foto ({entrega.Clase}) en {ruta}." : $"Foto ({entrega.Clase}): {error}");

        // Una foto que nadie pidió es que se disparó desde la cámara: la app también lo sabe.
        if (entrega.Clase == ClaseDeEntrega.Huerfana) Enviar(TipoDeMensaje.Disparado, []);

        // On error the announced path is empty. The requested path goes along only when the photo
        // belongs to this shot.
        if (entrega.SeAnuncia)
            EnviarJson(TipoDeMensaje.FotoTomada, new FotoTomada(error is null ? ruta : "", error,
                entrega.Clase == ClaseDeEntrega.AEsteDisparo ? entrega.Destino : null));
        // The waiting shot is released only after its FotoTomada has been queued.
        avisar?.TrySetResult();
    }

    /// <summary>La respuesta a un disparo que no dio foto; la de prueba va sin ruta pedida.</summary>
    private void Responder(string? ruta, string error)
    {
        RegistroEnDisco.Anotar("camara", $"Sin foto: {error}");
        // The test photo has no requested path, so null goes out as the third value.
        EnviarJson(TipoDeMensaje.FotoTomada, new FotoTomada("", error, ruta));
    }

    // ----- La tubería hacia la app -----

    private void Enviar(TipoDeMensaje tipo, byte[] carga) => _salida.Writer.TryWrite((tipo, carga));

    private void EnviarJson<T>(TipoDeMensaje tipo, T valor)
        => Enviar(tipo, JsonSerializer.SerializeToUtf8Bytes(valor, Protocolo.Json));

    /// <summary>Lo que el usuario ha de ver: la app lo recibe como <see cref="ServicioDeCamara.Registro"/> y lo anota.</summary>
    private void Avisar(string texto) => Enviar(TipoDeMensaje.Registro, Encoding.UTF8.GetBytes(texto));

    /// <summary>Cada línea de nuestro registro va también al de la app.</summary>
    private void AlAnotarLinea(string linea) => Enviar(TipoDeMensaje.LineaDeRegistro, Encoding.UTF8.GetBytes(linea));

    /// <summary>Un solo escritor en la tubería, y los mensajes en el orden en que se mandaron.</summary>
    private async Task EscribirAsync()
    {
        try
        {
            await foreach (var (tipo, carga) in _salida.Reader.ReadAllAsync())
            {
                await Protocolo.EnviarAsync(_conexion!, tipo, carga);
                // Only after a frame is written may the live-view loop ask for the next one.
                if (tipo == TipoDeMensaje.Fotograma) Interlocked.Decrement(ref _fotogramasEnCola);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // La tubería se cerró: quien lee las órdenes lo ve y termina.
            _salida.Writer.TryComplete();
        }
    }

    public void Dispose()
    {
        // Only the first call does anything.
        if (Interlocked.Exchange(ref _cerrado, 1) == 1) return;
        RegistroEnDisco.LineaAnotada -= AlAnotarLinea;
        ConectorDeCamara.CanonApagada -= AlApagarseLaCanon;
        _ordenes.Writer.TryComplete();
        _salida.Writer.TryComplete();

        Soltar();
        if (_descartado is { } descartado) ConectorDeCamara.CerrarSiEstaLibre(descartado);
        _descartado = null;

        _conexion?.Dispose();
        RegistroEnDisco.Anotar("camara", "Cámara soltada; el proceso de cámara termina.");
        // The log gets up to 2 s to reach disk before the process ends.
        RegistroEnDisco.Vaciar(TimeSpan.FromSeconds(2));
    }
}
