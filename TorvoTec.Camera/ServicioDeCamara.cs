using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TorvoTec.Camera;

/// <summary>
/// Fachada que usa la aplicación en el proceso padre: lanza y vigila el proceso de cámara,
/// abre la tubería con él y traduce sus mensajes en eventos y tareas.
/// </summary>
public sealed class ServicioDeCamara : IFuenteDeCamara, IAsyncDisposable
{
    public event Action<EstadoDeCamara>? EstadoCambiado;

    public event Action<byte[]>? FotogramaRecibido;

    public event Action<FotoTomada>? FotoTomada;

    // Avisa de que la cámara ha disparado, también cuando el disparo no lo pidió esta fachada.
    public event Action? Disparado;
    public event Action<string>? FalloAlDisparar;
    public event Action<string>? Registro;

    private readonly string _carpetaDeCapturas;
    /// <summary>
    /// Serialises pipe writes so two commands sent from different threads never interleave their
    /// bytes.
    /// </summary>
    private readonly SemaphoreSlim _escritura = new(1, 1);
    private readonly SemaphoreSlim _arranque = new(1, 1);

    private System.Diagnostics.Process? _proceso;
    private NamedPipeServerStream? _tuberia;
    private CancellationTokenSource? _testigo;
    private Stopwatch _arrancadoEn = new();
    private bool _primeraCamaraAnotada;
    private int _rearranques;
    private const int MaximoDeRearranques = 3;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so only one delayed restart is pending at a
    /// time.
    /// </summary>
    private int _rearranquePendiente;
    private volatile bool _cerrado;
    private volatile bool _lectorVivo;
    private volatile string? _camaraPedida;
    private volatile bool _vistaEnVivoPedida;
    // El ejecutable que deja la compilación del proceso de cámara: con .exe solo en Windows.
    private static readonly string NombreDelProceso = OperatingSystem.IsWindows() ? "TorvoTec.CameraHost.exe" : "TorvoTec.CameraHost";

    /// <summary>
    /// Indexed by restarts already made, clamped to the last entry. Example: the first restart
    /// waits 1 s, the second 2 s, the third 5 s. The next call stops at the cap of 3.
    /// </summary>
    private static readonly int[] SegundosAntesDeRearrancar = { 1, 2, 5, 10, 30 };

    public ServicioDeCamara(string carpetaDeCapturas)
    {
        _carpetaDeCapturas = carpetaDeCapturas;
    }

    /// <summary>¿Hay un proceso de cámara vivo detrás de esta fachada?</summary>
    public bool EnMarcha => _proceso is { HasExited: false };

    /// <summary>
    /// Espera a tener un proceso de cámara de pie y conexión con él.
    /// </summary>
    /// <remarks>
    /// El cerrojo junta las entradas: un rearranque programado y una petición del usuario no
    /// pueden arrancar el proceso a la vez.
    /// </remarks>
    public async Task IniciarAsync(CancellationToken ct = default)
    {
        await _arranque.WaitAsync(ct);
        try { await IniciarSinCerrojoAsync(ct); }
        finally { _arranque.Release(); }
    }

