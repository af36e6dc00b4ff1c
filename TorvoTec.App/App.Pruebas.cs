/*
 * End-to-end test routines that run inside the application and drive the booth window the way a
 * guest or operator would. Each run method prepares an event, pushes it through sample sessions or
 * settings pages, and collects failure messages in a list while logging lines stamped with elapsed
 * seconds. Every run method except SesionConSecuenciaAsync ends the application with exit code 0
 * when nothing failed, 1 when something did, and some use 2 when the camera or printer they need
 * is absent. The Prepare methods set up the event before their matching run. The shared helpers
 * judge results by counting .jpg files before and after a session, and by walking the WPF visual
 * tree.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TorvoTec.App.Cabina;
using TorvoTec.App.Vistas;
using TorvoTec.Core;
using TorvoTec.Core.Modelo;
using TorvoTec.Camera;
using TorvoTec.Cuenta;
using TorvoTec.Printing;
using TorvoTec.Storage;

namespace TorvoTec.App;

public partial class App : Application
{
    private const string AiStyleProduct = "ai_photo_style";
    /// <summary>
    /// Style id used by the AI photo test: PrepareAiEffectTest picks it as the event's style, and
    /// AiEffectTestAsync names it in its step title.
    /// </summary>
    internal const string AiTestPreset = "pr_chef";

    /// <summary>
    /// Printer configuration of this machine, read by the print routines. When it is null or its
    /// Principal is not configured, those routines skip real printing or exit with code 2.
    /// </summary>
    private static ConfiguracionImpresion? _impresionDelEquipo;
    private static ServicioDeCuenta? _cuenta;
    private bool _soloDesinstalar;
    private static Evento? _eventoDeDiagnostico;

    /// <summary>
    /// Sets the event up for PruebaDeCabinaAsync. It shortens the countdowns, turns off auto print,
    /// the extra GIF and the local QR, and forces a full-strength sepia filter on the live view. It
    /// also enables green screen with a single generated background. It takes the first template in
    /// plantillas.Listar(), so at least one template must be listed.
    /// </summary>
    private static void PrepararLaPruebaDeCabina(Evento evento, RepositorioDePlantillas plantillas, string carpeta)
    {
        evento.Captura.Foto.SegundosAntesPrimeraFoto = 2;
        evento.Captura.Foto.SegundosAntesOtrasFotos = 2;
        evento.Captura.Foto.SegundosRevision = 1;
        evento.Captura.Foto.TambienCrearGif = false;
        evento.Impresion.ImprimirAutomaticamente = false;
        evento.Compartir.QrLocal = false;

        // El filtro va a fondo para que una captura lo delate: siepia marrón si
        // la vista en vivo lo aplica, una foto en color si no.
        evento.Efectos.Filtros.Habilitado = true;
        evento.Efectos.Filtros.FiltroPorDefecto = "Sepia";
        evento.Efectos.Filtros.Intensidad = 100;
        evento.Efectos.Filtros.AplicarEnVistaEnVivo = true;

        // The background is written into the given folder and overwritten on every run, so the
        // event always points at an existing file.
        string fondo = Path.Combine(carpeta, "fondo_prueba.png");
        // A solid blue 1200x800 bitmap, encoded as PNG, so a keyed photo plainly shows the
        // background instead of the backdrop.
        using (var bmp = new SkiaSharp.SKBitmap(1200, 800, false))
        {
            bmp.Erase(new SkiaSharp.SKColor(30, 60, 200));
            using var img = SkiaSharp.SKImage.FromBitmap(bmp);
            using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(fondo, data.ToArray());
        }
        evento.Efectos.PantallaVerde.Habilitado = true;
        evento.Efectos.PantallaVerde.Fondos = [fondo];
        // The active template is chosen by list position, not by id, so which template this is
        // depends on the repository's listing order.
        evento.PlantillaActiva = plantillas.Listar()[0].Id;
    }

    /// <summary>
    /// Camera booth run: it waits for the camera, measures live-view fps, and runs one Photo
    /// session. It then kills the camera host process, waits for the camera to come back, measures
    /// fps again and runs a second session. Failures are collected in fallos, screenshots go next
    /// to rutaDeSalida, and the exit code is 2 without a camera, 1 with failures and 0 otherwise.
    /// </summary>
    private static async Task PruebaDeCabinaAsync(VentanaCabina ventana, ServicioDeCamara camara,
        Evento evento, string rutaDeSalida)
    {
        // Screenshots and copies go in the folder of the output path, resolved to an absolute
        // path. For example, a relative "out/e2e.png" becomes the absolute "out" folder.
        string carpetaDeSalida = Path.GetDirectoryName(Path.GetFullPath(rutaDeSalida))!;
        var fallos = new List<string>();
        var reloj = Stopwatch.StartNew();
        int fotogramas = 0;
        // Each log line starts with elapsed seconds, right-aligned to six characters with one
        // decimal, for example "[  12.3] Cámara: ...".
        void Log(string s) => Console.WriteLine($"[{reloj.Elapsed.TotalSeconds,6:0.0}] {s}");

        // Every frame the camera raises bumps this counter. MedirFpsAsync reads it twice to get a
        // rate.
        camara.FotogramaRecibido += _ => fotogramas++;
        Log("Esperando la cámara (60 s como mucho)...");
        // Exit code 2 tells "no camera at all" apart from 1, which means the test ran and found
        // failures.
        if (!await EsperarCamaraAsync(60))
        {
            Log("RESULTADO E2E: sin cámara.");
            GuardarCaptura("e2e-sin-camara.png");
            Application.Current.Shutdown(2);
            return;
        }
        Log("Cámara: " + camara.UltimoEstado.Nombre);
        double fps = await MedirFpsAsync();
        Log($"Vista en vivo del inicio: {fps:0.0} fps");
        // Below 8 frames per second the live view counts as a failure, but the run goes on.
        if (fps < 8)
            fallos.Add($"vista en vivo del inicio a {fps:0.0} fps");
        GuardarCaptura("e2e-1-inicio.png");
        await HacerSesionAsync("sesion1");

        // The booth goes back to its home screen and settles for 2 s before the camera host is
        // killed, so the kill does not land in the middle of a session.
        ventana.VolverAlInicioDeMuestra();
        await Task.Delay(2000);
        int tumbados = 0;
        // Every process with this name is killed. A process that cannot be killed, for example one
        // that has already exited, is ignored, and the number actually killed is logged.
        foreach (Process proceso in Process.GetProcessesByName("TorvoTec.CameraHost"))
        {
            try
            {
                proceso.Kill();
                tumbados++;
            }
            catch (Exception)
            {
            }
        }
        Log($"Proceso de cámara tumbado ({tumbados}). Esperando a que vuelva...");
        // The return timer starts before the 1.5 s pause, so the logged return time includes it.
        // The pause lets UltimoEstado leave the connected state before polling begins.
        var vuelta = Stopwatch.StartNew();
        await Task.Delay(1500);
        // If the camera does not come back within 60 s, the fps check and the second session are
        // skipped and only the failure is recorded.
        if (!await EsperarCamaraAsync(60))
        {
            fallos.Add("la cámara no volvió sola en 60 s tras tumbar su proceso");
            Log("NO VUELVE tras tumbar el proceso");
        }
        else
        {
            Log($"Vuelve en {vuelta.Elapsed.TotalSeconds:0.0} s");
            double fpsTrasVolver = await MedirFpsAsync();
            Log($"Vista en vivo del inicio tras volver: {fpsTrasVolver:0.0} fps");
            if (fpsTrasVolver < 8)
                fallos.Add($"vista en vivo tras volver a {fpsTrasVolver:0.0} fps");
            GuardarCaptura("e2e-2-tras-reconexion.png");
            await HacerSesionAsync("sesion2");
        }

        // Counts today's log lines reporting green screen applied. A line matches only if it
        // starts with the current date as yyyy-MM-dd. The count is only logged and never adds a
        // failure. The registro.log file must exist for File.ReadLines.
        int conCroma = File.ReadLines(Path.Combine(RutasDeDatos.Registros, "registro.log"))
            .Count(l => l.Contains("Pantalla verde aplicada") && l.StartsWith(DateTime.Now.ToString("yyyy-MM-dd")));
        Log($"Croma aplicado hoy a {conCroma} foto(s) según el registro.");
        Log(fallos.Count == 0 ? "RESULTADO E2E: todo bien." : "RESULTADO E2E: FALLOS: " + string.Join(" | ", fallos));
        // Exit code 1 if any failure was collected, 0 otherwise.
        Application.Current.Shutdown(fallos.Count != 0 ? 1 : 0);

        // The camera counts as back only when its last reported state is non-null and Conectada.
        // The limit is given in seconds, the same 60 s the log messages report.
        Task<bool> EsperarCamaraAsync(int segundos) => Hasta(() => camara.UltimoEstado is { Conectada: true }, segundos);

        // Los fotogramas por segundo de la vista en vivo, contados durante tres segundos.
        async Task<double> MedirFpsAsync()
        {
            // The rate is frames counted during the wait divided by the measured elapsed time, not
            // by a fixed 3, so an overrunning delay does not inflate it. For example, 75 frames
            // over 3.02 s gives about 24.8 fps.
            int antes = fotogramas;
            var medida = Stopwatch.StartNew();
            await Task.Delay(3000);
            return (fotogramas - antes) / medida.Elapsed.TotalSeconds;
        }

        // Every screenshot goes in the output folder under the given file name.
        void GuardarCaptura(string nombre) => Guardar(ventana, Path.Combine(carpetaDeSalida, nombre));

        // Una sesión de Foto entera: a media cuenta atrás, la vista en vivo (con el filtro y el croma a la vista);
        // al final, originales y copia nuevos, y la copia junto a las capturas.
        async Task HacerSesionAsync(string nombre)
        {
            // Originals and prints are counted before the session starts, so only files this
            // session adds are judged.
            int originales = ContarFicheros(evento, "Originals");
            int copias = ContarFicheros(evento, "Prints");
            // The session is started without awaiting it, so a screenshot can be taken 2.5 s in
            // while it is still counting down.
            Task sesion = ventana.EjecutarSesionDeMuestraAsync(ModoCaptura.Foto);
            await Task.Delay(2500);
            GuardarCaptura($"e2e-{nombre}-cuenta-atras.png");
            // The session races a 120 s delay. On timeout the stuck screen is saved, a failure
            // recorded and the booth sent home, but the session task itself is left running.
            if (await Task.WhenAny(sesion, Task.Delay(TimeSpan.FromSeconds(120))) != sesion)
            {
                GuardarCaptura($"e2e-{nombre}-atascada.png");
                fallos.Add($"{nombre}: la sesión no terminó en 120 s");
                ventana.VolverAlInicioDeMuestra();
                return;
            }
            // A 1.5 s pause after the session ends lets the final screen and the files settle
            // before the screenshot and the recount.
            await Task.Delay(1500);
            GuardarCaptura($"e2e-{nombre}-final.png");
            int nuevosOriginales = ContarFicheros(evento, "Originals") - originales;
            int nuevasCopias = ContarFicheros(evento, "Prints") - copias;
            Log($"{nombre}: originales +{nuevosOriginales}, copias +{nuevasCopias}");
            // Both the originals and the prints must grow. Only then is the newest print copied
            // next to the screenshots, overwriting any earlier copy with the same name.
            if (nuevosOriginales <= 0 || nuevasCopias <= 0)
                fallos.Add($"{nombre}: sin fotos o sin copia");
            else if (UltimoFichero(evento, "Prints") is { } copia)
                File.Copy(copia, Path.Combine(carpetaDeSalida, $"e2e-{nombre}-copia.jpg"), true);
        }
    }

    /// <summary>
    /// Number of .jpg files anywhere under the event's data folder plus the subfolder, searched
    /// recursively. A missing folder counts as 0, so before/after differences still work on a fresh
    /// event.
    /// </summary>
    private static int ContarFicheros(Evento evento, string subcarpeta)
    {
        string carpeta = Path.Combine(evento.CarpetaDeDatos, subcarpeta);
        if (!Directory.Exists(carpeta))
            return 0;
        return Directory.EnumerateFiles(carpeta, "*.jpg", SearchOption.AllDirectories).Count();
    }

    /// <summary>
    /// Full path of the most recently written .jpg under the subfolder, searched recursively. It
    /// returns null when the folder is missing or holds no .jpg.
    /// </summary>
    private static string? UltimoFichero(Evento evento, string subcarpeta)
    {
        string carpeta = Path.Combine(evento.CarpetaDeDatos, subcarpeta);
        if (!Directory.Exists(carpeta))
            return null;
        return new DirectoryInfo(carpeta).EnumerateFiles("*.jpg", SearchOption.AllDirectories)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
    }

    /// <summary>
    /// Account run: it requires an account, then runs the login, events, templates, isolation and
    /// plans steps in order. Next it opens each event settings page and changes its controls one by
    /// one, checking that each change reaches evento.json. It finishes with sign-out and sign-in
    /// steps, signs out, and exits with 1 on any failure.
    /// </summary>
    private static async Task PruebaDeCuentaAsync(VentanaCabina ventana, Evento evento,
        RepositorioDeEventos repositorio, RepositorioDePlantillas plantillas, string rutaDeSalida)
    {
        string salida = Path.GetDirectoryName(Path.GetFullPath(rutaDeSalida))!;
        var reloj = Stopwatch.StartNew();
        var fallos = new List<string>();
        // Test credentials come from environment variables. Missing ones become empty strings,
        // which the login steps then have to deal with.
        string? correo = Environment.GetEnvironmentVariable("TORVOTEC_PRUEBA_CORREO");
        string? clave = Environment.GetEnvironmentVariable("TORVOTEC_PRUEBA_CLAVE");
        void Log(string s) => Console.WriteLine($"[{reloj.Elapsed.TotalSeconds,6:0.0}] {s}");
        string fichero = Path.Combine(evento.CarpetaDeDatos, "evento.json");
        // PruebaDeCuenta holds the state every step shares: clock, window, output folder, failure
        // list, repositories, credentials, event and the path of its evento.json.
        var prueba = new PruebaDeCuenta
        {
            reloj = reloj, ventana = ventana, salida = salida, fallos = fallos, repositorio = repositorio,
            plantillas = plantillas, correo = correo ?? "", clave = clave ?? "", evento = evento, fichero = fichero,
        };

        // An account is required before the first step, which checks that the access screen covers
        // the app without a session.
        RepositorioDeEventos.ExigeCuenta = true;
        await prueba.probar("Sin sesión: el acceso tapa todo y lo de debajo no responde", prueba.pasoSinSesion);
        await prueba.probar("Contraseña equivocada: no entra y el acceso sigue", prueba.pasoClaveEquivocada);
        await prueba.probar("Entrar con la cuenta real", prueba.EntrarAsync);
        await prueba.probar("Eventos: crear, renombrar, duplicar y borrar, con la lista al día", prueba.ProbarEventosAsync);
        await prueba.probar("Plantillas: crear, editar, duplicar y borrar", prueba.ProbarPlantillasAsync);
        await prueba.probar("Plantillas: el diseñador abre la del evento", prueba.AbrirDisenadorAsync);
        await prueba.probar("Otra cuenta: no ve eventos ni plantillas de ésta, y ésta no ve las suyas", prueba.ProbarAislamientoAsync);
        await prueba.probar("Cuenta y plan: con Pro sólo su tarjeta; sin Pro, las dos", prueba.ProbarPlanesAsync);

        // Turns on GIF, boomerang, video, the extra GIF, filters, green screen and the local QR,
        // then saves and reloads the event, so the settings pages show the controls tied to those
        // features.
        evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = true;
        evento.Captura.Foto.TambienCrearGif = true;
        evento.Efectos.Filtros.Habilitado = evento.Efectos.PantallaVerde.Habilitado = true;
        evento.Compartir.QrLocal = true;
        repositorio.Guardar(evento);
        ventana.CargarEvento(evento, plantillas.DeArranque(evento.PlantillaActiva), false);
        await Task.Delay(800);

        // Settings page keys visited in this order. Each gets a screenshot, a control sweep and a
        // pass/fail step.
        foreach (string pagina in new[] { "captura", "efectos", "verde", "ia", "compartir", "final" })
        {
            ventana.MostrarConfiguracion(pagina);
            await Task.Delay(1500);
            prueba.pintar("06-" + pagina);
            // Candidates are toggle buttons other than radio buttons, combo boxes and sliders that
            // are visible and enabled. Controls named "Boton" or "ListaDeRedes" are left out, as
            // are parts inside a ComboBox's own template such as its drop-down toggle. The list is
            // capped at 120 per page.
            List<Control> controles = Descendientes<Control>(ventana.Configuracion)
                .Where(c => c is ToggleButton and not RadioButton || c is ComboBox || c is Slider)
                .Where(c => c.IsVisible && c.IsEnabled)
                .Where(c => c.Name != "Boton")
                .Where(c => c.TemplatedParent is not ComboBox)
                .Where(c => c.Name != "ListaDeRedes")
                .Take(120)
                .ToList();
            var noGuardan = new List<string>();
            int probados = 0;
            foreach (Control control in controles)
            {
                // Checked again because an earlier change on the page may have hidden or disabled
                // this control.
                if (!control.IsVisible || !control.IsEnabled)
                    continue;
                // Snapshot of the configuration taken before the change. If the snapshot is equal
                // after the change, the control did not save.
                string antes = prueba.ConfiguracionSinFecha();
                // Cambiar returns null for controls it cannot change, and those are neither tested
                // nor counted.
                Action? deshacer = Cambiar(control);
                if (deshacer == null)
                    continue;
                await EsperarQueResponda(control);
                probados++;
                // An unchanged snapshot records the control by its readable name and saves a
                // numbered screenshot, for example "06-efectos-no-guarda-2".
                if (prueba.ConfiguracionSinFecha() == antes)
                {
                    noGuardan.Add(Nombre(control));
                    prueba.pintar($"06-{pagina}-no-guarda-{noGuardan.Count}");
                }
                // The undo puts the control back, and the loop waits for it to respond and settle,
                // so the next control starts from the original configuration.
                deshacer();
                await EsperarQueResponda(control);
                await Task.Delay(250);
                prueba.ConfiguracionSinFecha();
            }
            // One step per page: it yields null when every changed control altered the
            // configuration, otherwise a message listing the ones that did not.
            await prueba.probar($"Configuración «{pagina}»: {probados} controles cambiados se guardan", async () =>
            {
                await Task.CompletedTask;
                return noGuardan.Count == 0 ? null : "no cambian evento.json: " + string.Join(", ", noGuardan);
            });
        }

        // Menus are closed and the booth sent home before the sign-out steps, so those steps start
        // from the home screen.
        ventana.CerrarMenu();
        ventana.VolverAlInicioDeMuestra();
        await Task.Delay(800);
        await prueba.probar("Salir: cierra el evento, tapa y no deja nada a la vista ni al teclado", prueba.SalirAsync);
        await prueba.probar("Volver a entrar: vuelven sus eventos", prueba.VolverAEntrarAsync);
        Log($"RESULTADO CUENTA: {prueba.bien} bien, {fallos.Count} fallo(s).");
        foreach (string fallo in fallos)
            Log("  - " + fallo);
        // Signs out so the run leaves no open session, then exits with 1 on any failure.
        await Cuenta.CerrarSesionAsync();
        Application.Current.Shutdown(fallos.Count != 0 ? 1 : 0);
    }

    /// <summary>
    /// Waits 0.4 s, then polls every 250 ms for at most 40 rounds, about 10 s more, while the
    /// control stays disabled. It returns when that time runs out even if the control never comes
    /// back.
    /// </summary>
    private static async Task EsperarQueResponda(Control control)
    {
        await Task.Delay(400);
        for (int i = 0; i < 40 && !control.IsEnabled; i++)
            await Task.Delay(250);
    }

    /// <summary>
    /// Changes one control as a user would and returns an action that undoes the change, or null
    /// when the control is not supported.
    /// </summary>
    private static Action? Cambiar(Control control)
    {
        switch (control)
        {
            case ToggleButton interruptor:
            {
                // Calls the protected ButtonBase.OnClick through reflection, so the toggle goes
                // through the same click path as a real press, raising its Click and any command,
                // instead of only setting IsChecked. The undo clicks it once more.
                MethodInfo clic = typeof(ButtonBase).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!;
                clic.Invoke(interruptor, null);
                return new AccionDeControl { clic = clic, boton = interruptor }.PulsarBoton;
            }
            // Only combo boxes with at least two items qualify. Otherwise there is no other item
            // to switch to.
            case ComboBox lista when lista.Items.Count > 1:
            {
                int indice = lista.SelectedIndex;
                // Index 0 or none (-1) moves to 1, and any other index moves to 0. For example, 3
                // becomes 0 and -1 becomes 1. The undo restores the original index, including -1.
                lista.SelectedIndex = indice <= 0 ? 1 : 0;
                return new AccionDeControl { combo = lista, indice = indice }.Seleccionar;
            }
            // Sliders with a zero-width range are skipped and fall through to the default case.
            case Slider deslizador when deslizador.Maximum > deslizador.Minimum:
            {
                double valor = deslizador.Value;
                // Steps forward by a quarter of the range, at least 1, capped at Maximum, and
                // wraps to Minimum when already at Maximum. For a 0–100 slider: 30 goes to 55, 90
                // goes to 100, 100 goes to 0. For a 0–2 slider the step is 1.
                deslizador.Value = valor < deslizador.Maximum
                    ? Math.Min(deslizador.Maximum, valor + Math.Max(1, (deslizador.Maximum - deslizador.Minimum) / 4))
                    : deslizador.Minimum;
                return new AccionDeControl { deslizador = deslizador, valor = valor }.Deslizar;
            }
            // Any other control, and the combo boxes and sliders that failed their guards, cannot
            // be changed, and the caller skips them.
            default:
                return null;
        }
    }

    /// <summary>
    /// A readable label for a control in failure messages. It uses the first that exists: the
    /// control's Name, its string content, or its string tooltip. Otherwise it walks up the visual
    /// tree and returns "Type en AncestorName" for the first named ancestor. Failing that, it uses
    /// "Type «text»" with the first TextBlock longer than two characters found under an ancestor,
    /// and finally just the type name.
    /// </summary>
    private static string Nombre(Control control)
    {
        if (!string.IsNullOrEmpty(control.Name))
            return control.Name;
        if (control is ContentControl { Content: string texto })
            return texto;
        if (control.ToolTip is string ayuda)
            return ayuda;
        for (DependencyObject? padre = VisualTreeHelper.GetParent(control); padre != null; padre = VisualTreeHelper.GetParent(padre))
        {
            if (padre is FrameworkElement { Name.Length: > 0 } elemento)
                return control.GetType().Name + " en " + elemento.Name;
            // The search covers the whole subtree of each unnamed ancestor, so it can return a
            // label belonging to a neighbouring control.
            TextBlock? rotulo = Descendientes<TextBlock>(padre).FirstOrDefault(t => t.Text.Length > 2);
            if (rotulo != null)
                return control.GetType().Name + " «" + rotulo.Text + "»";
        }
        return control.GetType().Name;
    }

    /// <summary>
    /// Lazy depth-first, pre-order walk of the visual tree under raiz, not including raiz itself.
    /// It yields every descendant of type T, and only elements already present in the visual tree
    /// are visited.
    /// </summary>
    private static IEnumerable<T> Descendientes<T>(DependencyObject raiz) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(raiz); i++)
        {
            DependencyObject hijo = VisualTreeHelper.GetChild(raiz, i);
            if (hijo is T encontrado)
                yield return encontrado;
            foreach (T nieto in Descendientes<T>(hijo))
                yield return nieto;
        }
    }

    /// <summary>
    /// Sets the event up for ExperiencesTestAsync. Among the modes set here only Photo is enabled,
    /// the AI photo mode and AI effect are reset to new instances, and the countdown sound is on.
    /// The countdown and review times are 1 s, with no auto print and no local QR.
    /// </summary>
    private static void PrepareExperiencesTest(Evento evento)
    {
        evento.Captura.Foto.Habilitado = true;
        evento.Captura.AiPhoto = new AiPhotoMode();
        evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = false;
        evento.Captura.Sticker.Habilitado = evento.Captura.Caricatura.Habilitado = false;
        evento.Captura.Foto.TambienCrearGif = false;
        evento.Captura.Sonidos.CuentaAtras = true;
        evento.Efectos.AiEffect = new AiEffect();
        evento.Captura.Foto.SegundosAntesPrimeraFoto = evento.Captura.Foto.SegundosAntesOtrasFotos = 1;
        evento.Captura.Foto.SegundosRevision = 1;
        evento.Impresion.ImprimirAutomaticamente = false;
        evento.Compartir.QrLocal = false;
    }

    /// <summary>
    /// Experiences run: logs which backend is in use, then runs the steps of RecorridoDeMuestra in
    /// order against the same window and event. Each step records its own failures in the shared
    /// list, and the run exits with 1 if any was recorded.
    /// </summary>
    private static async Task ExperiencesTestAsync(VentanaCabina window,
        Evento evento, RepositorioDeEventos repository, string outputPath)
    {
        string output = Path.GetDirectoryName(Path.GetFullPath(outputPath))!;
        var clock = Stopwatch.StartNew();
        var failures = new List<string>();
        void Log(string s) => Console.WriteLine($"[{clock.Elapsed.TotalSeconds,6:0.0}] {s}");
        // The step object shares window, event, repository, output folder, clock and failure list,
        // so every step adds to the failures this method reports.
        var steps = new RecorridoDeMuestra
        {
            window = window, evento = evento, repository = repository, output = output, clock = clock, failures = failures,
        };

        // The backend comes from TORVOTEC_BACKEND_BASE_URL when set, otherwise the log says the
        // build's own backend is used.
        Log($"      backend: {Environment.GetEnvironmentVariable("TORVOTEC_BACKEND_BASE_URL") ?? "el de esta compilación (Debug o beta: dev.servicio.example; estable: api.servicio.example)"}");
        await steps.Paso("Iniciar sesión con la cuenta real", steps.IniciarSesionConLaCuentaRealAsync);
        await steps.Paso("Experiencias abre con sólo Foto: un icono sin «×» y el resto en «Añadir»", steps.AbrirConSoloFotoAsync);
        await steps.Paso("Sin Pro, GIF, boomerang y vídeo salen bloqueados en «Añadir» (con Pro, se pueden añadir)", steps.ComprobarBloqueoSinProAsync);
        await steps.Paso("Añadir Foto IA desde «Añadir»: sale en la vista previa, abre su pestaña y se guarda", steps.AñadirFotoIaAsync);
        await steps.Paso("La pestaña Foto IA trae «Efectos IA» con el catálogo real (cuenta)", steps.ComprobarEfectosIaAsync);
        await steps.Paso("Elegir un estilo tocando su tarjeta del catálogo: queda elegido y se guarda", steps.ElegirEstiloDelCatalogoAsync);
        await steps.Paso("Las pestañas enseñan sólo los ajustes de la elegida y no rehacen «Efectos IA»", steps.ComprobarPestañasAsync);
        await steps.Paso("La pestaña Foto IA enseña su plantilla (la de Foto) y «El invitado elige la plantilla» con el aviso del papel", steps.ProbarPlantillasDelInvitadoAsync);
        // The guest-template choice left by the previous step is replaced with a fresh
        // GuestTemplatePick and saved through the settings view, so the next steps start without
        // it.
        evento.Captura.AiPhoto.GuestTemplates = new GuestTemplatePick();
        window.Configuracion.Guardar();
        await steps.Paso("Tocar un icono de la vista previa abre sus ajustes", steps.TocarIconoDeLaVistaPreviaAsync);
        await steps.Paso("Cambiar de tema no rehace la página y los estilos de Caricatura siguen al tema", steps.CambiarDeTemaAsync);
        await steps.Paso("Cada ajuste sale sólo con la experiencia que lo usa: el logo con Stickers o Caricatura, el flash de pantalla en Foto", steps.ComprobarAjustesPorExperienciaAsync);
        await steps.Paso("Una sesión real de Foto sale sin IA y no cobra nada", steps.SesionDeFoto);
        await steps.Paso("Una sesión real de Foto IA pasa todas sus fotos por la IA y cobra una moneda o una prueba por foto", steps.SesionDeFotoIa);
        await steps.Paso("Con «El invitado elige la plantilla», Foto ofrece la suya y las marcadas, y la elegida vale sólo para esa sesión", steps.InvitadoEligePlantilla);
        await steps.Paso("Con «El invitado elige», Foto IA enseña los estilos antes de la foto y «Volver» no hace sesión ni cobra", steps.InvitadoVuelveDeEstilos);
        await steps.Paso("Volver a Experiencias tras las sesiones: la página sigue igual", steps.AbrirPaginaDeCaptura);
        await steps.Paso("Quitar con la «×»: sale de la vista previa, vuelve a «Añadir» y se guarda", steps.DejarSoloFotoIa);
        await steps.Paso("La última experiencia no se puede apagar", steps.NoSeApagaLaUltima);
        await steps.Paso("«Ajustes comunes»: el sonido de la cuenta atrás se guarda", steps.ApagarSonidoDeCuenta);
        await steps.Paso("La clave antigua «ia» abre Experiencias en la pestaña Foto IA", steps.AbrirClaveIa);
        await steps.Paso("La pantalla de inicio del invitado ofrece Foto IA (y ya no Foto)", steps.InicioSoloConFotoIa);
        await steps.Paso("Un evento guardado con el interruptor antiguo de «Efectos IA» abre con Foto y Foto IA", steps.MigrarEventoAntiguo);
        Log(failures.Count == 0 ? "RESULTADO EXPERIENCIAS: todo bien." : "RESULTADO EXPERIENCIAS: FALLOS: " + string.Join(" | ", failures));
        Application.Current.Shutdown(failures.Count != 0 ? 1 : 0);
    }

    /// <summary>
    /// Fault run: it listens for warnings and log lines, waits up to 60 s for the camera (exit 2
    /// without one), and sets short timers with no print, filters or green screen. It first checks
    /// clip modes without a session. It then reloads the event and runs the missing-background,
    /// unknown-filter, camera-death, next-session and busy-port steps, and exits with 1 on any
    /// failure.
    /// </summary>
    private static async Task PruebaDeFallosAsync(VentanaCabina ventana, IFuenteDeCamara camara,
        Evento evento, RepositorioDeEventos repositorio, string rutaDeSalida)
    {
        string salida = Path.GetDirectoryName(Path.GetFullPath(rutaDeSalida))!;
        var reloj = Stopwatch.StartNew();
        var fallos = new List<string>();
        var avisos = new List<string>();
        void Log(string s) => Console.WriteLine($"[{reloj.Elapsed.TotalSeconds,6:0.0}] {s}");
        var prueba = new PruebaDeFallos
        {
            reloj = reloj, avisos = avisos, evento = evento, fallos = fallos, ventana = ventana, salida = salida,
            repositorio = repositorio, camara = camara,
        };

        // Both handlers feed the step object, so steps such as the busy-port one can check what
        // was warned or logged while they ran.
        AvisoSolicitado += prueba.RecogerAviso;
        RegistroEnDisco.LineaAnotada += prueba.RecogerLineaDeRegistro;
        if (!await Hasta(prueba.CamaraConectada, 60))
        {
            Log("RESULTADO: sin cámara.");
            Application.Current.Shutdown(2);
            return;
        }

        evento.Captura.Foto.SegundosAntesPrimeraFoto = 3;
        evento.Captura.Foto.SegundosAntesOtrasFotos = 2;
        evento.Captura.Foto.SegundosRevision = 1;
        evento.Captura.Foto.TambienCrearGif = false;
        evento.Impresion.ImprimirAutomaticamente = false;
        evento.Efectos.PantallaVerde.Habilitado = false;
        evento.Efectos.Filtros.Habilitado = false;
        // The settings are saved before the first steps, which run against this event as stored.
        prueba.GuardarEvento();
        await prueba.EjecutarPasoAsync("Sin sesión: GIF, boomerang y vídeo configurados no se ofrecen al invitado (con cuenta gratis sí, con marca)", prueba.InicioSinProAsync);
        await prueba.EjecutarPasoAsync("Sin sesión: pedir un GIF no graba nada", prueba.GifSinProAsync);

        // EsProDeMuestra goes back to null and the clip modes are turned off before the fault
        // steps. The event is saved and reloaded with its startup template, and given 2 s to
        // settle.
        EsProDeMuestra = null;
        evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = false;
        prueba.GuardarEvento();
        ventana.CargarEvento(evento, new RepositorioDePlantillas(CarpetaDeDatosEnUso).DeArranque(evento.PlantillaActiva), false);
        await Task.Delay(2000);
        await prueba.EjecutarPasoAsync("Croma con un fondo que ya no existe en el disco: la foto sale", prueba.CromaSinFondoAsync);
        await prueba.EjecutarPasoAsync("Filtro retirado o desconocido: la foto sale", prueba.FiltroDesconocidoAsync);
        await prueba.EjecutarPasoAsync("La cámara muere en la cuenta atrás: la sesión no se cuelga y la cámara vuelve", prueba.CamaraMuereAsync);
        await prueba.EjecutarPasoAsync("Tras la caída en la sesión, la siguiente sale bien", prueba.SesionTrasCaidaAsync);
        await prueba.EjecutarPasoAsync("Puerto 8320 ocupado por otro programa: se avisa y la cabina sigue", prueba.PuertoOcupadoAsync);
        Log($"RESULTADO FALLOS: {prueba.bien} bien, {fallos.Count} fallo(s).");
        foreach (string fallo in fallos)
            Log("  - " + fallo);
        Application.Current.Shutdown(fallos.Count != 0 ? 1 : 0);
    }

    /// <summary>
    /// La prueba global de la cabina (cabina:global): la cuenta, los eventos, la cámara, cada página de la
    /// configuración, las sesiones de cada modo con filtros y croma, la red local y el mando, la impresión, el
    /// bloqueo y la caída de la cámara, con los pasos de <see cref="PruebaGlobal"/>. Sale con 0 si todo va bien.
    /// </summary>
    private static async Task PruebaGlobalDeLaCabinaAsync(VentanaCabina ventana, IFuenteDeCamara camara, Evento evento,
        RepositorioDeEventos repositorio, string rutaDeSalida)
    {
        // Global run. PruebaGlobal holds the shared state, including the counters bien and fallos.
        // Credentials come from the same environment variables as the account run, empty when
        // missing.
        var pruebas = new PruebaGlobal
        {
            ventana = ventana, evento = evento, repositorio = repositorio, camara = camara,
            salida = Path.GetDirectoryName(Path.GetFullPath(rutaDeSalida))!,
            correo = Environment.GetEnvironmentVariable("TORVOTEC_PRUEBA_CORREO") ?? "",
            clave = Environment.GetEnvironmentVariable("TORVOTEC_PRUEBA_CLAVE") ?? "",
        };
        // The frame handler stays attached for the whole run and is removed before the summary.
        camara.FotogramaRecibido += pruebas.AlRecibirFotograma;
        // The login and logout steps run only when both the address and the password are
        // non-empty. Otherwise they are reported as skipped.
        bool conCuenta = pruebas.correo.Length > 0 && pruebas.clave.Length > 0;

        if (conCuenta)
        {
            await pruebas.Paso("Acceso: sin sesión tapa la aplicación", pruebas.pasoAcceso);
            await pruebas.Paso("Cuenta: iniciar sesión con la cuenta real", pruebas.pasoEntrar);
        }
        else
        {
            pruebas.Anotar("      SALTADO entrar y salir de la cuenta: sin TORVOTEC_PRUEBA_CORREO y TORVOTEC_PRUEBA_CLAVE");
        }
        // The account-bound event steps depend on an active session, not on conCuenta, so they
        // also run when a session was already open without test credentials.
        if (Cuenta.EstaIniciada)
        {
            await pruebas.Paso("Cuenta: perfil, acceso y planes del servidor", pruebas.pasoPerfilYAcceso);
            await pruebas.Paso("Eventos: el de la prueba es de la cuenta", pruebas.pasoEventoDeLaCuenta);
            await pruebas.Paso("Eventos: otra cuenta no ve los de ésta", pruebas.pasoSoloLosDeCadaCuenta);
            await pruebas.Paso("Eventos: uno nuevo y renombrado sale con su nombre y su dueño", pruebas.pasoEventoNuevo);
        }

        await pruebas.Paso("Cámara: conectada", pruebas.pasoConCamara);
        ventana.CargarEvento(evento, new RepositorioDePlantillas(CarpetaDeDatosEnUso).DeArranque(evento.PlantillaActiva), false);
        await Task.Delay(2000);
        await pruebas.Paso("Inicio: vista en vivo de la cámara", pruebas.pasoInicioConCamara);
        // One step per event settings page. Each PaginaDeEvento carries its page key into the
        // shared step object.
        foreach (string pagina in new[] { "captura", "efectos", "verde", "ia", "compartir", "final" })
            await pruebas.Paso($"Configuración del evento: «{pagina}» se abre",
                new PaginaDeEvento { pagina = pagina, pruebas = pruebas }.mostrar);
        ventana.CerrarMenu();
        // Each general settings section is opened in its own step and then closed, so the next
        // section starts from a closed panel.
        foreach (string seccion in new[] { "general", "bloqueo", "camara", "impresion", "cuenta", "acerca" })
        {
            await pruebas.Paso($"Configuración general: «{seccion}» se abre",
                new SeccionGeneral { seccion = seccion, pruebas = pruebas }.mostrar);
            ventana.CerrarAjustesGeneralesDeMuestra();
        }
        await pruebas.Paso("Configuración general: cámara con vista en vivo", pruebas.pasoGeneralConCamara);
        ventana.CerrarAjustesGeneralesDeMuestra();
        ventana.CerrarMenu();
        ventana.VolverAlInicioDeMuestra();
        await Task.Delay(2000);

        // Cuenta atrás y repaso cortos, sin imprimir; los filtros, uno tras otro.
        evento.Captura.Foto.SegundosAntesPrimeraFoto = evento.Captura.Foto.SegundosAntesOtrasFotos = 2;
        evento.Captura.Foto.SegundosRevision = 1;
        evento.Captura.Foto.TambienCrearGif = false;
        evento.Impresion.ImprimirAutomaticamente = false;
        evento.Efectos.PantallaVerde.Habilitado = false;
        evento.Efectos.Filtros.Habilitado = true;
        evento.Efectos.Filtros.Intensidad = 100;
        evento.Efectos.Filtros.FiltroPorDefecto = "Blanco y Negro";
        repositorio.Guardar(evento);
        await pruebas.Paso("Foto + filtro Blanco y negro: la copia sale en gris", pruebas.pasoFotoByn);
        evento.Efectos.Filtros.FiltroPorDefecto = "Sepia";
        repositorio.Guardar(evento);
        await pruebas.Paso("Foto + filtro Sepia: la copia tira a marrón", pruebas.pasoFotoSepia);
        evento.Efectos.Filtros.Habilitado = false;
        repositorio.Guardar(evento);
        await pruebas.Paso("Croma con el color de la escena: el fondo sustituye al telón", pruebas.pasoCroma);
        evento.Efectos.PantallaVerde.Habilitado = false;

        // Los clips piden Pro: sin él, se prueba con el plan de muestra.
        if (!ModosPro) EsProDeMuestra = true;
        evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = true;
        repositorio.Guardar(evento);
        await pruebas.Paso("Modo GIF", pruebas.pasoGif);
        await pruebas.Paso("Modo Boomerang", pruebas.pasoBoomerang);
        await pruebas.Paso("Modo Vídeo", pruebas.pasoVideo);
        await pruebas.Paso("Galería del evento se abre", pruebas.pasoGaleria);
        await pruebas.Paso("Red local: galería y mando por HTTP; el mando dispara una sesión", pruebas.pasoMando);
        await pruebas.Paso("Impresión: con una impresora que no existe falla al momento", pruebas.pasoImpresoraInexistente);
        // After the clip steps the clip modes are turned off and "also create a GIF" on, for a
        // photo step that should produce both a print and a GIF.
        evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = false;
        evento.Captura.Foto.TambienCrearGif = true;
        repositorio.Guardar(evento);
        await pruebas.Paso("Foto con «Crear también un GIF»: copia y GIF", pruebas.pasoFotoConGif);
        evento.Captura.Foto.TambienCrearGif = false;
        repositorio.Guardar(evento);

        // Una impresión de verdad en la impresora del equipo (o en el WCM simulado), automática al acabar.
        if (_impresionDelEquipo is { Principal.Configurada: true } delEquipo)
        {
            evento.Impresion = delEquipo;
            var impresion = new SeguimientoDeLaPruebaDeImpresion
            {
                progreso = new List<ProgresoDeImpresion>(), plantillas = new RepositorioDePlantillas(CarpetaDeDatosEnUso),
                pruebas = pruebas,
            };
            // Print progress is collected through the tracker for the two print steps and
            // unsubscribed right after. Auto print is then turned off and saved for the remaining
            // steps.
            ImpresionDirecta.Progreso += impresion.anotar;
            // A DNP WCM printer is labelled "WCM" and every other kind "Windows".
            string tipo = delEquipo.Principal.Tipo == TipoDeImpresora.DnpWcm ? "WCM" : "Windows";
            foreach (var (id, formato) in new[] { ("predeterminada-01", "tira 2x6"), ("predeterminada-04", "4x6") })
                await pruebas.Paso($"Impresión real ({tipo}), automática al acabar: {formato}",
                    new ImpresionDePlantilla { id = id, impresion = impresion }.imprimir);
            ImpresionDirecta.Progreso -= impresion.anotar;
            evento.Impresion.ImprimirAutomaticamente = false;
            repositorio.Guardar(evento);
        }
        else
        {
            pruebas.Anotar("      SALTADO impresión real: este equipo no tiene impresora configurada.");
        }

        await pruebas.Paso("Bloqueo: la cabina se bloquea y se desbloquea", pruebas.pasoBloqueo);
        await pruebas.Paso("Cámara: el proceso muere y vuelve solo, con vista en vivo", pruebas.pasoCaidaDeCamara);
        await pruebas.Paso("Foto tras la caída de la cámara", pruebas.pasoFotoTrasCaida);
        // The sign-out and sign-in steps again need the test credentials, and the run signs out
        // afterwards so no session is left open.
        if (conCuenta)
        {
            await pruebas.Paso("Cuenta: cerrar sesión vuelve al acceso y no deja eventos a la vista", pruebas.pasoCerrarSesion);
            await pruebas.Paso("Cuenta: volver a entrar enseña sus eventos", pruebas.pasoVolverAEntrar);
            await Cuenta.CerrarSesionAsync();
        }
        camara.FotogramaRecibido -= pruebas.AlRecibirFotograma;

        pruebas.Anotar($"RESULTADO GLOBAL: {pruebas.bien} bien, {pruebas.fallos.Count} fallo(s).");
        foreach (string fallo in pruebas.fallos)
            pruebas.Anotar("  - " + fallo);
        Application.Current.Shutdown(pruebas.fallos.Count != 0 ? 1 : 0);
    }

    /// <summary>
    /// La impresión de una sesión (cabina:impresion, -marca y -chino): una sesión de Foto que se imprime sola al acabar
    /// en la impresora del equipo (o en el WCM simulado de TORVOTEC_PRUEBA_WCM_SIMULADO), siguiendo el trabajo hasta
    /// que la impresora lo da por hecho. «marca»: con el plan gratis, la copia sale con la marca de agua; «chino»: la
    /// interfaz y los textos de la cabina en chino. Guarda la copia junto a la captura; sale con 0 si se imprimió.
    /// </summary>
    private static async Task PruebaDeImpresionAsync(VentanaCabina ventana, IFuenteDeCamara fuente, Evento evento,
        RepositorioDeEventos repositorio, string rutaDeSalida, string variante)
    {
        // Print run: it needs a configured printer and a camera (exit 2 if either is missing). It
        // runs one Photo session with auto print and follows the print progress until the printer
        // reports an incident or the Listo stage, then saves the print and screenshots.
        var reloj = Stopwatch.StartNew();
        void Log(string s) => Console.WriteLine($"[{reloj.Elapsed.TotalSeconds,6:0.0}] {s}");
        // Base path without extension for the extra files. For example, "out/imp.png" gives
        // "out/imp-imprimiendo.png" and "out/imp-copia.jpg".
        string inicio = Path.ChangeExtension(rutaDeSalida, null);

        if (_impresionDelEquipo is not { Principal.Configurada: true } delEquipo)
        {
            Log("RESULTADO IMPRESIÓN: este equipo no tiene impresora configurada (ni TORVOTEC_PRUEBA_WCM_SIMULADO).");
            Application.Current.Shutdown(2);
            return;
        }
        if (!await Hasta(() => CameraConnected(fuente), 60))
        {
            Log("RESULTADO IMPRESIÓN: sin cámara.");
            Application.Current.Shutdown(2);
            return;
        }

        // The machine's printer settings replace the event's, with auto print on, so the session
        // prints by itself when it ends.
        evento.Impresion = delEquipo;
        evento.Impresion.ImprimirAutomaticamente = true;
        // The "marca" variant forces the non-Pro sample plan. The "chino" variant switches the
        // interface texts and the event's booth texts to zh-Hans after the event is loaded.
        if (variante == "marca") EsProDeMuestra = false;
        repositorio.Guardar(evento);
        ventana.CargarEvento(evento, new RepositorioDePlantillas(CarpetaDeDatosEnUso).DeArranque(evento.PlantillaActiva), false);
        if (variante == "chino")
        {
            Idiomas.Textos.Aplicar("zh-Hans");
            IdiomasDeLaCabina.AlIdiomaDeLaInterfaz(evento.Textos, "zh-Hans");
        }
        await Task.Delay(2000);

        // Progress events are appended under a lock and read under the same lock, because the
        // handler and the polling read share the list.
        var progreso = new List<ProgresoDeImpresion>();
        void AlAvanzar(ProgresoDeImpresion p)
        {
            lock (progreso) progreso.Add(p);
        }
        ImpresionDirecta.Progreso += AlAvanzar;
        // Prints are counted before the session, so "no se compuso la copia" means this session
        // added no .jpg.
        int copias = ContarFicheros(evento, "Prints");
        Task sesion = ventana.EjecutarSesionDeMuestraAsync(ModoCaptura.Foto);
        bool termino = await Task.WhenAny(sesion, Task.Delay(TimeSpan.FromSeconds(120))) == sesion;
        ProgresoDeImpresion? ultimo = null;
        // Polls the latest progress entry until it reports an incident or reaches Listo. The limit
        // is 150 s when the session finished and 0 when it timed out. While the latest entry is
        // Empieza, the screen is saved to the same "-imprimiendo.png" file.
        await Hasta(() =>
        {
            lock (progreso) ultimo = progreso.LastOrDefault();
            if (ultimo is { Tipo: TipoDeProgreso.Empieza }) Guardar(ventana, inicio + "-imprimiendo.png");
            return AvisaDeIncidencia(ultimo) || ultimo is { Tipo: TipoDeProgreso.Etapa, Etapa: EtapaDelTrabajo.Listo };
        }, termino ? 150 : 0);
        ImpresionDirecta.Progreso -= AlAvanzar;

        string[] etapas;
        // The stage history for the log uses the stage name for Etapa entries and the entry type
        // otherwise, joined with arrows.
        lock (progreso) etapas = progreso.Select(p => p.Tipo == TipoDeProgreso.Etapa ? p.Etapa.ToString() : p.Tipo.ToString()).ToArray();
        Log($"etapas: {string.Join(" → ", etapas)}; plan {(EsPro ? "Pro" : "gratis")}");
        if (UltimoFichero(evento, "Prints") is { } copia)
            File.Copy(copia, inicio + "-copia.jpg", true);
        Guardar(ventana, rutaDeSalida);

        // The first failing check wins, in order: session timeout, no new print, no progress,
        // printer incident, not Listo. For example, a finished session with one new print whose
        // last entry is Etapa=Listo gives null and exit code 0.
        string? fallo = !termino ? "la sesión no terminó en 120 s"
            : ContarFicheros(evento, "Prints") <= copias ? "no se compuso la copia"
            : ultimo is null ? "la impresión no empezó"
            : AvisaDeIncidencia(ultimo) ? "la impresora avisa: " + (ultimo.Incidencia ?? ultimo.Tipo.ToString())
            : ultimo.Etapa != EtapaDelTrabajo.Listo ? $"se quedó en «{ultimo.Etapa}» tras 150 s"
            : null;
        Log(fallo is null ? "RESULTADO IMPRESIÓN: impresa." : "RESULTADO IMPRESIÓN: FALLO: " + fallo);
        Application.Current.Shutdown(fallo is null ? 0 : 1);
    }

    /// <summary>
    /// El tiempo del vídeo (cabina:video-tiempo, con la cámara de verdad): una sesión de Vídeo de cinco segundos da
    /// un clip de cinco segundos, ni cortado ni estirado. Sale con 0 si cuadra con medio segundo de margen.
    /// </summary>
    private static async Task PruebaDeVideoAsync(VentanaCabina ventana, Evento evento, RepositorioDeEventos repositorio,
        string rutaDeSalida)
    {
        // Video timing run: a sample Pro plan, a 1 s countdown and a 5 s clip, then the new clip's
        // duration is checked.
        var reloj = Stopwatch.StartNew();
        void Log(string s) => Console.WriteLine($"[{reloj.Elapsed.TotalSeconds,6:0.0}] {s}");
        const int segundos = 5;

        EsProDeMuestra = true;
        evento.Captura.Video.Habilitado = true;
        evento.Captura.Video.SegundosAntesPrimerClip = evento.Captura.Video.SegundosAntesOtrosClips = 1;
        evento.Captura.Video.SegundosPorClip = segundos;
        evento.Impresion.ImprimirAutomaticamente = false;
        repositorio.Guardar(evento);
        ventana.CargarEvento(evento, new RepositorioDePlantillas(CarpetaDeDatosEnUso).DeArranque(evento.PlantillaActiva), false);
        await Task.Delay(3000);

        string carpeta = new EstructuraDeCarpetas(evento.CarpetaDeDatos).Videos;
        // The .mp4 files present before the session are remembered, so the clip found afterwards
        // is the newest file not in that list.
        string[] antes = Directory.Exists(carpeta) ? Directory.GetFiles(carpeta, "*.mp4") : [];
        var sesion = Stopwatch.StartNew();
        Task grabacion = ventana.EjecutarSesionDeMuestraAsync(ModoCaptura.Video);
        bool termino = await Task.WhenAny(grabacion, Task.Delay(TimeSpan.FromSeconds(120))) == grabacion;
        Log($"sesión de vídeo {(termino ? "terminada" : "SIN terminar")} en {sesion.Elapsed.TotalSeconds:0.0} s");
        // A 1.5 s pause after the session lets the final screen settle before the screenshot.
        await Task.Delay(1500);
        Guardar(ventana, rutaDeSalida);

        string? clip = Directory.Exists(carpeta)
            ? Directory.GetFiles(carpeta, "*.mp4").Except(antes).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        double? duracion = clip is null ? null : await DuracionDelVideoAsync(clip);
        if (clip is not null)
            File.Copy(clip, Path.ChangeExtension(rutaDeSalida, null) + "-clip.mp4", true);
        Log($"clip: {(clip is null ? "ninguno" : Path.GetFileName(clip))}; dura {duracion?.ToString("0.00") ?? "?"} s de {segundos}");

        // The duration must be within 0.5 s of the requested length. With 5 s requested, 5.40
        // passes and 5.60 fails.
        string? fallo = !termino ? "la sesión no terminó en 120 s"
            : clip is null ? "no se grabó el vídeo"
            : duracion is null ? "FFmpeg no da la duración del vídeo"
            : Math.Abs(duracion.Value - segundos) > 0.5 ? $"el vídeo dura {duracion:0.00} s y se pidieron {segundos}"
            : null;
        Log(fallo is null ? "RESULTADO VÍDEO: dura lo pedido." : "RESULTADO VÍDEO: FALLO: " + fallo);
        Application.Current.Shutdown(fallo is null ? 0 : 1);
    }

    /// <summary>Lo que dura un vídeo según FFmpeg, en segundos; null si no lo dice.</summary>
    private static async Task<double?> DuracionDelVideoAsync(string ruta)
    {
        // FFmpeg is run with only an input file. Its "Duration: HH:MM:SS.ss" line is read from the
        // output as hours·3600 + minutes·60 + seconds, for example 00:00:05.04 gives 5.04. The
        // invariant culture makes the decimal point parse the same on any locale.
        var resultado = await new TorvoTec.Media.Ffmpeg().EjecutarAsync($"-i \"{ruta}\"");
        var duracion = System.Text.RegularExpressions.Regex.Match(resultado.Salida, @"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
        if (!duracion.Success) return null;
        var cultura = System.Globalization.CultureInfo.InvariantCulture;
        return int.Parse(duracion.Groups[1].Value, cultura) * 3600 + int.Parse(duracion.Groups[2].Value, cultura) * 60
            + double.Parse(duracion.Groups[3].Value, cultura);
    }

    /// <summary>
    /// La hoja de corte (ajustes:impresion:hoja-corte): en los ajustes de impresión, «Hoja de corte» la monta al papel
    /// de la impresora de Windows del equipo y la manda. Guarda la pantalla y la hoja montada junto a la captura; sale
    /// con 0 si la hoja se montó y se envió.
    /// </summary>
    private static async Task PruebaDeHojaDeCorteAsync(VentanaCabina ventana, string rutaDeSalida)
    {
        // Las capturas dejan los ajustes sin impresora; esta necesita la de Windows del equipo.
        if (_impresionDelEquipo is { Principal.Tipo: TipoDeImpresora.Windows } delEquipo)
        {
            // Only when the machine has a Windows printer are the general settings given that
            // printer and reopened on the print section, so the page is built with it. Otherwise
            // the page already on screen is used as it is.
            Ajustes.Impresion = delEquipo;
            ventana.CerrarAjustesGeneralesDeMuestra();
            ventana.AbrirAjustesGenerales("impresion");
        }
        // Looks for the print settings page in the window's visual tree, with a limit of 10, and
        // gets null if it never appears.
        PaginaImpresion? pagina = await Hasta(() => Descendientes<PaginaImpresion>(ventana).FirstOrDefault(), 10);
        string hoja = Path.Combine(Path.GetTempPath(), "TorvoTec", "hoja_de_corte.jpg");
        string? fallo = null;
        if (pagina is null)
        {
            fallo = "no se abrieron los ajustes de impresión";
        }
        else if (!pagina.BotonHojaDeCorte.IsVisible)
        {
            fallo = "no está el botón de la hoja de corte (sale con una impresora de Windows)";
        }
        else
        {
            // The sheet counts as mounted only if the file exists and was written after this
            // moment. A missing file starts from DateTime.MinValue, so any new file qualifies.
            DateTime antes = File.Exists(hoja) ? File.GetLastWriteTimeUtc(hoja) : DateTime.MinValue;
            Press(pagina.BotonHojaDeCorte);
            bool montada = await Hasta(() => File.Exists(hoja) && File.GetLastWriteTimeUtc(hoja) > antes, 30);
            // After the sheet appears, the test waits for the button to be enabled again before
            // copying the sheet and saving the screen.
            await Hasta(() => pagina.BotonHojaDeCorte.IsEnabled, 60);
            if (montada)
                File.Copy(hoja, Path.ChangeExtension(rutaDeSalida, null) + "-hoja.jpg", true);
            else
                fallo = "la hoja no se montó: no hay una impresora de Windows elegida e instalada";
        }
        // A short pause lets the page redraw before the final screenshot.
        await Task.Delay(800);
        Guardar(ventana, rutaDeSalida);
        Console.WriteLine(fallo is null ? "RESULTADO HOJA DE CORTE: montada y enviada." : "RESULTADO HOJA DE CORTE: FALLO: " + fallo);
        Application.Current.Shutdown(fallo is null ? 0 : 1);
    }

    /// <summary>
    /// El evento de la prueba de Foto IA: solo Foto IA, con el estilo de prueba fijo, su plantilla de una foto (un
    /// solo cobro) y sin imprimir.
    /// </summary>
    private static void PrepareAiEffectTest(Evento evento, RepositorioDePlantillas plantillas)
    {
        // Photo is turned off and AI photo on with 1 s timers. The template is Portrait.Id when
        // the repository finds it, otherwise the first one listed. AiTestPreset is picked as the
        // only style, and the sample plan is set to Pro.
        evento.Captura.Foto.Habilitado = false;
        evento.Captura.AiPhoto = new AiPhotoMode
        {
            Enabled = true, FirstPhotoSeconds = 1, OtherPhotosSeconds = 1, ReviewSeconds = 1,
            TemplateId = (plantillas.Buscar(Portrait.Id) ?? plantillas.Listar()[0]).Id,
        };
        evento.Efectos.AiEffect = new AiEffect();
        evento.Efectos.AiEffect.PickStyle(AiTestPreset, "Chef", [AiTestPreset]);
        evento.Impresion.ImprimirAutomaticamente = false;
        evento.Compartir.QrLocal = false;
        EsProDeMuestra = true;
    }

    /// <summary>
    /// La Foto IA de punta a punta (ia:e2e): entra con la cuenta de pruebas y hace una sesión de Foto IA con el estilo
    /// de prueba, con los pasos de <see cref="RecorridoDeMuestra"/>: la foto vuelve de la IA, la copia se compone con
    /// ella y se cobra una moneda o una prueba gratis. Pide TORVOTEC_FOTO_SIMULADA. Sale con 0 si todo va bien.
    /// </summary>
    private static async Task AiEffectTestAsync(VentanaCabina window, Evento evento, string outputPath)
    {
        // The events repository is built on the parent folder of the event's data folder.
        var failures = new List<string>();
        var steps = new RecorridoDeMuestra
        {
            window = window, evento = evento, repository = new RepositorioDeEventos(Path.GetDirectoryName(evento.CarpetaDeDatos)!),
            output = Path.GetDirectoryName(Path.GetFullPath(outputPath))!, clock = Stopwatch.StartNew(), failures = failures,
        };
        steps.Anotar($"      backend: {Environment.GetEnvironmentVariable("TORVOTEC_BACKEND_BASE_URL") ?? "el de esta compilación"}");
        await steps.Paso("Iniciar sesión con la cuenta real", steps.IniciarSesionConLaCuentaRealAsync);
        // The AI session runs only when login added no failure.
        if (failures.Count == 0)
            await steps.Paso($"Una sesión de Foto IA con «{AiTestPreset}» pasa su foto por la IA y la cobra", steps.SesionDeFotoIa);
        // The window is saved to the output path whatever the result, before the summary and the
        // exit code.
        Guardar(window, outputPath);
        steps.Anotar(failures.Count == 0 ? "RESULTADO IA: todo bien." : "RESULTADO IA: FALLOS: " + string.Join(" | ", failures));
        Application.Current.Shutdown(failures.Count != 0 ? 1 : 0);
    }

    /// <summary>
    /// Una sesión de muestra del modo, esperada hasta el final (tres minutos como mucho). Con --secuencia se guarda
    /// además la ventana cada décima de segundo mientras dura y los <paramref name="segundosDespues"/> siguientes
    /// (RUTA-0001.png, RUTA-0002.png…), para montar el recorrido en vídeo.
    /// </summary>
    private static async Task SesionConSecuenciaAsync(VentanaCabina ventana, ModoCaptura modo, string rutaDeSalida,
        double segundosDespues)
    {
        // The session starts before the flag is checked. Without --secuencia the method only
        // waits, for at most 3 minutes, and logs if the session did not end.
        Task sesion = ventana.EjecutarSesionDeMuestraAsync(modo);
        if (!Environment.GetCommandLineArgs().Contains("--secuencia"))
        {
            if (await Task.WhenAny(sesion, Task.Delay(TimeSpan.FromMinutes(3))) != sesion)
                Console.WriteLine("La sesión no terminó en 3 minutos.");
            return;
        }

        string inicio = Path.ChangeExtension(rutaDeSalida, null);
        var limite = Stopwatch.StartNew();
        Stopwatch? despues = null;
        int cuadro = 0;
        // Saves a numbered frame about every 100 ms plus the time the save takes. It stops after 3
        // minutes in total, or once segundosDespues have passed since the session completed. For
        // example, 2.0 s after completion adds at most about 20 frames.
        while (limite.Elapsed < TimeSpan.FromMinutes(3) && (despues is null || despues.Elapsed.TotalSeconds < segundosDespues))
        {
            Guardar(ventana, $"{inicio}-{++cuadro:0000}.png");
            await Task.Delay(100);
            // The after-timer starts only the first time the session is seen as completed, and
            // keeps running from there.
            if (sesion.IsCompleted) despues ??= Stopwatch.StartNew();
        }
        Console.WriteLine($"Secuencia: {cuadro} cuadros en {inicio}-NNNN.png");
    }
}
