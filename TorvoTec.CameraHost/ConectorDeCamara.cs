using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using CameraControl.Devices;
using CameraControl.Devices.Canon;
using CameraControl.Devices.Others;
using Canon.Eos.Framework;
using TorvoTec.Camera;

namespace TorvoTec.CameraHost;

/// <summary>
/// Cómo se busca la cámara por USB. Sólo interviene el llamador de la cámara.
/// </summary>
internal static class ConectorDeCamara
{
    /// <summary>Las vías por las que se busca la cámara, en su orden.</summary>
    public static readonly (string Nombre, bool Experimentales, bool SinNativos)[] Estrategias =
    [
        ("controladores propios", true, false),
        ("WIA de Windows", false, false),
        ("sólo WIA, sin controladores nativos", false, true),
        ("propios sin controladores nativos", true, true),
    ];

    /// <summary>Consejos para el usuario cuando no se detecta ninguna cámara.</summary>
    public const string Consejos = "No se detecta ninguna cámara. Compruebe que está encendida, con tarjeta dentro, sin menús abiertos en su pantalla, conectada a un puerto USB del equipo (no a un concentrador) y que ningún otro programa la esté usando.";

    /// <summary>Conecta con la cámara por el mejor método disponible.</summary>
    /// <returns><c>null</c> si ninguna vía ha dado cámara.</returns>
    public static CameraDeviceManager? Conectar(Action<string>? registrar = null)
    {
        // A failed search still returns the first manager it built as the discarded one. It is
        // kept open so its WIA-seen Canon devices can be released, and it is closed here only if
        // nothing in it is still in use.
        var (gestor, descartado, _) = ConectarOEsperar(registrar);
        if (gestor is null && descartado is not null) CerrarSiEstaLibre(descartado);
        return gestor;
    }

    /// <summary>
    /// Bomba de mensajes del proceso, desde la que se llama al EDSDK si está instalada.
    /// </summary>
    public static Dispatcher? BombaDeMensajes { get; set; }

    /// <summary>
    /// Avisa de que la Canon se apaga o se desconecta y hay que soltarla y volver a buscarla.
    /// </summary>
    public static event Action? CanonApagada;