    private async Task IniciarSinCerrojoAsync(CancellationToken ct)
    {
        // Sano de verdad: vivo, conectado y con el lector en marcha. Un proceso vivo sin
        // conexión está colgado: se espera a que salga y, si no, se cierra a la fuerza.
        if (EnMarcha && Conectado)
        {
            await PedirEstadoAsync();
            return;
        }
        if (EnMarcha) await MatarElProcesoColgadoAsync();

        // Suelta el proceso y la tubería anteriores antes de abrir la tubería nueva.
        SoltarLoAnterior();

        // A fresh name per start, so a child from an earlier attempt cannot attach to this pipe.
        // CurrentUserOnly limits the client to the same user.
        var nombre = "dalnono_camara_" + Guid.NewGuid().ToString("N");
        // El testigo no va en un using: lo cancelan y lo sueltan SoltarLoAnterior y DisposeAsync.
        _testigo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Created before the child starts, so the server end exists when the child connects with
        // the name passed on its command line.
        _tuberia = new NamedPipeServerStream(
            nombre, PipeDirection.InOut, maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

        var ruta = RutaDelProceso();
        if (!File.Exists(ruta))
        {
            // No restart is scheduled here, because retrying cannot make the executable appear.
            EstadoCambiado?.Invoke(EstadoDeCamara.SinCamara($"No se encuentra el proceso de cámara en:\n{ruta}"));
            return;
        }

        _arrancadoEn = Stopwatch.StartNew();
        _primeraCamaraAnotada = false;

        // Standard error is redirected and read continuously by LectorDeErrores. A redirected
        // stream that nobody reads can stall the child once its buffer fills.
        var inicio = new ProcessStartInfo(ruta)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        inicio.ArgumentList.Add("--tuberia");
        inicio.ArgumentList.Add(nombre);
        inicio.ArgumentList.Add("--capturas");
        inicio.ArgumentList.Add(_carpetaDeCapturas);

        RegistroEnDisco.Anotar("app", $"Arrancando el proceso de cámara: {Path.GetRelativePath(AppContext.BaseDirectory, ruta)}");
        _proceso = System.Diagnostics.Process.Start(inicio);
        if (_proceso is null)
        {
            EstadoCambiado?.Invoke(EstadoDeCamara.SinCamara("No se pudo arrancar el proceso de cámara."));
            return;
        }

        // Lo que el proceso de cámara escribe en su salida de error —por ejemplo un dllimport
        // a una dll que no carga— viene a dar a este registro.
        string? primerError = null;
        var lectorDeErrores = LectorDeErrores.Leer(_proceso.StandardError, linea =>
        {
            // primerError is local to this attempt, so the message never quotes an earlier run.
            primerError ??= linea; // de este intento solo
            RegistroEnDisco.Anotar("camara-err", linea);
        }, null, null);

        // Solo cuenta como arranque bueno si llega a conectar: un proceso que muere al arrancar
        // no llega hasta aquí.
        var conexion = _tuberia.WaitForConnectionAsync(_testigo.Token);
        // Both waits share the token, so cancelling stops whichever one is still pending.
        var arranque = _proceso.WaitForExitAsync(_testigo.Token);
        try
        {
            var primera = await Task.WhenAny(conexion, arranque);
            // Awaiting the cancelled task rethrows OperationCanceledException, which is caught
            // below. A cancelled start therefore returns without scheduling a restart.
            if (primera.IsCanceled) await primera; // arranque cancelado: no es que el proceso se cerrara
            if (primera != conexion || !_tuberia.IsConnected)
            {
                // El proceso se cerró antes de llegar a conectar (por ejemplo la dll de cámara que
                // no se pudo cargar): no se espera a que conecte, que no pasará.
                var codigo = _proceso.HasExited ? _proceso.ExitCode : 0;
                // ExitCode is only read after exit. The code logs 0 when the process is still
                // running but the pipe did not connect.
                RegistroEnDisco.Anotar("app", $"El proceso de cámara se cerró antes de conectar (código {codigo}, {_arrancadoEn.ElapsedMilliseconds} ms).");
                // Que el lector de su error vuelque lo que tenga antes de soltarlo todo.
                await Task.WhenAny(lectorDeErrores, Task.Delay(1000));
                SoltarLoAnterior();
                EstadoCambiado?.Invoke(EstadoDeCamara.SinCamara(MotivoDeArranqueFallido(codigo, primerError)));
                ProgramarRearranque();
                return;
            }
            await conexion;
        }
        catch (OperationCanceledException) { return; }
        RegistroEnDisco.Anotar("app", $"Proceso de cámara conectado por la tubería en {_arrancadoEn.ElapsedMilliseconds} ms.");

        // The listener gets this attempt's token, which SoltarLoAnterior cancels on the next
        // start.
        _ = Task.Run(() => EscucharAsync(_testigo.Token), _testigo.Token);
    }

    /// <summary>Anota cuánto tardó el proceso de cámara en llegar a tener cámara de verdad.</summary>
    private void AnotarLaPrimeraCamara(EstadoDeCamara estado)
    {
        if (_primeraCamaraAnotada || !estado.Conectada) return;
        // The counter resets only once the child reports a connected camera. A child that connects
        // but never finds a camera keeps counting toward the cap.
        _rearranques = 0;
        _primeraCamaraAnotada = true;
        // TrimEnd drops the trailing space when Nombre is empty, before the closing parenthesis is
        // added.
        var titulo = $"Cámara lista ({estado.Fabricante} {estado.Nombre}".TrimEnd();
        RegistroEnDisco.Anotar("app", $"{titulo}) {_arrancadoEn.Elapsed.TotalSeconds:0.0} s después de arrancar el proceso de cámara.");

        // Si se eligió otra cámara o se pidió la vista en vivo antes de que esto llegara, lo que
        // se mandó a un proceso de cámara que aún no existía se perdió: se vuelve a pedir aquí.
        if (_camaraPedida is { } pedida) _ = EnviarAsync(new ComandoDeCamara("seleccionar_camara", Valor: pedida));
        // Sent without waiting. EnviarAsync drops the command if the session is lost again.
        if (_vistaEnVivoPedida)
        {
            RegistroEnDisco.Anotar("app", "La vista en vivo estaba pedida: se le vuelve a pedir al proceso de cámara nuevo.");
            _ = EnviarAsync(new ComandoDeCamara("iniciar_vista_en_vivo"));
        }
    }

    /// <summary>
    /// El mensaje que se muestra cuando el proceso de cámara no llega a arrancar.
    /// </summary>
    /// <remarks>
    /// Si su salida de error nombra .NET, lo que falta es el runtime de 32 bits.
    /// </remarks>
    public static string MotivoDeArranqueFallido(int codigo, string? primerError)
    {
        // Only the first stderr line of this attempt is examined.
        if (primerError?.Contains(".NET", StringComparison.OrdinalIgnoreCase) == true)
            return "El proceso de cámara no arrancó: falta el runtime de .NET 10 de 32 bits " +
                   "(x86) en este equipo.";
        return $"El proceso de cámara se cerró al arrancar (código {codigo}). El detalle está en el registro.";
    }

    private async Task EscucharAsync(CancellationToken ct)
    {
        // Marca "el lector está vivo": si la lectura termina sola—cae la conexión o el proceso
        // de cámara muere—la marca queda en false y la interfaz deja de creer que hay proceso.
        _lectorVivo = true;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var mensaje = await Protocolo.LeerAsync(_tuberia!, ct);
                if (mensaje is null) break; // se cerró la tubería o el proceso murió

                switch (mensaje.Tipo)
                {
                    // A message whose JSON does not parse falls through the switch and is dropped,
                    // as are unknown message types.
                    case TipoDeMensaje.Estado when mensaje.ComoJson<EstadoDeCamara>() is { } estado:
                        AnotarLaPrimeraCamara(estado);
                        // Stored before the event fires, so handlers that read UltimoEstado see
                        // the new value.
                        UltimoEstado = estado;
                        Entregar(() => EstadoCambiado?.Invoke(estado));
                        break;

                    case TipoDeMensaje.Fotograma:
                        Entregar(() => FotogramaRecibido?.Invoke(mensaje.Carga));
                        break;

                    case TipoDeMensaje.FotoTomada when mensaje.ComoJson<FotoTomada>() is { } foto:
                        Entregar(() => FotoTomada?.Invoke(foto));
                        break;

                    case TipoDeMensaje.Disparado:
                        Entregar(() => Disparado?.Invoke());
                        break;

                    case TipoDeMensaje.Registro:
                        Entregar(() => Registro?.Invoke(mensaje.ComoTexto()));
                        break;

                    case TipoDeMensaje.LineaDeRegistro:
                        // Líneas del registro del proceso de cámara, también de lo que hace
                        // por su cuenta.
                        RegistroEnDisco.MostrarDeOtroProceso(mensaje.ComoTexto());
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Registro?.Invoke($"Se perdió la conexión con el proceso de cámara: {e.Message}");
        }

        // A cancelled token means SoltarLoAnterior or DisposeAsync ended the reader on purpose.
        // Only a reader that ended by itself reports the loss and restarts.
        if (!ct.IsCancellationRequested)
        {
            _lectorVivo = false;
            UltimoEstado = EstadoDeCamara.SinCamara("El proceso de cámara se ha detenido; se vuelve a arrancar solo.");
            EstadoCambiado?.Invoke(UltimoEstado);
            ProgramarRearranque();
        }
    }

    /// <summary>
    /// Lanza un aviso sin que un oyente que falle tumbe este hilo.
    /// </summary>
    private static void Entregar(Action aviso)
    {
        try { aviso(); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Sin este filtro, un fallo en quien sigue los eventos mataba el hilo del lector y la
            // fachada se quedaba sin escuchar al proceso de cámara.
            RegistroEnDisco.Anotar("app", $"Un oyente de la cámara falló y se ignora: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Prepara el rearranque del proceso de cámara y se abstiene si ya van muchos.
    /// </summary>
    private void ProgramarRearranque()
    {
        // Exchange returns the previous value. A 1 means a restart is already waiting, so this
        // call returns.
        if (_cerrado || Interlocked.Exchange(ref _rearranquePendiente, 1) == 1) return;

        // Un proceso de cámara que no llega a arrancar no puede quedarse reintentando para siempre.
        if (_rearranques >= MaximoDeRearranques)
        {
            // Cleared so a later call can schedule again once RefrescarAsync has reset the
            // counter.
            Interlocked.Exchange(ref _rearranquePendiente, 0);
            RegistroEnDisco.Anotar("app", "El proceso de cámara no arranca tras varios intentos; ya no se reintenta solo.");
            // Keeps the last known message and flags the search as exhausted.
            EstadoCambiado?.Invoke(EstadoDeCamara.SinCamara(UltimoEstado?.Mensaje) with { BusquedaAgotada = true });
            return;
        }

        var segundos = SegundosAntesDeRearrancar[Math.Min(_rearranques, SegundosAntesDeRearrancar.Length - 1)];
        _rearranques++;
        RegistroEnDisco.Anotar("app", $"El proceso de cámara se ha detenido; se vuelve a arrancar en {segundos} s (intento {_rearranques}).");

        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(segundos));
            // Cleared before starting, so a failure inside IniciarAsync can schedule the next
            // attempt.
            Interlocked.Exchange(ref _rearranquePendiente, 0);
            if (_cerrado || Conectado) return; // otra entrada lo arrancó a la vez: no duplicar
            // Goes through the lock, so it waits for any start the user requested meanwhile.
            try { await IniciarAsync(); }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                RegistroEnDisco.Anotar("app", $"No se pudo volver a arrancar el proceso de cámara ({e.GetType().Name}): {e.Message}");
                // This retry counts toward the cap like any other attempt.
                ProgramarRearranque(); // el fallo del arranque no puede dejar el servicio inerte
            }
        });
    }

