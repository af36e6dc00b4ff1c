using CameraControl.Devices;
using CameraControl.Devices.Classes;
using TorvoTec.Camera;

namespace TorvoTec.CameraHost;

/// <summary>
/// Lo que se comprueba aquí, con la cámara delante:
///
///   qué marca y qué modelo da la librería,
///   si expone vista en vivo, disparo, ISO, balance de blancos y compensación,
///   si trae todas esas opciones y cuáles se pueden mover.
/// </summary>
internal static class Program
{
    /// <summary>
    /// WPF arranca la aplicación en un hilo marcado como STA
    /// (el genérico acaba en la cola multihilo cuando hay varios, y entonces se queda sin cola de mensajes).
    /// El nuestro se marca igual.
    ///
    /// Y con una cola dentro: sin ella, los avisos del flash al pararla no habrían llegado nunca.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // UTF-8 so the accented text, "—" and «» in the output print correctly.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // These two modes run on the main thread and return before any dispatcher exists.
        if (args.Contains("--api")) { InspectorDeApi.Volcar(); return 0; }
        if (args.Contains("--modelos")) { VolcarModelos(); return 0; }

        var codigo = 1;
        // Taken on the STA main thread so FlashDeCanon can send SDK calls back to this thread.
        var bomba = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        ConectorDeCamara.BombaDeMensajes = bomba;

        // The real work runs here while the main thread pumps messages. Dispatcher.Run only
        // returns after InvokeShutdown.
        var trabajo = new Thread(() =>
        {
            try
            {
                // This thread has no synchronization context, so awaits inside continue on the
                // thread pool, not on the dispatcher.
                codigo = TrabajarAsync(args).GetAwaiter().GetResult();
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                codigo = 1;
            }
            finally
            {
                // In finally so the dispatcher stops even on failure. Otherwise Dispatcher.Run
                // never returns and Main hangs.
                bomba.InvokeShutdown();
            }
        })
        { IsBackground = true, Name = "TorvoTec cámara" };

        trabajo.Start();
        System.Windows.Threading.Dispatcher.Run();