    /// <summary>
    /// Registra en el EDSDK un manejador de los eventos de estado de la Canon, para que su apagado
    /// se avise a los suscriptores de <see cref="EosCamera"/> y a <see cref="CanonApagada"/>.
    /// </summary>
    public static void ProtegerDelApagado(ICameraDevice camara)
    {
        // Only cameras driven through the Canon SDK classes expose an EosCamera; every other
        // device returns without registering anything.
        if (((camara as CanonSDKBase)?.Camera) is not { } eos) return;

        IntPtr manejo;
        // Reading the handle can throw once the camera is gone. In that case there is nothing to
        // register against.
        try { manejo = eos.Handle; } catch (Exception) { return; }
        // One registration per camera handle. A zero handle cannot be given to the EDSDK.
        if (manejo == IntPtr.Zero || Protegidas.ContainsKey(manejo)) return;

        // The EDSDK calls this back on its own thread. The subscribers are read here, but they are
        // invoked in Task.Run, so the callback always returns 0 straight away.
        var manejador = new ManejadorDeEstadoDeEdsdk((suceso, _, _) =>
        {
            if (suceso == EstadoApagadoDeEdsdk)
            {
                // The event is raised by reading the subscribers out of its backing field, because
                // the shutdown events can only be invoked from inside EosCamera.
                var suscriptores = Suscriptores(eos, nameof(EosCamera.Shutdown));
                Task.Run(() => { Avisar(suscriptores, eos, "apagado"); AvisarApagadoDeCanon(); });
            }
            else if (suceso == EstadoSeApagaraProntoDeEdsdk)
            {
                var suscriptores = Suscriptores(eos, nameof(EosCamera.WillShutdown));
                Task.Run(() => Avisar(suscriptores, eos, "apagado próximo"));
            }
            return 0;
        });

        // Si hay bomba de mensajes, el manejador se registra desde ella.
        uint resultado;
        try
        {
            // Dispatcher.Invoke blocks until the registration has run on the pump's thread, so its
            // result code is available here.
            resultado = BombaDeMensajes is { } bomba
                ? bomba.Invoke(() => EdsSetCameraStateEventHandler(manejo, TodosLosEstadosDeEdsdk, manejador, IntPtr.Zero))
                : EdsSetCameraStateEventHandler(manejo, TodosLosEstadosDeEdsdk, manejador, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            RegistroEnDisco.Anotar("camara", "No se pudo proteger el aviso de apagado de la Canon: " + ex.Message);
            return;
        }

        if (resultado != 0)
        {
            RegistroEnDisco.Anotar("camara", $"No se pudo proteger el aviso de apagado de la Canon (EDSDK 0x{resultado:X}).");
            return;
        }

        // The delegate is stored only after a successful registration. Its key is the handle,
        // which is also what blocks a second registration.
        Protegidas[manejo] = manejador;
        RegistroEnDisco.Anotar("camara", "Aviso de apagado de la Canon protegido: apagarla ya no tumba el proceso de cámara.");
    }

    /// <summary>Los suscriptores de un evento de <see cref="EosCamera"/>, leídos de su campo; <c>null</c> si no se puede.</summary>
    private static EventHandler? Suscriptores(EosCamera eos, string evento)
    {
        // This relies on the compiler-generated backing field having the same name as the event.
        // If the field is not found, the result is null and no one is notified.
        try { return typeof(EosCamera).GetField(evento, Privado)?.GetValue(eos) as EventHandler; }
        catch (Exception) { return null; }
    }

    /// <summary>Avisa a los suscriptores; un fallo se anota en el registro.</summary>
    private static void Avisar(EventHandler? suscriptores, object eos, string que)
    {
        if (suscriptores is null) return;
        try { suscriptores(eos, EventArgs.Empty); }
        catch (Exception ex) { RegistroEnDisco.Anotar("camara", $"Aviso de {que} de la Canon: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>La Canon avisa de que se desconecta: registrarlo y tirar de su soltado.</summary>
    public static void AvisarApagadoDeCanon()
    {
        RegistroEnDisco.Anotar("camara", "La Canon avisa de que se apaga o se desconecta; se suelta y se vuelve a buscar.");
        CanonApagada?.Invoke();
    }

    private const uint TodosLosEstadosDeEdsdk = 0x300;
    private const uint EstadoApagadoDeEdsdk = 0x301;
    private const uint EstadoSeApagaraProntoDeEdsdk = 0x303;

    /// <summary>Mantiene vivos los delegados que el EDSDK guarda: sin esto el recolector se los llevaba.</summary>
    private static readonly ConcurrentDictionary<IntPtr, ManejadorDeEstadoDeEdsdk> Protegidas = new();

    /// <summary>El manejador de <c>EdsSetCameraStateEventHandler</c>.</summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint ManejadorDeEstadoDeEdsdk(uint suceso, uint parametro, IntPtr contexto);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern uint EdsSetCameraStateEventHandler(IntPtr camara, uint suceso, ManejadorDeEstadoDeEdsdk manejador, IntPtr contexto);

    /// <summary>Si el dispositivo es una webcam.</summary>
    public static bool EsWebcam(ICameraDevice camara) =>
        camara is WebCameraDevice || EleccionDeCamara.PareceWebcam(camara.DeviceName);

    /// <summary>Si la cámara la atiende el gestor por el EDSDK de Canon.</summary>
    public static bool EsCanonPorEdsdk(ICameraDevice camara) => camara is CanonSDKBase;

    /// <summary>
    /// Una Canon vista por WIA con el EDSDK ya iniciado: no se usa, porque se la coge por EDSDK.
    /// </summary>
    public static bool EsDescartada(ICameraDevice camara)
    {
        // The class is compared by name. A WIA Canon is discarded only once the EDSDK is up;
        // before that it is an ordinary candidate.
        try { return EdsdkIniciado && camara.GetType().Name == "WiaCameraDevice" && EleccionDeCamara.EsDeCanon(camara.Manufacturer, camara.DeviceName, camara.PortName); }
        catch (Exception) { return false; }
    }

    /// <summary>Si el gestor tiene dispositivos y todos están descartados.</summary>
    private static bool TodosDescartados(CameraDeviceManager gestor)
    {
        try
        {
            var conectados = gestor.ConnectedDevices.ToList();
            // An empty list returns false, so "all discarded" needs at least one device.
            return conectados.Count > 0 && conectados.All(EsDescartada);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Nombre, conexión, si es webcam y si es de Canon descartada, para <see cref="EleccionDeCamara.Elegir"/>.</summary>
    private static CandidatoDeCamara Candidato(ICameraDevice d) =>
        new(d.DeviceName, d.IsConnected, EsWebcam(d), EsDescartada(d));

    /// <summary>
    /// Fija en el gestor a la cámara que el criterio elige entre los conectados, si hay varios.
    /// </summary>
    public static void PreferirLaReflex(CameraDeviceManager gestor, Action<string>? registrar = null)
    {
        try
        {
            var conectados = gestor.ConnectedDevices.ToList();
            // Elegir gets the index of the currently selected device (-1 if it is not in the list)
            // and returns a negative number to keep the current choice.
            var elegida = EleccionDeCamara.Elegir([.. conectados.Select(Candidato)], conectados.FindIndex(d => ReferenceEquals(d, gestor.SelectedCameraDevice)));
            if (elegida < 0) return;

            registrar?.Invoke($"Hay varios dispositivos; se usa «{conectados[elegida].DeviceName}».");
            gestor.SelectedCameraDevice = conectados[elegida];
        }
        catch (Exception) { }
    }

    /// <summary>
    /// El identificador estable bajo el que se conoce a la cámara.
    /// </summary>
    /// <remarks>
    /// El que da <see cref="EleccionDeCamara.IdDe"/> a partir del número de serie y el nombre; si falla, el nombre.
    /// </remarks>
    public static string IdDe(ICameraDevice camara)
    {
        try { return EleccionDeCamara.IdDe(camara.SerialNumber, camara.DeviceName); }
        catch (Exception) { return camara.DeviceName; }
    }

    /// <summary>
    /// Las cámaras conectadas que se pueden elegir, sin las descartadas.
    /// </summary>
    public static CamaraConectada[] Utilizables(CameraDeviceManager? gestor)
    {
        if (gestor is null) return [];

        try
        {
            // ConnectedDevices is copied with ToList before filtering, so the query never
            // enumerates the library's live collection.
            return [.. gestor.ConnectedDevices.ToList()
                .Where(d => d.IsConnected && !string.IsNullOrWhiteSpace(d.DeviceName) && !EsDescartada(d))
                .Select(d => new CamaraConectada(IdDe(d), d.DeviceName, EsWebcam(d)))];
        }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// La cámara conectada con ese identificador, o con ese nombre.
    /// </summary>
    /// <returns><c>null</c> si esa cámara no está conectada o no se la encuentra.</returns>
    public static ICameraDevice? Buscar(CameraDeviceManager? gestor, string? id)
    {
        try
        {
            var conectadas = gestor?.ConnectedDevices.ToList().Where(d => d.IsConnected && !EsDescartada(d)).ToList();
            // A match on the identifier wins over a match on the name.
            return conectadas?.FirstOrDefault(d => IdDe(d) == id)
                ?? conectadas?.FirstOrDefault(d => d.DeviceName == id);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Si en este equipo hay una cámara Canon (vendor <c>0x04A9</c>) presente y funcionando.
    /// </summary>
    public static bool HayCanonEnWindows()
    {
        try
        {
            // In WQL the backslash must be doubled inside a string, so this matches device IDs
            // starting with USB\VID_04A9. The query counts only devices whose status is OK and
            // whose class is WPD or Camera.
            using var mando = new ManagementObjectSearcher(
                @"SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\VID_" + "04a9".ToUpperInvariant() + "%'"
                + " AND Status = 'OK' AND (PNPClass = 'WPD' OR PNPClass = 'Camera')");
            using var encontrados = mando.Get();
            // Count runs the query. Any WMI failure is reported as "no Canon".
            return encontrados.Count > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>La primera cámara conectada que no es webcam ni está descartada.</summary>
    public static ICameraDevice? ReflexConectada(CameraDeviceManager gestor)
    {
        try
        {
            return gestor.ConnectedDevices.ToList()
                .FirstOrDefault(d => d.IsConnected
                    && !string.IsNullOrWhiteSpace(d.DeviceName)
                    && !EsWebcam(d)
                    && !EsDescartada(d));
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Describe la cámara y la vía por la que se ha obtenido.
    /// </summary>
    public static string Describir(ICameraDevice camara, string via)
    {
        try
        {
            return $"Cámara por la vía «{via}»: clase {camara.GetType().Name}, fabricante «{camara.Manufacturer}», " +
                   $"nombre «{camara.DeviceName}», puerto «{camara.PortName}», " +
                   $"VID {EleccionDeCamara.VidDelPuerto(camara.PortName) ?? "?"}.";
        }
        catch (Exception e) { return $"Cámara por la vía «{via}»: clase {camara.GetType().Name} ({e.Message})."; }
    }

    /// <summary>
    /// Espera a que la cámara que ve el gestor termine de inicializarse y dice si llegó a estar lista.
    /// </summary>
    /// <remarks>
    /// Espera como mucho cinco segundos; a partir de los 300 ms deja de esperar si sólo hay una Canon
    /// por WIA y la vía no tiene EDSDK.
    /// </remarks>
    /// <returns>
    /// <c>false</c> cuando la inicialización no ha terminado en todo el plazo.
    /// </returns>
    public static bool EsperarInicializacion(
        CameraDeviceManager gestor, Action<string>? registrar, string via, bool preferirLaReflex = true)
    {
        var inicio = Environment.TickCount64;
        // The five-second limit is measured on TickCount64, so clock changes do not move it.
        var limite = inicio + 5000;

        if (preferirLaReflex)
        {
            PreferirLaReflex(gestor, registrar);
        }

        while (Environment.TickCount64 < limite)
        {
            var selected = gestor.SelectedCameraDevice;
            // Ready means the selected device is connected, has a name and is not a discarded WIA
            // Canon.
            if (selected is { IsConnected: true } && !string.IsNullOrEmpty(selected.DeviceName) && !EsDescartada(selected))
            {
                registrar?.Invoke($"Conectada por la vía «{via}»: {selected.DeviceName} " +
                                  $"(lista en {Environment.TickCount64 - inicio} ms tras verla)");
                return true;
            }

            // The early cut-off is checked only after 300 ms. With polls every 100 ms, that is
            // from about the fourth poll on, and at most some fifty polls run in total.
            if (Environment.TickCount64 - inicio >= 300
                && EleccionDeCamara.DebeAbandonarEspera(gestor.UseExperimentalDrivers, TodosDescartados(gestor)))
            {
                registrar?.Invoke($"Vía «{via}»: sólo hay una Canon por WIA y esta vía no tiene EDSDK; " +
                                  $"no vale esperar (cortado a los {Environment.TickCount64 - inicio} ms).");
                return false;
            }

            Thread.Sleep(100);
        }

        registrar?.Invoke($"Vía «{via}»: la cámara no terminó de inicializarse en {Environment.TickCount64 - inicio} ms.");
        return false;
    }

    /// <summary>Cierra el gestor si ya no tiene ninguna cámara en uso.</summary>
    public static void CerrarSiEstaLibre(CameraDeviceManager gestor, Action<string>? registrar = null)
    {
        try
        {
            // Any connected device that is not discarded keeps the manager open. If enumeration
            // throws, the manager is also left open.
            if (gestor.ConnectedDevices.Any(d => d.IsConnected && !EsDescartada(d)))
            {
                registrar?.Invoke("Se deja abierto un gestor que aún tiene la cámara.");
                return;
            }
        }
        catch (Exception) { return; }

        // La de Canon por WIA sí se puede tirar: la buena es por EDSDK y no la estorba.
        SoltarDescartadas(gestor);
        Cerrar(gestor);
    }

    /// <summary>Cierra del gestor las Canon que ha visto por WIA, para cogerlas por EDSDK.</summary>
    public static void SoltarDescartadas(CameraDeviceManager gestor)
    {
        try
        {
            foreach (var descartada in gestor.ConnectedDevices.ToList().Where(EsDescartada))
            {
                RegistroEnDisco.Anotar("camara", $"Canon vista por WIA («{descartada.DeviceName}»); se suelta para cogerla por EDSDK.");
                // Each close failure is swallowed, so the remaining devices still get closed.
                try { descartada.Close(); }
                catch { }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Cierra los dispositivos de un gestor. Es lo que se hace antes de darlo por perdido: sin ello se quedan,
    /// y la siguiente vía encuentra la cámara «ocupada por otra aplicación» cuando el culpable somos nosotros.
    /// </summary>
    public static void Cerrar(CameraDeviceManager gestor)
    {
        // CloseAll is looked up by reflection. If the library has no such method, nothing is
        // closed.
        try { Silenciando(() => _ = gestor.GetType().GetMethod("CloseAll", Type.EmptyTypes)?.Invoke(gestor, null)); }
        catch { }
    }

    /// <summary>
    /// Crea un gestor sin que la librería escriba en la consola.
    /// </summary>
    private static CameraDeviceManager CrearGestor(bool experimentales, bool sinNativos)
    {
        CameraDeviceManager? gestor = null;
        // The constructor runs under Silenciando because the library writes to the console while
        // it starts.
        Silenciando(() => gestor = new CameraDeviceManager
        {
            UseExperimentalDrivers = experimentales,
            DisableNativeDrivers = sinNativos,
        });
        // Silenciando runs the action on both of its paths, so the manager is assigned unless the
        // constructor throws, and then the exception reaches the caller.
        return gestor!;
    }

    /// <summary>
    /// Ejecuta la acción recogiendo lo que la librería escribe en la consola. Si el cerrojo de la
    /// consola no se consigue en 200 ms, la acción se ejecuta sin recoger nada.
    /// </summary>
    private static void Silenciando(Action accion)
    {
        // Console redirection is process-wide. The lock stops two redirections from overlapping
        // and restoring each other's writers. After 200 ms the action runs unredirected rather
        // than waiting longer.
        if (!Monitor.TryEnter(CerrojoDeLaConsola, TimeSpan.FromMilliseconds(200)))
        {
            accion();
            return;
        }

        try { SilenciandoConLaConsola(accion); }
        finally { Monitor.Exit(CerrojoDeLaConsola); }
    }

    /// <summary>
    /// Desvía la consola durante la acción; las líneas de Canon o EDSDK y los errores críticos van al
    /// registro, y el resto vuelve a la consola.
    /// </summary>
    private static void SilenciandoConLaConsola(Action accion)
    {
        var salida = Console.Out;
        var error = Console.Error;
        var recogido = new StringWriter();
        try
        {
            Console.SetOut(recogido);
            Console.SetError(recogido);
            accion();
        }
        finally
        {
            // The real writers are restored in finally even if the action throws. The filtering
            // below writes to them, not to the collector.
            Console.SetOut(salida);
            Console.SetError(error);

            foreach (var linea in recogido.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Lines made only of asterisks and spaces are dropped. The match uses the whole
                // line, while the log gets the trimmed text.
                var limpia = linea.Trim('*', ' ');
                if (limpia.Length == 0) continue;

                if (linea.Contains("EDSDK", StringComparison.OrdinalIgnoreCase)
                    || linea.Contains("Canon", StringComparison.OrdinalIgnoreCase)
                    || linea.Contains("CRITICAL ERROR", StringComparison.OrdinalIgnoreCase))
                    RegistroEnDisco.Anotar("camara", "Librería de cámara: " + limpia);
                else
                    salida.WriteLine(linea);
            }
        }
    }

    private static readonly object CerrojoDeLaConsola = new();

    /// <summary>
    /// Inicia el EDSDK en el gestor si usa los controladores propios y aún no está iniciado.
    /// </summary>
    /// <remarks>
    /// Si hay bomba de mensajes y no es este hilo, se inicia desde ella, con diez segundos de plazo.
    /// El resultado se anota en el registro una sola vez.
    /// </remarks>
    public static void IniciarCanon(CameraDeviceManager gestor)
    {
        // The EDSDK is started only for a manager using the experimental drivers, and only when
        // both private members were found by reflection.
        if (!gestor.UseExperimentalDrivers || CampoDelMarco is null || IniciarCanonDeLaLibreria is null) return;
        if (CampoDelMarco.GetValue(gestor) is not null) return;   // ya iniciado

        bool SoyEnEsteHilo = true;
        try
        {
            // The call goes through the pump only from another thread and while the pump is not
            // shutting down. Otherwise it runs right here.
            if (BombaDeMensajes is { } bomba && !bomba.HasShutdownStarted && !bomba.CheckAccess())
            {
                bomba.Invoke(() => Silenciando(() => IniciarCanonDeLaLibreria.Invoke(gestor, null)),
                    DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromSeconds(10));
                SoyEnEsteHilo = false;
            }
            else
            {
                Silenciando(() => IniciarCanonDeLaLibreria.Invoke(gestor, null));
                SoyEnEsteHilo = true;
            }
        }
        catch (Exception e) { _ultimoErrorDeCanon = e.GetType().Name + ": " + (e.InnerException ?? e).Message; }

        // Success is judged by reading the private field, not by whether the call threw or
        // returned in time.
        var listo = CampoDelMarco.GetValue(gestor) is not null;
        if (listo) EdsdkIniciado = true;

        // Only the first call logs, even if a later call gets a different result.
        if (Interlocked.Exchange(ref _resultadoAnotado, 1) == 1) return;

        RegistroEnDisco.Anotar("camara", listo
            ? "EDSDK iniciado (" + (SoyEnEsteHilo ? "en el hilo que conecta" : "en el hilo con bomba de mensajes") + ")."
            : "EDSDK no se pudo iniciar: " + (_ultimoErrorDeCanon ?? "la librería no dio detalle") + ".");
    }

    /// <summary>Si el EDSDK está iniciado en este proceso: lo deja listo <see cref="IniciarCanon"/>.</summary>
    public static bool EdsdkIniciado { get; private set; }

    /// <summary>Si la librería avisó de que no pudo terminar de iniciar la cámara EOS.</summary>
    public static bool CanonIniciadaAMedias { get; private set; }

    /// <summary>Limita las líneas de error de Canon que llegan al registro.</summary>
    private static readonly LimitadorDeLineas LimiteDeErroresDeCanon = new(20);

    /// <summary>El campo privado del gestor que queda puesto cuando el EDSDK está iniciado.</summary>
    private static readonly FieldInfo? CampoDelMarco = typeof(CameraDeviceManager).GetField("_framework", Privado);

    /// <summary>El método privado del gestor que inicia el EDSDK.</summary>
    private static readonly MethodInfo? IniciarCanonDeLaLibreria = typeof(CameraDeviceManager).GetMethod("InitCanon", Privado);

    private static int _libreriaAnotada;

    private static int _resultadoAnotado;

    private static string? _ultimoErrorDeCanon;

    private const BindingFlags Privado = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>Las líneas de la librería sobre eventos de Nikon que se copian al registro.</summary>
    private static readonly string[] NikonEventLines =
    {
        "Get event error", "ObjectAddedInSdram", "File name",
        "Event queue processing error", "Unknown event code",
        "Transfer error", "Error getting file name",
    };

    /// <summary>El minuto en curso para el límite de líneas de Nikon.</summary>
    private static long _nikonTraceWindow;

    /// <summary>Líneas de Nikon anotadas en el minuto en curso; como mucho 30.</summary>
    private static int _nikonTraceLines;

    /// <summary>
    /// Anota una sola vez si las librerías de Canon están junto al proceso y se suscribe al registro de la librería.
    /// </summary>
    private static void AnotarLaLibreriaDeCanonUnaVez()
    {
        if (Interlocked.Exchange(ref _libreriaAnotada, 1) == 1) return;

        foreach (var dll in new[] { "EDSDK.dll", "EdsImage.dll" })
        {
            var camino = Path.Combine(AppContext.BaseDirectory, dll);
            string linea;
            try
            {
                linea = File.Exists(camino)
                    ? $"{dll} presente, versión {FileVersionInfo.GetVersionInfo(camino).FileVersion ?? "?"}."
                    : $"{dll} no está junto al proceso de cámara: no se detectarán Canon.";
            }
            catch (Exception e) { linea = $"{dll}: no se pudo leer ({e.GetType().Name}: {e.Message})."; }

            RegistroEnDisco.Anotar("camara", linea);
        }

        try
        {
            Log.LogError += AlFallarLaLibreria;
            Log.LogError += TraceNikonEvent;
            Log.LogDebug += TraceNikonEvent;
        }
        catch (Exception) { }
    }

    /// <summary>Copia al registro las líneas de la librería sobre eventos de Nikon, 30 por minuto como mucho.</summary>
    private static void TraceNikonEvent(CameraControl.Devices.Classes.LogEventArgs e)
    {
        try
        {
            var mensaje = e.Message?.ToString();
            if (mensaje is null || !NikonEventLines.Any(l => mensaje.Contains(l, StringComparison.Ordinal)))
                return;

            // The window is the minute count of TickCount64. For example, 125000 ms is minute 2. A
            // new minute resets the counter before this line is counted.
            var minuto = Environment.TickCount64 / 60000;
            if (Interlocked.Exchange(ref _nikonTraceWindow, minuto) != minuto)
                Interlocked.Exchange(ref _nikonTraceLines, 0);
            // From the 31st line in the same minute onward, lines are dropped.
            if (Interlocked.Increment(ref _nikonTraceLines) > 30)
                return;

            var linea = e.Exception is null
                ? mensaje
                : $"{mensaje}: {e.Exception.GetType().Name}: {e.Exception.Message}";
            RegistroEnDisco.Anotar("camara", "Librería: " + linea);
        }
        catch { }
    }

    private static void AlFallarLaLibreria(CameraControl.Devices.Classes.LogEventArgs e)
    {
        try
        {
            // Sólo las líneas que hablan de Canon.
            var texto = $"{e.Message} {e.Exception?.GetType().FullName} {e.Exception?.Message}";
            // The test covers the message and the exception text, case-insensitively. "eos"
            // matches anywhere inside a word too.
            if (!texto.Contains("canon", StringComparison.OrdinalIgnoreCase)
                && !texto.Contains("eos", StringComparison.OrdinalIgnoreCase)
                && !texto.Contains("edsdk", StringComparison.OrdinalIgnoreCase))
                return;

            var linea = e.Exception is null
                ? $"{e.Message}"
                : $"{e.Message}: {e.Exception.GetType().Name}: {e.Exception.Message}"
                    + (e.Exception.InnerException is { } i ? $" ({i.GetType().Name}: {i.Message})" : "");

            // The last error is kept even when the rate limit hides it, so IniciarCanon can report
            // it.
            _ultimoErrorDeCanon = linea;
            // Both phrases must appear for the camera to be marked as half-started.
            if (linea.Contains("initialize EOS camera object", StringComparison.OrdinalIgnoreCase)
                && linea.Contains("Internal Error", StringComparison.OrdinalIgnoreCase))
                CanonIniciadaAMedias = true;

            // Admitir says whether this line may be logged and how many were held back before it.
            // That count is logged first.
            var viaLimitada = LimiteDeErroresDeCanon.Admitir(DateTime.UtcNow, out var queSuprime);
            if (queSuprime > 0) RegistroEnDisco.Anotar("camara", $"(se omitieron {queSuprime} errores de Canon)");
            if (viaLimitada) RegistroEnDisco.Anotar("camara", "Error de la librería (Canon): " + linea);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Prueba las vías en orden y devuelve el gestor de la primera cuya cámara queda lista, o el
    /// primer gestor creado como descartado si ninguna ha servido.
    /// </summary>
    public static (CameraDeviceManager? Gestor, CameraDeviceManager? Descartado, string? Via) ConectarOEsperar(Action<string>? registrar = null)
    {
        AnotarLaLibreriaDeCanonUnaVez();

        // This holds the first manager created. The loop never closes it, and it is returned as
        // the discarded one when no way works.
        CameraDeviceManager? ultimoVacio = null;

        foreach (var (via, experimentales, sinNativos) in Estrategias)
        {
            var cronometro = Stopwatch.StartNew();
            var gestor = CrearGestor(experimentales, sinNativos);
            ultimoVacio ??= gestor;

            long tardoCrear = cronometro.ElapsedMilliseconds;
            try
            {
                // EDSDK antes: sin él una Canon no se inicia por ninguna vía.
                IniciarCanon(gestor);
                Silenciando(() => gestor.ConnectToCamera());
            }
            catch (Exception e)
            {
                registrar?.Invoke($"Vía «{via}»: {e.Message} (gestor {tardoCrear} ms, total {cronometro.ElapsedMilliseconds} ms)");
                // Every manager other than the first is closed (if free) before moving on to the
                // next way.
                if (!ReferenceEquals(gestor, ultimoVacio)) CerrarSiEstaLibre(gestor, registrar);
                continue;
            }

            var tardoBuscar = cronometro.ElapsedMilliseconds - tardoCrear;

            // A way that sees no devices moves straight to the next; no wait for initialization is
            // started.
            if (gestor.ConnectedDevices.Count == 0)
            {
                registrar?.Invoke($"Vía «{via}»: sin cámaras (gestor {tardoCrear} ms, búsqueda USB {tardoBuscar} ms).");
                if (!ReferenceEquals(gestor, ultimoVacio)) CerrarSiEstaLibre(gestor, registrar);
                continue;
            }

            registrar?.Invoke($"Vía «{via}»: {gestor.ConnectedDevices.Count} dispositivo(s) visto(s) " +
                              $"(gestor {tardoCrear} ms, búsqueda USB {tardoBuscar} ms); esperando a que se inicialice.");

            if (EsperarInicializacion(gestor, registrar, via))
            {
                // On success, the kept first manager is closed if it is a different one, so it
                // does not hold the USB.
                if (ultimoVacio is not null && !ReferenceEquals(ultimoVacio, gestor)) CerrarSiEstaLibre(ultimoVacio, registrar);
                return (gestor, null, via);
            }
            if (!ReferenceEquals(gestor, ultimoVacio)) CerrarSiEstaLibre(gestor, registrar);
        }

        // The WIA-seen Canons in the kept manager are released so a later EDSDK search can take
        // them.
        if (ultimoVacio is not null) SoltarDescartadas(ultimoVacio);

        return (null, ultimoVacio, null);
    }
}