    /// <summary>Termina el proceso de cámara que sigue vivo pero ya no habla por su tubería.</summary>
    private async Task MatarElProcesoColgadoAsync()
    {
        var p = _proceso;
        if (p is null) return;
        try
        {
            RegistroEnDisco.Anotar("app", "El proceso de cámara sigue vivo sin conexión; se espera a que salga.");
            // Waits up to 4 s for a voluntary exit, then kills and waits up to 4 s more: about 8 s
            // at most before the new start.
            using (var espera = new CancellationTokenSource(TimeSpan.FromSeconds(4)))
            {
                try
                {
                    await p.WaitForExitAsync(espera.Token);
                    return; // salió solo mientras se esperaba: nada que hacer
                }
                catch (OperationCanceledException) { }
            }

            RegistroEnDisco.Anotar("app", "No sale solo: se cierra el proceso de cámara a la fuerza.");
            // Caught below: InvalidOperationException if the process exited in between,
            // Win32Exception if it cannot be ended, and the timeout.
            p.Kill(entireProcessTree: true);
            // La espera tras cerrarlo también tiene tope.
            using var tope = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            await p.WaitForExitAsync(tope.Token);
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException) { }
    }

    /// <summary>
    /// Cierra el testigo, la tubería y el proceso del arranque anterior.
    /// </summary>
    private void SoltarLoAnterior()
    {
        // Cancela el lector del arranque anterior antes de soltar su tubería.
        try { _testigo?.Cancel(); } catch (ObjectDisposedException) { }
        try { _testigo?.Dispose(); } catch (ObjectDisposedException) { }
        _testigo = null;
        _lectorVivo = false; // este lector se suelta ya: el siguiente no puede heredar «vivo»

        try { _tuberia?.Dispose(); } catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        _tuberia = null;
        // Process.Dispose only releases the handle; it does not end the process.
        try { _proceso?.Dispose(); } catch (InvalidOperationException) { }
        _proceso = null;
    }

