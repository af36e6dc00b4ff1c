/*
 * Starts the app in a capture mode: it opens one screen filled with sample data, saves that screen
 * as a PNG at the given path and exits. A key string chooses the screen. The "desinstalar" key
 * shows only the uninstall wizard. The keys in a fixed list seed a repository in the temporary
 * capture folder with six dated sample events, plus sessions for some keys, and open a view over
 * them; any other key creates one sample event, adjusts its settings for that key and opens the
 * booth on the matching page or sample. Many keys hook ContentRendered to do one extra step, save
 * with Guardar or CapturarSuperficie and shut down, while every booth window also gets a general
 * handler that waits 1500 ms and runs the automatic test with GuardarYSalir as its final action.
 */
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.App.Cabina;
using TorvoTec.App.Controles;
using TorvoTec.App.Desinstalar;
using TorvoTec.Storage;
using System.Runtime.InteropServices;
using System.Windows;

namespace TorvoTec.App;

public partial class App : Application
{
    /// <summary>
    /// cual is the capture key and rutaDeSalida the PNG to write; every branch ends by showing a
    /// window whose ContentRendered handlers produce the file.
    /// </summary>
    private void CapturarPantalla(string cual, string rutaDeSalida)
    {
        LeerOpcionesDeCaptura(Environment.GetCommandLineArgs());
        // The prefix is 8 characters long, so "fabrica:editor" becomes "editor" with fabrica true;
        // later, fabrica only keeps the sample screen design off the event.
        var fabrica = cual.StartsWith("fabrica:", StringComparison.Ordinal);
        if (fabrica) cual = cual[8..];
        // All capture data lives under TorvoTec/captura in the user's temp folder, which the
        // uninstaller, repository, templates and real-camera tests all share.
        var positivos = Path.Combine(Path.GetTempPath(), "TorvoTec", "captura");

        if (cual == "desinstalar")
        {
            // Every path given to the uninstaller points into the capture folder except the app
            // base directory, so the wizard works on that folder and a preferences file inside it.
            var herramienta = new Desinstalacion(positivos,
                AppContext.BaseDirectory, Path.Combine(positivos, "preferencias.json"), positivos);
            var asistente = new VentanaDesinstalar(herramienta, positivos);
            // Saves 900 ms after the first render and ends with exit code 0; the return below
            // skips all booth setup.
            asistente.ContentRendered += async (_, _) =>
            {
                await Task.Delay(900);
                Guardar(asistente, rutaDeSalida);
                Shutdown(0);
            };
            asistente.Show();
            return;
        }

        PrepararDisenoDeMuestra(new Evento { Id = "muestra", Nombre = "Boda Ana & Gonzalo" }.Pantallas);
        var repositorio = new RepositorioDeEventos(positivos);
        // The printer setting is kept before Ajustes.Impresion is cleared: the simulated one from
        // TORVOTEC_PRUEBA_WCM_SIMULADO when that variable is set, otherwise the current Ajustes
        // value.
        _impresionDelEquipo = SimulatedWcmPrinting() ?? Ajustes.Impresion;
        // Printer, camera, mirror and rotation settings are all null by the time
        // PrepararLosDispositivos runs below.
        Ajustes.Impresion = null; Ajustes.Camara = null;
        Ajustes.CapturaEnEspejo = null; Ajustes.RotacionDeLaCamara = null;
        PrepararLosDispositivos(repositorio, false);
        var plantillas = PrepararPlantillaDeMuestra(positivos);
        // "--camara-real" on the command line uses the real camera service, writing into _pruebas
        // under the capture folder; otherwise the simulated camera feeds the booth.
        var fuente = Environment.GetCommandLineArgs().Contains("--camara-real")
            ? (IFuenteDeCamara)new ServicioDeCamara(Path.Combine(positivos, "_pruebas"))
            : new CamaraSimulada();
        // A normal bordered window is required for the capture size and centring set at the end,
        // which apply only when the style is not None.
        var ventana = new VentanaCabina(repositorio, fuente)
        { WindowState = WindowState.Normal, WindowStyle = WindowStyle.SingleBorderWindow,
           GuiasAutomaticas = false };
        // CapturaDeMuestra carries everything the later handlers need; its accion is set to
        // GuardarYSalir and is passed to the automatic test as the final step.
        var muestra = new CapturaDeMuestra { app = this, rutaDeSalida = rutaDeSalida, ventana = ventana, cual = cual,
            fuente = fuente, repositorio = repositorio, plantillas = plantillas };
        muestra.accion = muestra.GuardarYSalir;

        // Keys answered by the event-list branch; "ajustes" alone lands here, while "ajustes:x"
        // goes to the single-event branch and its prefix case.
        string[] plantillasWindow = { "principal", "plantilla", "ficha", "ayuda", "plantilla:predeterminadas", "analiticas", "metricas", "guia", "ajustes",
            "galeria", "cuenta" };
        if (plantillasWindow.Contains(cual))
        {
            var hoy = DateOnly.FromDateTime(DateTime.Today);
            (string Nombre, int Dias, TimeOnly? Hora, CategoriaDeEvento? Categoria)[] plan =
            {
                ("Boda Noelia & Aleix", 3, new TimeOnly(18, 30), CategoriaDeEvento.Boda),
                ("Jornada Ventalia", 12, new TimeOnly(9, 0), CategoriaDeEvento.Empresa),
                ("Cumple de Leo", 0, new TimeOnly(17, 0), CategoriaDeEvento.Cumpleanos),
                ("prueba XXL", -20, null, null),
                ("Bautizo de Martina", 40, new TimeOnly(12, 0), CategoriaDeEvento.Bautizo),
                ("Boda Ignasi & Laia", -5, new TimeOnly(19, 0), CategoriaDeEvento.Boda),
            };
            // Each tuple becomes an event dated today plus Dias, so 3 is three days ahead, 0 is
            // today and -20 is twenty days back; the entry with no time and no category leaves
            // those fields null.
            foreach (var (Nombre, Dias, Hora, Categoria) in plan)
            {
                var proximo = repositorio.Crear(Nombre);
                // "plantilla:predeterminadas" points every event at the third built-in template
                // (index 2); other keys use the first template listed in the capture folder.
                proximo.PlantillaActiva = cual == "plantilla:predeterminadas"
                    ? PlantillasPredeterminadas.Todas[2].Id
                    : plantillas.Listar()[0].Id;
                proximo.Equipo = "PC10";
                proximo.Fecha = hoy.AddDays(Dias);
                proximo.Hora = Hora;
                proximo.Categoria = Categoria;
                repositorio.Guardar(proximo);
            }
            if (cual is "analiticas" or "metricas" or "galeria")
            {
                // History goes to the event dated today, found by name; if no event has that name,
                // no sessions are written.
                var conHistorial = repositorio.Listar().FirstOrDefault(e => e.Nombre == "Cumple de Leo");
                if (conHistorial is not null)
                {
                    var sesiones = new RepositorioDeSesiones(conHistorial.CarpetaDeDatos);
                    // Seed 7 gives the same random sequence on each run, so the same 38 sessions
                    // appear every time.
                    var azar = new Random(7);
                    // Start times fall from 17:00 to 21:59 today, because 0 to 299 minutes are
                    // added to 17:00; each session then lasts 70 to 199 seconds.
                    var ahora = DateTimeOffset.Now.Date.AddHours(17);
                    for (var i = 0; i < 38; i++)
                    {
                        var cuando = new DateTimeOffset(ahora.AddMinutes(azar.Next(0, 300)));
                        // The index suffix keeps ids apart when two sessions share a minute, for
                        // example i=5 ends in _005. Multiples of 7 are Gif (0, 7 … 35), other
                        // multiples of 11 are Boomerang (11, 22, 33), the rest Foto, each with 0
                        // to 2 printed sheets.
                        sesiones.Guardar(new Sesion
                        {
                            Id = $"{cuando:yyyyMMdd_HHmmss}_{i:000}", IdEvento = conHistorial.Id,
                            Inicio = cuando, Fin = cuando.AddSeconds(azar.Next(70, 200)),
                            Modo = i % 7 == 0 ? ModoCaptura.Gif : i % 11 == 0 ? ModoCaptura.Boomerang : ModoCaptura.Foto,
                            Originales = ["1.jpg", "2.jpg", "3.jpg"], HojasImpresas = azar.Next(0, 3)
                        });
                    }
                }
            }
            // Reloading after all the saves lets the list show the seeded events before any view
            // below opens.
            ventana.RecargarEventos();
            if (cual == "ficha") ventana.AbrirFichaDeMuestra();
            if (cual is "plantilla" or "plantilla:predeterminadas") ventana.AbrirSelectorDeMuestra();
            if (cual == "analiticas") ventana.AbrirAnaliticasDeMuestra();
            if (cual == "metricas") ventana.AbrirMetricasDeMuestra();
            if (cual == "ayuda") ventana.AbrirAyuda();
            if (cual == "ajustes") ventana.AbrirAjustesGenerales("general");
            if (cual == "cuenta") ventana.AbrirAjustesGenerales("cuenta");
            if (cual == "galeria") ventana.AbrirGaleriaDeMuestra();
            // The guide is requested only once the window has rendered; the window is saved 350 ms
            // later and the app exits.
            if (cual == "guia") ventana.ContentRendered += async (_, _) =>
            {
                muestra.AlPedirGuia(ventana, EventArgs.Empty);
                await Task.Delay(350);
                Guardar(ventana, rutaDeSalida);
                Shutdown(0);
            };
        }
        else
        {
            // The single sample event; its id and the object itself are kept in the diagnostic
            // fields.
            var evento = repositorio.Crear("2026-09-18 Boda Ana & Gonzalo");
            _idDeDiagnostico = evento.Id;
            _eventoDeDiagnostico = evento;
            var plantilla = plantillas.Listar()[0];
            evento.PlantillaActiva = plantilla.Id;
            // "bloqueo" and any "fabrica:" key keep the event's default screens; all others get
            // the sample design.
            if (cual != "bloqueo" && !fabrica) PrepararDisenoDeMuestra(evento.Pantallas);
            // Filters are on only for "pagina:efectos", but the default filter name is set for
            // every key.
            evento.Efectos.Filtros.Habilitado = cual == "pagina:efectos";
            evento.Efectos.Filtros.FiltroPorDefecto = "Blanco y Negro";
            // Only the "pagina:impresion:dnp" key switches the main printer type to DnpWcm.
            if (cual == "pagina:impresion:dnp") evento.Impresion.Principal.Tipo = TipoDeImpresora.DnpWcm;
            if (cual == "pagina:compartir:activo")
            {
                // Turns on the Wi-Fi gallery, the mobile remote and the local QR together.
                evento.Compartir.GaleriaWifi = evento.Compartir.MandoMovil = evento.Compartir.QrLocal = true;
            }
            if (cual == "pagina:ia")
            {
                evento.Captura.Sticker.Habilitado = true;
                evento.Captura.AiPhoto.Enabled = true;
                EsProDeMuestra = true;
            }
            // Covers "pagina:captura:stickers" and its ":logo" variant, which also sets the sample
            // logo on the event.
            if (cual.StartsWith("pagina:captura:stickers", StringComparison.Ordinal))
            {
                evento.Captura.Caricatura.Habilitado = true;
                evento.Captura.Sticker.Habilitado = true;
                evento.Captura.Caricatura.TextoDeLaCopia = "Ana & Gonzalo · 12/10/2026";
                evento.Captura.Caricatura.PedirNombre = true;
                EsProDeMuestra = true;
                if (cual.EndsWith(":logo", StringComparison.Ordinal))
                    evento.Captura.LogoDelEvento = LogoDeMuestra();
            }
            // The event is saved before the window loads it, so the window reads the adjusted
            // settings.
            repositorio.Guardar(evento);
            if (ventana.WindowStyle != WindowStyle.None)
            {
                (ventana.Width, ventana.Height) = TamanoDeCaptura;
            }
            // Locking is off while loading; only the "cabina:bloqueada" key locks the booth,
            // explicitly, below.
            ventana.CargarEvento(evento, plantilla, bloquearSiCorresponde: false);
            // Both share pages need the local network running to show their state.
            if (cual is "pagina:compartir:activo" or "pagina:compartir:prueba") ventana.ArrancarLaRedLocal();

            // Keys with no case here leave the window as loaded; the general ContentRendered
            // handler still runs for them.
            switch (cual)
            {
                case "editor":
                    ventana.AbrirDisenoDeImpresion();
                    break;
                // Each editor variant opens the print design and, 350 ms after rendering, the
                // extra panel; its own handler saves and exits after delays shorter than the 1500
                // ms that the general handler waits.
                case "editor:marco":
                    ventana.AbrirDisenoDeImpresion();
                    ventana.ContentRendered += async (_, _) =>
                    {
                        await Task.Delay(350);
                        muestra.AlMostrarMarcoYTexto(ventana, EventArgs.Empty);
                        await Task.Delay(300);
                        Guardar(ventana, rutaDeSalida);
                        Shutdown(0);
                    };
                    break;
                case "editor:biblioteca":
                    ventana.AbrirDisenoDeImpresion();
                    ventana.ContentRendered += async (_, _) =>
                    {
                        await Task.Delay(350);
                        muestra.AlAbrirBiblioteca(ventana, EventArgs.Empty);
                        await Task.Delay(200);
                        Guardar(ventana, rutaDeSalida);
                        Shutdown(0);
                    };
                    break;
                case "editor:color":
                    ventana.AbrirDisenoDeImpresion();
                    ventana.ContentRendered += async (_, _) =>
                    {
                        await Task.Delay(350);
                        muestra.AlMostrarPaleta(ventana, EventArgs.Empty);
                        await Task.Delay(200);
                        // Lets the window exceed the screen height before the palette view is
                        // saved.
                        PermitirMasQueLaPantalla(ventana);
                        Guardar(ventana, rutaDeSalida);
                        Shutdown(0);
                    };
                    break;
                case "guia:editor":
                    ventana.AbrirDisenoDeImpresion();
                    ventana.ContentRendered += async (_, _) =>
                    {
                        await Task.Delay(350);
                        muestra.AlPedirGuiaDeNuevo(ventana, EventArgs.Empty);
                        await Task.Delay(450);
                        PermitirMasQueLaPantalla(ventana);
                        Guardar(ventana, rutaDeSalida);
                        Shutdown(0);
                    };
                    break;
                case "guia:ajustes":
                {
                    ventana.AbrirAjustesGenerales("general");
                    ventana.ContentRendered += async (_, _) =>
                    {
                        await Task.Delay(300);
                        muestra.AlPedirGuiaOtraVez(ventana, EventArgs.Empty);
                        await Task.Delay(150);
                        Guardar(ventana, rutaDeSalida);
                        Shutdown(0);
                    };
                    break;
                }
                case "pregunta:ajustes":
                    ventana.AbrirAjustesGenerales("impresion");
                    ventana.ContentRendered += async (_, _) =>
                    {
                        await Task.Delay(300);
                        // Opens the first Popup in the window's visual tree, then captures through
                        // CapturarSuperficie because it paints open popups on top of the content.
                        var popup = BuscarEnElArbol<System.Windows.Controls.Primitives.Popup>(ventana);
                        if (popup is not null) popup.IsOpen = true;
                        await Task.Delay(450);
                        CapturarSuperficie(ventana.Content as FrameworkElement, rutaDeSalida);
                        Shutdown(0);
                    };
                    break;
                case var sub when sub.StartsWith("ajustes:"):
                    // Takes the text after "ajustes:" up to the next colon: "ajustes:impresion:x"
                    // opens "impresion".
                    ventana.AbrirAjustesGenerales(sub[8..].Split(':')[0]);
                    break;
                case "cabina:bloqueada":
                    ventana.Bloquear();
                    break;
                case "avisos":
                    // Las tarjetas de aviso: ok, aviso y error.
                    ventana.ContentRendered += (_, _) =>
                    {
                        Controles.Alertas.Exito("La página de prueba se ha enviado a la impresora.");
                        Controles.Alertas.Aviso("Todavía no hay una impresora seleccionada en esta pestaña. Elige una de la lista y vuelve a probar.", "Falta la impresora");
                        Controles.Alertas.Error("No se pudo exportar el evento: el disco está lleno.", "Exportar evento");
                    };
                    break;
                case "evento":
                    ventana.MostrarConfiguracion("captura");
                    break;
                case var sub when sub.StartsWith("pagina:"):
                    // Takes the text after "pagina:" up to the next colon: "pagina:impresion:dnp"
                    // opens "impresion".
                    ventana.MostrarConfiguracion(sub[7..].Split(':')[0]);
                    break;
                case "cabina":
                    ventana.CerrarMenu();
                    break;
                case "acceso":
                    ventana.MostrarElAccesoDeMuestra();
                    break;
                case "acceso:registro":
                    ventana.ShowSampleSignUp();
                    break;
                case "cuenta:e2e":
                {
                    ventana.CerrarMenu();
                    ventana.ArrancarLaRedLocal();
                    break;
                }
                case "experiencias:e2e":
                    // The test setup changes the event, so it is saved again before the menu
                    // closes.
                    PrepareExperiencesTest(evento);
                    repositorio.Guardar(evento);
                    ventana.CerrarMenu();
                    break;
                case "ia:e2e":
                    PrepareAiEffectTest(evento, plantillas);
                    repositorio.Guardar(evento);
                    ventana.CerrarMenu();
                    break;
                // The four booth test keys share one setup built from the event, the templates and
                // the capture folder.
                case "cabina:e2e":
                case "cabina:impresion":
                case "cabina:global":
                case "cabina:fallos":
                    PrepararLaPruebaDeCabina(evento, plantillas, positivos);
                    repositorio.Guardar(evento);
                    ventana.CerrarMenu();
                    break;
                case "cabina:caricatura":
                case "cabina:caricatura:nombre":
                    // Only the ":nombre" variant asks for a name and gets a copy text; plain
                    // "cabina:caricatura" clears the text.
                    evento.Captura.Caricatura.PedirNombre = cual.EndsWith(":nombre", StringComparison.Ordinal);
                    evento.Captura.Caricatura.TextoDeLaCopia = evento.Captura.Caricatura.PedirNombre ? "Ana & Gonzalo · 12/10/2026" : null;
                    // One-second countdown and review keep the automatic run short.
                    evento.Captura.Caricatura.Habilitado = true; evento.Captura.Caricatura.SegundosCuentaAtras = 1;
                    evento.Captura.Caricatura.SegundosRevision = 1;
                    evento.Captura.Caricatura.Calidad = CalidadSticker.Media;
                    evento.Captura.Caricatura.Entrega = EntregaCaricatura.Digital;
                    evento.Impresion.ImprimirAutomaticamente = false;
                    // The sample logo is added only when TORVOTEC_LOGO_DE_MUESTRA is set to a
                    // non-blank value.
                    if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TORVOTEC_LOGO_DE_MUESTRA")))
                        evento.Captura.LogoDelEvento = LogoDeMuestra();
                    EsProDeMuestra = true;
                    repositorio.Guardar(evento);
                    ventana.CerrarMenu();
                    break;
                case "cabina:ia:fondo":
                case "cabina:ia:efecto":
                    // AI photo mode with one-second timers replaces any earlier AiPhoto setting.
                    evento.Captura.AiPhoto = new AiPhotoMode { Enabled = true, FirstPhotoSeconds = 1,
                        OtherPhotosSeconds = 1, ReviewSeconds = 1 };
                    // ":fondo" picks a background style and ":efecto" the neon effect, each with a
                    // single preset.
                    if (cual.EndsWith(":fondo", StringComparison.Ordinal))
                        evento.Efectos.AiEffect.PickStyle("background:bg_great_wall", "Great Wall", ["bg_great_wall"]);
                    else evento.Efectos.AiEffect.PickStyle("fx_neon", "Neon", ["fx_neon"]);
                    evento.Impresion.ImprimirAutomaticamente = false;
                    EsProDeMuestra = true;
                    repositorio.Guardar(evento);
                    ventana.CerrarMenu();
                    break;
                case "cabina:ia:elige":
                    evento.Captura.AiPhoto = new AiPhotoMode { Enabled = true, FirstPhotoSeconds = 1,
                        OtherPhotosSeconds = 1, ReviewSeconds = 1 };
                    // Guests choose among three styles instead of the event fixing one.
                    evento.Efectos.AiEffect.GuestPicks = true;
                    evento.Efectos.AiEffect.GuestStyles =
                    [
                        new AiStyleChoice { Ref = "st_watercolor", Name = "Watercolor", PresetIds = ["st_watercolor"] },
                        new AiStyleChoice { Ref = "pt_pirate", Name = "Pirate", PresetIds = ["pt_pirate"] },
                        new AiStyleChoice { Ref = "pt_astronaut", Name = "Astronaut", PresetIds = ["pt_astronaut"] },
                    ];
                    evento.Impresion.ImprimirAutomaticamente = false;
                    EsProDeMuestra = true;
                    repositorio.Guardar(evento);
                    ventana.CerrarMenu();
                    break;
                case "cabina:sticker":
                    evento.Captura.Sticker.Habilitado = true;
                    evento.Captura.Sticker.SegundosCuentaAtras = 1;
                    evento.Captura.Sticker.SegundosRevision = 1;
                    evento.Captura.Sticker.Caras = 6;
                    evento.Captura.Sticker.Calidad = CalidadSticker.Media;
                    // Printing at once is enabled only when TORVOTEC_PIXCUT_SIMULADA is set to a
                    // non-blank value.
                    evento.Captura.Sticker.ImprimirAlMomento = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TORVOTEC_PIXCUT_SIMULADA"));
                    evento.Impresion.ImprimirAutomaticamente = false;
                    if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TORVOTEC_LOGO_DE_MUESTRA")))
                        evento.Captura.LogoDelEvento = LogoDeMuestra();
                    EsProDeMuestra = true;
                    repositorio.Guardar(evento);
                    ventana.CerrarMenu();
                    break;
                // One-second timers, an extra GIF per session and the delete-and-retry and
                // originals buttons on the share screen.
                case "cabina:sesion" or "cabina:galeria":
                    evento.Captura.Foto.SegundosAntesPrimeraFoto = 1;
                    evento.Captura.Foto.SegundosAntesOtrasFotos = 1;
                    evento.Captura.Foto.SegundosRevision = 1;
                    evento.Impresion.ImprimirAutomaticamente = false;
                    evento.Captura.Foto.TambienCrearGif = true;
                    evento.Pantallas.Compartir.MostrarBotonBorrarYRepetir = true;
                    evento.Pantallas.Compartir.MostrarFotosOriginales = true;
                    repositorio.Guardar(evento);
                    ventana.CerrarMenu();
                    break;
                // Switches on every capture mode together, marked as a pro sample.
                case "cabina:modos":
                    EsProDeMuestra = true;
                    evento.Captura.Gif.Habilitado = true;
                    evento.Captura.Boomerang.Habilitado = true;
                    evento.Captura.Video.Habilitado = true;
                    evento.Captura.Sticker.Habilitado = true;
                    evento.Captura.Caricatura.Habilitado = true;
                    repositorio.Guardar(evento);
                    ventana.CerrarMenu();
                    break;
                case "cabina:video":
                    ventana.CerrarMenu();
                    ventana.MostrarMuestraDeGrabacion();
                    break;
                case "cabina:captura":
                    ventana.CerrarMenu();
                    ventana.MostrarMuestraDeCaptura(plantilla.NumeroDeFotos);
                    break;
                case "cabina:procesando":
                case "cabina:procesando:ia":
                    ventana.CerrarMenu();
                    ventana.MostrarMuestraDeCaptura(plantilla.NumeroDeFotos);
                    // Shows the capture sample first and the processing splash over it; the flag
                    // picks the AI variant.
                    ventana.MostrarSplashDeMuestra(cual == "cabina:procesando:ia");
                    break;
                case "cabina:plantillas":
                    ventana.CerrarMenu();
                    ventana.AbrirListadoDePlantillas();
                    break;
                case "cabina:compartir" or "cabina:compartir:gif" or "cabina:compartir:boomerang"
                    or "cabina:compartir:video" or "cabina:compartir:qr" or "cabina:compartir:enviando"
                    or "cabina:compartir:imprimiendo":
                {
                    ventana.CerrarMenu();
                    // The template preview is the image shown on the share screen; without one,
                    // nothing more is set up for these keys.
                    var ruta = TorvoTec.Imaging.VistaPreviaDePlantilla.Obtener(plantilla, plantillas.CarpetaDe(plantilla), 1200);
                    if (ruta is null) break;
                    // Only the ":qr" key passes a fixed sample string as the QR, and only then is
                    // the QR view opened.
                    string? qr = cual == "cabina:compartir:qr" ? "http://192.168.31.121:8320/p/boda-ana-gonzalo/20261023_120000_001?k=Zm9vYmFyYmF6cXV4MTIzNDU2Nzg5MGFi" : null;
                    // ":gif", ":boomerang" and ":video" pick their mode; the plain, ":qr",
                    // ":enviando" and ":imprimiendo" keys show a photo.
                    ventana.MostrarMuestraDeCompartir(ruta, cual switch
                    {
                        "cabina:compartir:gif" => ModoCaptura.Gif,
                        "cabina:compartir:boomerang" => ModoCaptura.Boomerang,
                        "cabina:compartir:video" => ModoCaptura.Video,
                        _ => ModoCaptura.Foto
                    }, qr);
                    if (qr is not null) ventana.AbrirElQrDeMuestra();
                    // The two print variants put the print button into its sending or printing
                    // phase.
                    if (cual == "cabina:compartir:enviando") ventana.ShowPrintPhaseSample(PrintButtonPhase.Sending);
                    if (cual == "cabina:compartir:imprimiendo") ventana.ShowPrintPhaseSample(PrintButtonPhase.Printing);
                    break;
                }
                case var sub when sub.StartsWith("evento:"):
                    // Everything after "evento:" is passed unsplit: "evento:captura" opens
                    // "captura", while plain "evento" is handled by its own case above.
                    ventana.MostrarConfiguracion(sub[7..]);
                    break;
            }
        }

        // Applies the capture size again after the key-specific setup and centres the window on
        // screen.
        if (ventana.WindowStyle != WindowStyle.None)
        {
            (ventana.Width, ventana.Height) = TamanoDeCaptura;
            // The hook needs a window handle, which exists from SourceInitialized on.
            ventana.SourceInitialized += (_, _) => PermitirMasQueLaPantalla(ventana);
            ventana.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Every booth capture gets this handler; discarding the task lets the event return at once
        // while the capture continues.
        ventana.ContentRendered += (_, _) => _ = CapturarCuandoLaVentanaEsperada(ventana, rutaDeSalida);
        ventana.Show();

        // Con la ventana ya pintada y asentada (y tras las capturas que la clave hace por su cuenta): la prueba o
        // la sesión que pida la clave, si pide una, y al terminar la captura y la salida.
        async Task CapturarCuandoLaVentanaEsperada(VentanaCabina ventana, string rutaDeSalida)
        {
            // Waits 1500 ms after the first render before the automatic test, which receives the
            // key, the camera source, the repository, the templates and the final action.
            await Task.Delay(1500);
            await EjecutarPruebaAutomaticaAsync(cual, fuente, ventana, repositorio, plantillas, rutaDeSalida, ventana, muestra.accion);
        }
    }

    /// <summary>
    /// Guarda como PNG lo que se ve de un elemento, a la escala de captura, con los desplegables que tenga
    /// abiertos encima (van en su propia ventana y no salen al pintar solo el elemento). Sin elemento, nada.
    /// </summary>
    private static void CapturarSuperficie(FrameworkElement? superficie, string rutaDeSalida)
    {
        // A missing or zero-sized element writes nothing, not even an empty file.
        if (superficie is null || superficie.ActualWidth <= 0 || superficie.ActualHeight <= 0) return;
        // The element and its popups are composed in one DrawingVisual so a single bitmap holds
        // both.
        var dibujo = new System.Windows.Media.DrawingVisual();
        using (var lienzo = dibujo.RenderOpen())
        {
            lienzo.DrawRectangle(new System.Windows.Media.VisualBrush(superficie), null,
                new Rect(0, 0, superficie.ActualWidth, superficie.ActualHeight));
            // PointToScreen returns device pixels, so each popup's offset is divided by the DPI
            // scale: at 150 % a popup 300 pixels to the right is drawn 200 units in.
            var origen = superficie.PointToScreen(new Point());
            var ppp = System.Windows.Media.VisualTreeHelper.GetDpi(superficie);
            foreach (var desplegable in Descendientes<System.Windows.Controls.Primitives.Popup>(superficie))
            {
                // Closed popups, hidden children and children that are not a FrameworkElement are
                // skipped.
                if (!desplegable.IsOpen || desplegable.Child is not FrameworkElement hijo || !hijo.IsVisible) continue;
                var donde = hijo.PointToScreen(new Point()) - origen;
                lienzo.DrawRectangle(new System.Windows.Media.VisualBrush(hijo), null,
                    new Rect(donde.X / ppp.DpiScaleX, donde.Y / ppp.DpiScaleY, hijo.ActualWidth, hijo.ActualHeight));
            }
        }
        // Pixel size and DPI both scale by EscalaDeCaptura, so the layout stays the same with more
        // detail: at a scale of 2, an 800-wide element gives 1600 pixels at 192 DPI.
        var imagen = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Round(superficie.ActualWidth * EscalaDeCaptura), (int)Math.Round(superficie.ActualHeight * EscalaDeCaptura),
            96 * EscalaDeCaptura, 96 * EscalaDeCaptura, System.Windows.Media.PixelFormats.Pbgra32);
        imagen.Render(dibujo);
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(imagen));
        // The output folder is created if needed, and File.Create replaces an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(rutaDeSalida))!);
        using var salida = File.Create(rutaDeSalida);
        png.Save(salida);
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree that returns the first descendant of type
    /// T; the root itself is not tested, and null means none was found.
    /// </summary>
    private static T? BuscarEnElArbol<T>(DependencyObject raiz) where T : DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(raiz); i++)
        {
            var hijo = System.Windows.Media.VisualTreeHelper.GetChild(raiz, i);
            if (hijo is T encontrado) return encontrado;
            var enLosHijos = BuscarEnElArbol<T>(hijo);
            if (enLosHijos is not null) return enLosHijos;
        }
        return null;
    }

    /// <summary>Deja que la ventana supere el alto de la pantalla para que la captura no salga cortada.</summary>
    private static void PermitirMasQueLaPantalla(Window ventana)
    {
        var manejador = new System.Windows.Interop.WindowInteropHelper(ventana).Handle;
        // If no HwndSource is found for the handle, the ?. skips the hook; the lambda is static
        // and captures nothing.
        System.Windows.Interop.HwndSource.FromHwnd(manejador)?.AddHook(static (IntPtr _, int mensaje, IntPtr wParam, IntPtr lParam, ref bool tratado) =>
        {
            // Only message 36 is handled, and for it lParam is read as a MINMAXINFO.
            if (mensaje == 36 && Marshal.PtrToStructure<MINMAXINFO>(lParam) is var medidas)
            {
                // Only the maximum tracking height changes, to 1440; the width limit stays as
                // Windows gave it.
                medidas.ptMaxTrackSize = new MINMAXINFO.POINT { X = medidas.ptMaxTrackSize.X, Y = 1440 };
                // The changed structure is written back into the same memory, which is where
                // Windows reads the answer from.
                Marshal.StructureToPtr(medidas, lParam, true);
            }
            // tratado is left false and zero is returned, so the message still goes on to normal
            // handling.
            return nint.Zero;
        });
    }

    /// <summary>Las medidas que Windows pide a la ventana al cambiarla de tamaño (WM_GETMINMAXINFO).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        /// <summary>
        /// Sequential layout keeps these five points in declaration order, which is how the
        /// structure is read from and written to lParam.
        /// </summary>
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }
    }

    /// <summary>
    /// Impresora DNP por WCM simulada, leída de la variable de entorno con el formato servidor[:puerto];
    /// sin la variable, null.
    /// </summary>
    private static ConfiguracionImpresion? SimulatedWcmPrinting(string variable = "TORVOTEC_PRUEBA_WCM_SIMULADO")
    {
        // An unset or empty variable means no simulated printer, and the caller then keeps
        // Ajustes.Impresion.
        var valor = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(valor)) return null;
        // Only the first two parts are used: "equipo:5000" gives server "equipo" and port 5000,
        // while "equipo" alone or "equipo:abc" falls back to port 22.
        var partes = valor.Split(':');
        // Only the main printer is filled in, as type DnpWcm with fixed name, user, model and
        // format.
        return new ConfiguracionImpresion
        {
            Principal = new Impresora
            {
                Tipo = TipoDeImpresora.DnpWcm, DnpWcm = new AjustesDnpWcm
                {
                    Nombre = "WCM simulado", Servidor = partes[0],
                    Puerto = partes.Length > 1 && int.TryParse(partes[1], out var p) ? p : 22,
                    Usuario = "dnp", ContrasenaCifrada = Secreto.Proteger("sim-wcm"),
                    Modelo = "QW410", Formato = "4x6"
                }
            }
        };
    }
}