        // codigo is written by the worker before shutdown is requested, and read only after Run
        // returns.
        return codigo;
    }

    private static async Task<int> TrabajarAsync(string[] args)
    {
        var tuberia = Argumento(args, "--tuberia");
        if (tuberia is not null)
        {
            var carpetaDeCapturas = Argumento(args, "--capturas")
                ?? Path.Combine(Path.GetTempPath(), "TorvoTec", "pruebas");

            var servidor = new ServidorDeCamara(tuberia, carpetaDeCapturas);

            using var testigo = new CancellationTokenSource();
            // e.Cancel = true keeps the process alive on Ctrl+C. The server then ends through the
            // token and the finally still closes the camera.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; testigo.Cancel(); };

            try
            {
                return await servidor.EjecutarAsync(testigo.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as a normal exit, code 0.
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                return 1;
            }
            finally
            {
                // Lo que da problemas no es apagar la cámara (eso va deprisa y sin dar gritos),
                // sino cerrarle la sesión al SDK, que ella se da cuenta de que ya no hay nadie.
                //
                // Y eso tarda. Sin este vigía, `dotnet run` no termina nunca y el USB sigue
                // cogido para el siguiente intento.
                CerrarComoMucho(servidor, TimeSpan.FromSeconds(8));
            }
        }

        // Without --tuberia the program only runs detection and prints a report.
        try
        {
            return Detectar();
        }
        catch (Exception e)
        {
            Console.WriteLine("ERROR al cargar o usar la librería de cámara:");
            Console.WriteLine(e);
            return 1;
        }
    }

    /// <summary>
    /// Cierra el servidor. Si el cierre no termina dentro del tope, se anota y se mata el proceso:
    /// así el USB queda libre, y es de lo que se trata.
    /// </summary>
    private static void CerrarComoMucho(ServidorDeCamara servidor, TimeSpan tope)
    {
        // The watchdog starts before Dispose so it times the whole close. As a background thread,
        // it dies with the process if Dispose returns in time.
        new Thread(() =>
        {
            Thread.Sleep(tope);

            // Si llegara a pasar, que quede anotado: es un escenario por contemplar,
            // no un problema para mirar a ciegas la próxima vez.
            RegistroEnDisco.Anotar("camara",
                $"El cierre de la cámara no termina en {tope.TotalSeconds:0} s; se sale para soltar el USB.");

            // A short pause so the log entry can reach the disk before the process is killed.
            Thread.Sleep(300);
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        })
        { IsBackground = true, Name = "Vigía del cierre" }.Start();

        servidor.Dispose();
    }

    private static string? Argumento(string[] args, string nombre)
    {
        var posicion = Array.IndexOf(args, nombre);
        // The value is the argument after the name, and only the first occurrence counts.
        // ["--tuberia","x"] gives "x". ["--tuberia"] alone gives null.
        return posicion >= 0 && posicion + 1 < args.Length ? args[posicion + 1] : null;
    }

    /// <summary>
    /// Sin el NoInlining, al rastrear el tipo que no carga la maquinaria reensambla este método
    /// fuera de la zona del try/catch y el error deja de capturarse.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int Detectar()
    {
        Console.WriteLine("Buscando cámaras...");
        Console.WriteLine();

        // La búsqueda vive en ConectorDeCamara para que el servidor use la misma y sin
        // duplicarla.
        var gestor = ConectorDeCamara.Conectar(mensaje => Console.WriteLine("  " + mensaje));

        // Exit code 2 separates "no camera" from code 1, which means an error.
        if (gestor is null)
        {
            Console.WriteLine();
            Console.WriteLine("RESULTADO: no se ha detectado ninguna cámara por ninguna vía.");
            Console.WriteLine();
            Console.WriteLine("Comprobaciones habituales:");
            Console.WriteLine("  - La cámara encendida y sin el menú abierto en su pantalla.");
            Console.WriteLine("  - Con tarjeta de memoria dentro.");
            Console.WriteLine("  - El cable en un puerto USB del equipo, no en un concentrador.");
            Console.WriteLine("  - Ningún otro programa abierto que la esté usando.");
            Console.WriteLine("  - Si acaba de apagarse sola, apáguela, desenchufe el cable,");
            Console.WriteLine("    vuelva a enchufarlo y enciéndala.");
            return 2;
        }

        Console.WriteLine();

        return Describir(gestor);
    }

    /// <summary>
    /// Imprime lo que la librería ha reconocido de cada cámara.
    ///
    /// Si no trae clase propia para un modelo, detecta el fabricante y le da el controlador genérico,
    /// así que "no está en la lista" no quiere decir "no funciona".
    /// </summary>
    private static int Describir(CameraDeviceManager gestor)
    {
        Console.WriteLine($"RESULTADO: {gestor.ConnectedDevices.Count} cámara(s) detectada(s).");

        foreach (var camara in gestor.ConnectedDevices)
        {
            Console.WriteLine("  - Nombre      : " + camara.DeviceName);

            var controlador = camara.GetType().Name;
            // Only these two exact class names count as generic. A subclass of either is reported
            // as model-specific.
            var generico = controlador is "NikonBase" or "CanonBase";
            Console.WriteLine("    Controlador : " + controlador +
                (generico ? "  (genérico del fabricante)" : "  (propio de este modelo)"));

            Console.WriteLine("    Fabricante  : " + camara.Manufacturer);
            Console.WriteLine("    Nº de serie : " + camara.SerialNumber);
            Console.WriteLine("    Modo        : " + camara.Mode?.Value);
            Console.WriteLine("    Obturador   : " + camara.ShutterSpeed?.Value);
            Console.WriteLine("    Apertura    : " + camara.FNumber?.Value);
            Console.WriteLine("    ISO         : " + camara.IsoNumber?.Value);
            Console.WriteLine("    Bal. blanco : " + camara.WhiteBalance?.Value);
            Console.WriteLine($"    Live view   : {camara.HaveLiveView}");

            (string Nombre, PropertyValue<long> Propiedad)[] opciones =
            [
                ("Balance", camara.WhiteBalance),
                ("ISO", camara.IsoNumber),
                ("Compens. exposición", camara.ExposureCompensation),
                ("Compresión", camara.CompressionSetting),
                ("Medición", camara.ExposureMeteringMode),
                ("Enfoque", camara.FocusMode),
            ];

            foreach (var (nombre, propiedad) in opciones)
            {
                // A null property or null Values prints empty brackets instead of throwing.
                var valores = string.Join(", ",
                    (IEnumerable<string>)(propiedad?.Values ?? new AsyncObservableCollection<string>()));
                Console.WriteLine($"    {nombre} : {propiedad?.Value} [{valores}] válido={propiedad?.IsEnabled}");
            }

            // For cameras that are not on the Canon SDK, both calls return their fallback, so
            // these lines print for every camera.
            Console.WriteLine("    Flash EDSDK : " + FlashDeCanon.Diagnostico(camara));
            var flash = FlashDeCanon.Leer(camara);
            Console.WriteLine($"    Flash       : controlable={flash.Contesta} activo={flash.Activo}");

            foreach (var propiedad in camara.Properties.Concat(camara.AdvancedProperties))
            {
                var valores = string.Join(", ",
                    (IEnumerable<string>)(propiedad.Values ?? new AsyncObservableCollection<string>()));
                Console.WriteLine($"    Propiedad   : {propiedad.Name} = {propiedad.Value} [{valores}]");
            }

            // Live view is always stopped before the shot is tried, because it ends in a finally.
            ProbarVistaEnVivo(camara);
            ProbarDisparo(gestor, camara);
        }

        return 0;
    }

    private static void ProbarVistaEnVivo(CameraControl.Devices.ICameraDevice camara)
    {
        if (!camara.HaveLiveView)
        {
            Console.WriteLine("    Vista en vivo: la cámara dice que no la soporta.");
            return;
        }

        // Prohibition reasons print before the start attempt, so they show even if the start
        // fails.
        Preguntar(camara);

        Console.WriteLine("    Vista en vivo: arrancando...");
        try
        {
            camara.StartLiveView();
        }
        catch (Exception e)
        {
            Console.WriteLine($"    Vista en vivo: aviso al arrancar ({e.Message}). Se sigue igualmente.");
        }

        try
        {
            // A 15-second window, matching the "15 s" in the report below.
            var hasta = Environment.TickCount64 + 15000;
            var intentos = 0;
            var conFoco = 0;
            var vacias = 0;

            while (Environment.TickCount64 < hasta)
            {
                intentos++;

                LiveViewData? vista = null;
                try { vista = camara.GetLiveViewImage(); }
                catch (Exception e)
                {
                    Console.WriteLine($"    Vista en vivo: {e.Message}");
                }

                if (vista?.HaveFocusData == true) conFoco++;

                var bytes = vista?.ImageData;
                if (bytes is not null && bytes.Length > 0)
                {
                    // The image starts at ImageDataPosition. Example: 10,000 bytes with position
                    // 120 writes 9,880 bytes.
                    var inicio = Math.Clamp(vista!.ImageDataPosition, 0, bytes.Length);
                    var tamano = bytes.Length - inicio;
                    var destino = Path.Combine(Path.GetTempPath(), "dalnono_vista_en_vivo.jpg");
                    File.WriteAllBytes(destino, bytes[inicio..]);

                    Console.WriteLine(
                        $"    Vista en vivo: FUNCIONA. Fotograma de {tamano} bytes " +
                        $"({vista.ImageWidth}x{vista.ImageHeight}) tras {intentos} intento(s)."
                    );
                    Console.WriteLine("    Guardado en   : " + destino);
                    return;
                }

                // Sin datos con el cerrojo ganado no es error de estado: es la cámara que
                // a veces responde vacío.
                if (vista?.HaveFocusData == true) vacias++;

                // A 1 ms pause keeps polling tight without a busy spin.
                Thread.Sleep(1);
            }

            Console.WriteLine(
                $"    Vista en vivo: sin fotogramas. {intentos} intentos en 15 s, " +
                $"cerrojo conseguido {conFoco} vez/veces, " +
                $"de ellas {vacias} con respuesta vacía de la cámara.");
        }
        finally
        {
            // Si se quedara abierta, la cámara dejaría de enviar fotos del disparador.
            try { camara.StopLiveView(); } catch { }
        }
    }

    /// <summary>
    /// Si algo impide arrancar la vista en vivo, la librería sabe decir por qué;
    /// se pregunta por cada caso y se imprime lo que conteste.
    /// </summary>
    private static void Preguntar(CameraControl.Devices.ICameraDevice camara)
    {
        var metodo = camara.GetType().GetMethod("GetProhibitionCondition");
        if (metodo is null) return;

        // Each enum value is passed as the only argument. A null or blank reply means nothing
        // blocks that case.
        var tipo = metodo.GetParameters()[0].ParameterType;
        if (!tipo.IsEnum) return;

        foreach (var caso in Enum.GetValues(tipo))
        {
            string? porque;
            // Invoke wraps failures in TargetInvocationException, so the inner message is the
            // useful one.
            try { porque = metodo.Invoke(camara, [caso]) as string; }
            catch (Exception e) { porque = "(error: " + (e.InnerException?.Message ?? e.Message) + ")"; }

            if (!string.IsNullOrWhiteSpace(porque))
                Console.WriteLine($"    Impedimento para «{caso}»: {porque}");
        }
    }

    /// <summary>
    /// Lista los modelos que la librería sabe reconocer, y después todas las clases
    /// de cámara que trae, agrupadas por fabricante.
    ///
    /// Sin el NoInlining no se ve ni un modelo: al reensamblar el método fuera del try,
    /// el hueco que falta en la tabla salta aquí y el volcado se queda a medias.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void VolcarModelos()
    {
        var ensamblado = typeof(CameraDeviceManager).Assembly;

        // La tabla se rellena al construirse el gestor, no en el alta:
        // sin esto llega vacía y no queda sino lo que haya metido a mano.
        var gestor = new CameraDeviceManager(null);
        try
        {
            // Looked up across all binding flags. If the method is not found, ?. skips the call
            // and the table may stay empty.
            typeof(CameraDeviceManager)
                .GetMethod("PopulateDeviceClass", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic)?.Invoke(gestor, null);
        }
        catch (Exception e)
        {
            Console.WriteLine("No se pudo rellenar la tabla: " + (e.InnerException?.Message ?? e.Message));
        }

        System.Collections.IDictionary? tablaEncontrada = null;

        // Se recorren los miembros de la instancia y quedan los que guardan clase + nombre.
        //
        // Ojo: los métodos genéricos no se pueden pedir a ciegas
        // (no hay forma de decir los tipos que les faltan): se miden los campos y las
        // propiedades, que es por donde aparecen las tablas.
        foreach (var miembro in typeof(CameraDeviceManager).GetMembers(
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .Where(m => m.Name.Contains("DeviceClass", StringComparison.OrdinalIgnoreCase)))
        {
            object? valor = null;
            try
            {
                valor = miembro switch
                {
                    System.Reflection.PropertyInfo p => p.GetValue(p.GetMethod!.IsStatic ? null : gestor),
                    System.Reflection.FieldInfo f => f.GetValue(f.IsStatic ? null : gestor),
                    _ => null,
                };
            }
            catch { }

            Console.WriteLine($"[{miembro.MemberType}] {miembro.Name}: " +
                $"{(valor is System.Collections.IDictionary d ? $"{d.Count} entradas" : "—")}");

            // If several members hold non-empty dictionaries, the last one found is used.
            if (valor is System.Collections.IDictionary dic && dic.Count > 0)
                tablaEncontrada = dic;
        }

        Console.WriteLine();

        if (tablaEncontrada is not null)
        {
            Console.WriteLine($"MODELOS RECONOCIDOS: {tablaEncontrada.Count}");
            Console.WriteLine();
            foreach (System.Collections.DictionaryEntry entrada in tablaEncontrada)
                Console.WriteLine($"  {entrada.Key,-14} -> {(entrada.Value as Type)?.Name}");
        }
        else
        {
            Console.WriteLine("No se ha podido leer la tabla de modelos.");
        }

        Console.WriteLine();
        Console.WriteLine(new string('-', 50));

        // Además de la tabla, todas las clases de cámara que traen las bibliotecas.
        var clases = ensamblado.GetTypes()
                               .Where(t => typeof(ICameraDevice).IsAssignableFrom(t) && t is { IsInterface: false, IsAbstract: false })
                               .OrderBy(t => t.Namespace)
                               .ThenBy(t => t.Name);

        string? capitulo = null;
        foreach (var t in clases)
        {
            // Grouped by the last namespace segment: "CameraControl.Devices.Canon" becomes
            // "CANON".
            var grupo = t.Namespace?.Split('.').Last() ?? "—";
            // This works only because the list is sorted by namespace first. A header prints only
            // when the group changes.
            if (grupo != capitulo)
            {
                Console.WriteLine();
                Console.WriteLine(grupo.ToUpperInvariant());
                capitulo = grupo;
            }

            Console.WriteLine("  " + t.Name);
        }

        Console.WriteLine();
        Console.WriteLine("Las cámaras que no tienen clase propia usan la genérica de su fabricante.");
    }

    private static void ProbarDisparo(CameraDeviceManager gestor, CameraControl.Devices.ICameraDevice camara)
    {
        // Una prueba por cámara, con un tope de espera por si alguna no contesta.
        var llegada = new ManualResetEventSlim(false);
        string? error = null;
        var destino = Path.Combine(Path.GetTempPath(), "dalnono_foto_de_prueba.jpg");

        Console.WriteLine("    Disparo: probando...");

        void AlLlegar(object? d, PhotoCapturedEventArgs args)
        {
            try
            {
                // Runs on whatever thread raises the event. error and llegada are its only way
                // back to the waiting code.
                args.CameraDevice.TransferFile(args.Handle, destino);
            }
            catch (Exception e) { error = e.Message; }
            finally
            {
                // In finally so the camera is never left marked busy after a failed transfer.
                args.CameraDevice.IsBusy = false;
                llegada.Set();
            }
        }

        gestor.PhotoCaptured += AlLlegar;
        try
        {
            // Un respiro antes de disparar, con la cámara marcada como libre.
            Thread.Sleep(600);
            // The busy flag is cleared before each capture attempt, so a stale mark does not carry
            // over.
            camara.IsBusy = false;

            // Con enfoque es lo normal; si no se consigue, se dispara igual.
            try
            {
                camara.CapturePhoto();
            }
            catch (Exception e)
            {
                Console.WriteLine($"    Disparo: con enfoque falla ({e.Message}). Se reintenta sin enfocar.");
                camara.IsBusy = false;
                Thread.Sleep(250);
                camara.CapturePhotoNoAf();
            }

            // On timeout the file is not read. The handler stays subscribed until the finally
            // below.
            if (!llegada.Wait(TimeSpan.FromSeconds(20)))
            {
                Console.WriteLine("    Disparo: la cámara no ha entregado la foto en 20 s.");
                return;
            }

            // error is written only by the handler, before Set, so it is final once Wait has
            // returned true.
            if (error is not null)
            {
                Console.WriteLine("    Disparo: no se pudo traer la foto (" + error + ").");
                return;
            }

            // Integer division: a 1,500-byte file reports 1 KB.
            var kb = new FileInfo(destino).Length / 1024;
            Console.WriteLine($"    Disparo: FUNCIONA. {kb} KB en {destino}");
        }
        catch (Exception e)
        {
            Console.WriteLine("    Disparo: " + e.Message);
        }
        finally
        {
            // Unsubscribed in finally, so the next camera's test does not also run this handler
            // with this camera's destination.
            gestor.PhotoCaptured -= AlLlegar;
        }
    }
}