    /// <summary>Vuelve a enumerar las cámaras.</summary>
    /// <remarks>Si el proceso de cámara se había caído, lanza uno nuevo.</remarks>
    public Task RefrescarAsync()
    {
        if (Conectado) return EnviarAsync(new ComandoDeCamara("refrescar"));

        // Se perdió la conexión con la cámara: un proceso de cámara nuevo vuelve a enumerar y a
        // conectar. Como lo pide el usuario, el contador de reintentos vuelve a cero.
        _rearranques = 0;
        return IniciarAsync();
    }

    /// <summary>Último estado publicado por el proceso de cámara (vacío si aún no llegó ninguno).</summary>
    public EstadoDeCamara UltimoEstado { get; private set; }

    /// <summary>¿Hay un proceso de cámara de verdad y una sesión con él?</summary>
    public bool Conectado => EnMarcha && _tuberia is { IsConnected: true } && _lectorVivo;

    /// <summary>Pide al proceso de cámara que vuelva a anunciar su estado.</summary>
    public Task PedirEstadoAsync() => EnviarAsync(new ComandoDeCamara("estado"));

    /// <summary>Elige la cámara que usará el proceso de cámara.</summary>
    public Task SeleccionarCamaraAsync(string id)
    {
        // Remembered so AnotarLaPrimeraCamara can repeat it to a restarted child.
        _camaraPedida = id;
        return EnviarAsync(new ComandoDeCamara("seleccionar_camara", Valor: id));
    }

    /// <summary>Enciende la vista en vivo.</summary>
    public Task IniciarVistaEnVivoAsync()
    {
        _vistaEnVivoPedida = true;
        return EnviarAsync(new ComandoDeCamara("iniciar_vista_en_vivo"));
    }

    /// <summary>Apaga la vista en vivo.</summary>
    public Task PararVistaEnVivoAsync()
    {
        _vistaEnVivoPedida = false;
        return EnviarAsync(new ComandoDeCamara("parar_vista_en_vivo"));
    }

    /// <summary>
    /// Adelanta el disparo; si se indica, con los milisegundos que faltan hasta el cero.
    /// </summary>
    public Task AdelantarDisparoAsync(int milisegundosHastaElCero = 0)
        => EnviarAsync(new ComandoDeCamara("adelantar_disparo",
            Valor: milisegundosHastaElCero > 0 ? milisegundosHastaElCero.ToString(System.Globalization.CultureInfo.InvariantCulture) : null));

    /// <summary>Pide una foto de prueba.</summary>
    public Task TomarFotoDePruebaAsync() => EnviarAsync(new ComandoDeCamara("tomar_foto_de_prueba"));

    /// <summary>Pide una foto y espera a que el proceso de cámara avise de que está en el disco.</summary>
    /// <remarks>
    /// Devuelve la ruta real de la foto. Devuelve <c>null</c> si la cámara no responde a tiempo
    /// o si el disparo falla; el fallo se avisa además por <see cref="FalloAlDisparar"/>.
    /// </remarks>
    public async Task<string?> CapturarAsync(string rutaDestino, CancellationToken ct = default)
    {
        // Continuations run asynchronously, so the awaiting code never runs inline inside the
        // reader's event delivery and never blocks the read loop.
        var espera = new TaskCompletionSource<FotoTomada>(TaskCreationOptions.RunContinuationsAsynchronously);

        void AlLlegarLaFoto(FotoTomada foto)
        {
            // Several captures may be in flight; only the reply for this rutaDestino completes the
            // wait.
            if (!DestinoDeLaFoto.EsDeEsteDisparo(foto.Pedida, rutaDestino))
            {
                Registro?.Invoke($"Se ignora una respuesta de otro disparo ({foto.Pedida}).");
                return;
            }
            espera.TrySetResult(foto);
        }

        // Subscribed before sending, so a fast reply cannot arrive unobserved.
        FotoTomada += AlLlegarLaFoto;
        try
        {
            // When not connected, nothing is sent and the wait ends at the 30 s limit.
            await EnviarAsync(new ComandoDeCamara("capturar", Valor: rutaDestino));

            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 30 s count starts after the command is sent. Cancelling ct ends the wait
            // earlier.
            limite.CancelAfter(TimeSpan.FromSeconds(30));
            await using var _ = limite.Token.Register(() => espera.TrySetCanceled());

            var foto = await espera.Task;
            if (!string.IsNullOrEmpty(foto.Error))
            {
                Registro?.Invoke($"La cámara no pudo tomar la foto: {foto.Error}");
                FalloAlDisparar?.Invoke(foto.Error);
                return null;
            }
            // Returns the path the child reports, which may differ from rutaDestino.
            return string.IsNullOrWhiteSpace(foto.Ruta) ? null : foto.Ruta;
        }
        catch (OperationCanceledException)
        {
            Registro?.Invoke("La cámara tardó demasiado en entregar la foto.");
            FalloAlDisparar?.Invoke("La cámara tardó demasiado en entregar la foto.");
            return null;
        }
        finally { FotoTomada -= AlLlegarLaFoto; }
    }

    /// <summary>Pide un ajuste (propiedad = valor) al proceso de cámara.</summary>
    public Task AjustarAsync(string propiedad, string valor) => EnviarAsync(new ComandoDeCamara("ajustar", propiedad, valor));

    private async Task EnviarAsync(ComandoDeCamara comando)
    {
        // Commands for a disconnected child are dropped without error.
        if (!Conectado) return;
        var tomado = false;
        try
        {
            await _escritura.WaitAsync();
            tomado = true;
            var tuberia = _tuberia;
            if (tuberia is null) return; // se soltó entre comprobar y escribir: nada que mandar
            await Protocolo.EnviarJsonAsync(tuberia, TipoDeMensaje.Comando, comando);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // La tubería pudo caer entre la comprobación y el envío: nadie que espere, pero avisar vale.
            Registro?.Invoke($"No se pudo enviar la orden '{comando.Accion}': {e.Message}");
        }
        finally
        {
            // Solo se suelta el cerrojo si se llegó a tomar.
            if (tomado) try { _escritura.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// ¿Sirve este ejecutable para lanzar? Si junto a él hay un runtimeconfig, también ha de
    /// estar su .dll.
    /// </summary>
    public static bool EsEjecutableCompleto(string ejecutable)
    {
        if (!File.Exists(ejecutable)) return false;

        // Sin runtimeconfig el ejecutable va solo; con él, hace falta la .dll al lado.
        var sinExe = ejecutable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? ejecutable[..^4] : ejecutable;
        // Example: ".../TorvoTec.CameraHost.exe" becomes ".../TorvoTec.CameraHost", and then
        // ".runtimeconfig.json" and ".dll" are appended to it.
        return !File.Exists(sinExe + ".runtimeconfig.json") || File.Exists(sinExe + ".dll");
    }

    private static string RutaDelProceso()
    {
        var aqui = AppContext.BaseDirectory;

        // Primero junto a la aplicación.
        string[] suyas =
        [
            Path.Combine(aqui, "camara", NombreDelProceso),  // en la carpeta camara/
            Path.Combine(aqui, NombreDelProceso),            // al lado de la aplicación
        ];
        foreach (var ruta in suyas)
            if (EsEjecutableCompleto(ruta)) return ruta;

        // En desarrollo: se sube por las carpetas buscando el proyecto del proceso de cámara.
        for (var carpeta = new DirectoryInfo(aqui); carpeta is not null; carpeta = carpeta.Parent)
        {
            // Every folder up to the root is tried with both layouts. Among several builds, the
            // most recently written executable wins.
            foreach (var relativa in new[] { "TorvoTec.CameraHost", Path.Combine("src", "TorvoTec.CameraHost") })
            {
                var proyecto = Path.Combine(carpeta.FullName, relativa);
                if (!Directory.Exists(proyecto)) continue;

                var encontrado = Directory.EnumerateFiles(proyecto, NombreDelProceso, SearchOption.AllDirectories)
                    .Where(EsEjecutableCompleto)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
                if (encontrado is not null) return encontrado;
            }
        }

        // This fallback path does not exist, and IniciarSinCerrojoAsync reports it as missing.
        return Path.Combine(aqui, NombreDelProceso); // el aviso nombra la ruta esperada
    }

    public async ValueTask DisposeAsync()
    {
        // Solo la primera llamada cierra; las demás regresan.
        if (_cerrado) return;
        // Set first, so ProgramarRearranque and any pending restart also stop.
        _cerrado = true;

        // Salida ordenada: el comando 'salir' hace que el proceso termine solo y suelte la cámara.
        try { await EnviarAsync(new ComandoDeCamara("salir")); } catch { }

        // Cancelled after the exit command, so the reader stops without reporting a loss or
        // restarting.
        _testigo?.Cancel();

        // Espera corta; si no sale a tiempo, se le obliga.
        var p = _proceso;
        // Blocks the calling thread for up to 8 s.
        if (p is not null && !p.HasExited && !_proceso!.WaitForExit(8000))
        {
            Registro?.Invoke("El proceso de cámara no ha cerrado por las buenas; se cierra a la fuerza. " +
                             "La cámara puede quedarse ocupada: si al abrir no hay imagen, apáguela y enciéndala.");
            _proceso.Kill(entireProcessTree: true);
        }
        _proceso?.Dispose();
        _tuberia?.Dispose();
        _testigo?.Dispose();
        _escritura.Dispose();
    }
}
