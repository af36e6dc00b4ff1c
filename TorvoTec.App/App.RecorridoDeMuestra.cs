/*
 * Drives the booth window through a scripted walkthrough of the capture experiences, the AI styles
 * and sample sessions, where each step is an async method that returns null on success or a short
 * failure message. Paso runs a step, turns any exception into failure text, logs the outcome with
 * the elapsed clock through Anotar and, on failure, records it in failures and saves a screenshot.
 * The steps share the window, the event, the repository, the output folder and the catalogo field;
 * ComprobarEfectosIaAsync fills catalogo and ElegirEstiloDelCatalogoAsync reads it, so they must
 * run in that order. Many steps use PaginaDeCaptura()! and build on the page state left by earlier
 * steps, so they only work inside the sequence. Results are checked against the UI, the files in
 * the event's data folder and the event as re-read from its evento.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SkiaSharp;
using TorvoTec.App.Cabina;
using TorvoTec.App.Idiomas;
using TorvoTec.App.Vistas;
using TorvoTec.Core.Sesiones;
using TorvoTec.Cuenta;
using TorvoTec.Cuenta.AiPhoto;
using TorvoTec.Storage;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App;

public partial class App : System.Windows.Application
{
    private sealed partial class RecorridoDeMuestra
    {
        /// <summary>
        /// Runs one sample session from the start screen and returns null when it ends within 180
        /// s; on timeout it saves a screenshot with the "-atascada" suffix and returns a message
        /// instead.
        /// </summary>
        internal async Task<string?> EjecutarSesion(ModoCaptura modo, string nombre)
        {
            window.Configuracion.Guardar();
            window.CerrarMenu();
            window.VolverAlInicioDeMuestra();
            // A fixed 2 s pause between returning to the start screen and starting the session;
            // the other session steps use the same pause.
            await Task.Delay(2000);
            Task sesion = window.EjecutarSesionDeMuestraAsync(modo);
            // Task.WhenAny completes with whichever task finishes first, so getting the delay back
            // means the session was still running after 180 s.
            if (await Task.WhenAny(sesion, Task.Delay(TimeSpan.FromSeconds(180))) != sesion)
            {
                Pantallazo(nombre + "-atascada");
                return "la sesión no terminó en 180 s";
            }
            // Waits 2.5 s after the session ends so the screenshot shows the screen the booth
            // settles on.
            await Task.Delay(2500);
            Pantallazo(nombre);
            return null;
        }

        internal async Task<string?> SesionDeFoto()
        {
            // SaldoYOferta yields a nullable pair, with the coin balance in Item1 and the free
            // trials in Item2; null means the balance could not be read.
            if (await SaldoYOferta() is not { } antes) return "no se pudo leer el saldo";

            // Counts are taken before the session so that later differences measure only the files
            // this session wrote.
            int conIaAntes     = FotosConIa().Length;
            int originalesAntes = ContarOriginales();
            string? tiraAntes  = UltimoFichero(evento, "Prints");

            if (await EjecutarSesion(ModoCaptura.Foto, "8-sesion-foto") is { } fallo) return fallo;

            // Photos taken are the growth of the Originals folder, for example 12 files before and
            // 15 after gives 3.
            int hechas = ContarOriginales() - originalesAntes;
            string? tiraDespues = UltimoFichero(evento, "Prints");

            await Task.Delay(1500);
            var saldoFinal = await SaldoYOferta();
            Anotar($"      fotos {hechas}; con IA {FotosConIa().Length - conIaAntes}; saldo {antes.Item1} -> {saldoFinal?.Item1}; pruebas gratis {antes.Item2} -> {saldoFinal?.Item2}");
            if (hechas == 0) return "no se hizo ninguna foto";
            // A new strip is detected only by a change in the newest file under Prints, so a null
            // or unchanged path means no strip was composed.
            if (tiraDespues == null || tiraDespues == tiraAntes) return "no se compuso la tira";
            // A plain photo session must not add any "_ia" file.
            if (FotosConIa().Length != conIaAntes) return "una foto de la sesión de Foto pasó por la IA";
            // Tuple equality compares both coins and free trials, so a change in either one fails
            // the step.
            return saldoFinal == antes ? null : $"cambió el saldo: {antes} -> {saldoFinal}";
        }

        internal async Task<string?> SesionDeFotoIa()
        {
            // A missing variable becomes "", which File.Exists reports as false, so the step fails
            // before touching the balance.
            if (!File.Exists(Environment.GetEnvironmentVariable("TORVOTEC_FOTO_SIMULADA") ?? ""))
                return "falta TORVOTEC_FOTO_SIMULADA con una foto en la que salga una persona (el servidor rechaza las fotos sin gente)";

            if (await SaldoYOferta() is not { } antes) return "no se pudo leer el saldo";

            int conIaAntes      = FotosConIa().Length;
            int originalesAntes = ContarOriginales();
            // Points Foto IA at the Portrait template and adds it to the event's templates only if
            // it is not already there, so repeated runs add no duplicate.
            evento.Captura.AiPhoto.TemplateId = Portrait.Id;
            if (!evento.Plantillas.Contains(Portrait.Id)) evento.Plantillas.Add(Portrait.Id);
            if (await EjecutarSesion(ModoCaptura.AiPhoto, "9-sesion-foto-ia") is { } fallo) return fallo;

            int hechas = ContarOriginales() - originalesAntes;
            // Portrait has one slot, so exactly one original is expected.
            if (hechas != 1) return $"hizo {hechas} fotos y su plantilla propia tiene 1 hueco";
            if (UltimaSesion()?.IdPlantilla != Portrait.Id)
                return "la sesión no se compuso con la plantilla propia de Foto IA";

            int conIa = FotosConIa().Length - conIaAntes;
            await Task.Delay(1500);
            if (await SaldoYOferta() is not { } despues) return "no se pudo leer el saldo después";

            // Both values are positive when something was spent: coins 10 -> 9 gives monedas 1,
            // and trials 3 -> 3 gives pruebasGratis 0.
            int monedas       = antes.Item1 - despues.Item1;
            int pruebasGratis = antes.Item2 - despues.Item2;
            Anotar($"      fotos {hechas}; con IA {conIa}; saldo {antes.Item1} -> {despues.Item1}; pruebas gratis {antes.Item2} -> {despues.Item2}");

            // Takes the conIa most recently written AI photos; Math.Max keeps the count at zero
            // when the AI folder shrank. The copies overwrite earlier exp-9- files in the output
            // folder.
            var nuevas = FotosConIa().OrderByDescending(File.GetLastWriteTimeUtc).Take(Math.Max(0, conIa)).ToList();
            foreach (string foto in nuevas)
                File.Copy(foto, Path.Combine(output, "exp-9-" + Path.GetFileName(foto)), true);
            string? tira = UltimoFichero(evento, "Prints");
            if (tira != null)
                File.Copy(tira, Path.Combine(output, "exp-9-tira" + Path.GetExtension(tira)), true);

            // The checks run after the copies, so the output folder has the AI photos and the
            // strip even when the step fails.
            if (conIa != hechas) return $"{conIa} de {hechas} fotos pasaron por la IA";
            // SKBitmap.Decode returns null for a file it cannot decode.
            if (nuevas.Any(foto => SKBitmap.Decode(foto) is null)) return "una foto con IA no se puede abrir";
            // Each photo must be paid exactly once: for 1 photo, 1 coin and 0 trials or 0 coins
            // and 1 trial pass, while 1 and 1 fails.
            if (monedas + pruebasGratis != hechas)
                return $"cobró {monedas} monedas y {pruebasGratis} pruebas gratis por {hechas} fotos";

            // The balance pill on the window must show the server balance formatted in the current
            // culture.
            string pastilla = window.BalanceText.Text;
            return pastilla == despues.Item1.ToString(CultureInfo.CurrentCulture)
                ? null : $"la pastilla dice {pastilla} y el servidor {despues.Item1}";
        }

        /// <summary>
        /// Turns on guest template choice with Portrait as the only extra option, runs a Foto
        /// session, picks Portrait on the guest screen and checks that only the session, not the
        /// event, uses it.
        /// </summary>
        internal async Task<string?> InvitadoEligePlantilla()
        {
            GuestTemplatePick eleccion = evento.Captura.Foto.GuestTemplates;
            eleccion.Enabled = true;
            eleccion.TemplateIds = new List<string> { Portrait.Id };
            try
            {
                int originalesAntes = ContarOriginales();
                string propia = evento.PlantillaActiva;
                window.Configuracion.Guardar();
                window.CerrarMenu();
                window.VolverAlInicioDeMuestra();
                await Task.Delay(2000);
                Task sesion = window.EjecutarSesionDeMuestraAsync(ModoCaptura.Foto);
                // Polls every 100 ms, up to 100 times (about 10 s), for the template screen to
                // appear while the session task is running.
                for (int i = 0; i < 100 && !window.AsksForTemplate; i++)
                    await Task.Delay(100);
                if (!window.AsksForTemplate) return "no salió la pantalla de plantillas";

                await Task.Delay(800);
                Pantallazo("9c-elige-plantilla");
                IReadOnlyList<string> nombres = window.GuestTemplateNamesForTest;
                // Expects exactly two offers with Portrait second; the first offer is not checked
                // by name.
                if (nombres.Count != 2 || nombres[1] != Portrait.Nombre)
                    return "ofrece " + string.Join(", ", nombres);

                window.PickTemplateForTest(Portrait);
                if (await Task.WhenAny(sesion, Task.Delay(TimeSpan.FromSeconds(180))) != sesion)
                    return "la sesión no terminó en 180 s";
                await Task.Delay(2500);

                int hechas = ContarOriginales() - originalesAntes;
                if (hechas != 1) return $"hizo {hechas} fotos y la plantilla elegida tiene 1 hueco";
                if (UltimaSesion()?.IdPlantilla != Portrait.Id) return "la sesión no se guardó con la plantilla elegida";
                // The guest's choice must leave the active template unchanged both in memory and
                // in the saved evento.json.
                return evento.PlantillaActiva == propia && EventoGuardado()?.PlantillaActiva == propia
                    ? null : "la elección del invitado cambió la plantilla del evento";
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, and leaves guest
                // choice off with an empty list rather than restoring earlier values.
                eleccion.Enabled = false;
                eleccion.TemplateIds = new List<string>();
                window.Configuracion.Guardar();
            }
        }

        internal async Task<string?> InvitadoVuelveDeEstilos()
        {
            // Saves the current guest-pick flag and a copy of the styles list, so the finally
            // block can put back the earlier values.
            AiEffect efecto = evento.Efectos.AiEffect;
            bool eligeAntes = efecto.GuestPicks;
            var estilosAntes = efecto.GuestStyles.ToList();
            efecto.GuestPicks = true;
            efecto.GuestStyles = new List<AiStyleChoice>
            {
                new AiStyleChoice { Ref = "st_watercolor", Name = "Watercolor", PresetIds = new List<string> { "st_watercolor" } },
                new AiStyleChoice { Ref = "pt_pirate", Name = "Pirate", PresetIds = new List<string> { "pt_pirate" } },
            };
            try
            {
                int originalesAntes = ContarOriginales();
                window.Configuracion.Guardar();
                window.CerrarMenu();
                window.VolverAlInicioDeMuestra();
                await Task.Delay(2000);
                Task sesion = window.EjecutarSesionDeMuestraAsync(ModoCaptura.AiPhoto);
                for (int i = 0; i < 100 && !window.AsksForAiStyle; i++)
                    await Task.Delay(100);
                if (!window.AsksForAiStyle) return "no salió la pantalla de estilos";

                Pantallazo("9b-elige-estilo");
                // Passing null to PickAiStyleForTest takes the «Volver» path of the style screen
                // instead of picking a style.
                window.PickAiStyleForTest(null);
                // Going back must end the session within 10 s and must not add any originals.
                if (await Task.WhenAny(sesion, Task.Delay(TimeSpan.FromSeconds(10))) != sesion)
                    return "«Volver» no dejó la cabina en el inicio";
                return ContarOriginales() == originalesAntes ? null : "«Volver» hizo fotos";
            }
            finally
            {
                efecto.GuestPicks = eligeAntes;
                efecto.GuestStyles = estilosAntes;
                window.Configuracion.Guardar();
            }
        }

        /// <summary>
        /// ConLímite polls PaginaDeCaptura with a limit of 10 and gives null if the page never
        /// shows; the preview must show 3 guest icons.
        /// </summary>
        internal async Task<string?> AbrirPaginaDeCaptura()
        {
            window.MostrarConfiguracion("captura");
            PaginaCaptura? pagina = await ConLímite(PaginaDeCaptura, 10);
            await Beat();
            if (pagina is null) return "no se abrió la página";
            return IconosDelInvitado(pagina).Count == 3
                ? null : $"la vista previa enseña {IconosDelInvitado(pagina).Count} iconos";
        }

        internal async Task<string?> DejarSoloFotoIa()
        {
            PaginaCaptura pagina = PaginaDeCaptura();
            // Item1 of each guest icon is its display name and Item3 its «×» button; removing
            // Caricatura and then Foto leaves only Foto IA. First throws if either icon is
            // missing, and Paso reports that as a failure.
            Press(IconosDelInvitado(pagina).First(m => m.Item1 == Textos.ModeName(ModoCaptura.Caricatura)).Item3);
            Press(IconosDelInvitado(pagina).First(m => m.Item1 == Textos.ModeName(ModoCaptura.Foto)).Item3);
            await Beat();
            Pantallazo("5-solo-foto-ia");

            var modos = IconosDelInvitado(pagina);
            if (modos.Count != 1 || modos[0].Item1 != Textos.ModeName(ModoCaptura.AiPhoto))
                return "la vista previa no se quedó sólo con Foto IA";
            // The only remaining experience must have no «×».
            if (modos[0].Item3 is not null) return "la última tiene «×»";
            // Foto must be offered again under «Añadir» after it is removed.
            if (ModoDelInvitado(pagina, ModoCaptura.Foto) is null) return "Foto no volvió a «Añadir»";

            // The property pattern requires the saved event to have Foto and Caricatura off and
            // Foto IA on, all at once.
            return EventoGuardado()?.Captura is { Foto.Habilitado: false, Caricatura.Habilitado: false, AiPhoto.Enabled: true }
                ? null : "evento.json no refleja los cambios";
        }

        internal async Task<string?> NoSeApagaLaUltima()
        {
            PaginaCaptura pagina = PaginaDeCaptura();
            // Unchecks the Foto IA toggle directly; the step passes only if the page turns it back
            // on and the preview still shows one icon.
            pagina.ModoFotoIa.IsChecked = false;
            await Beat();
            return pagina.ModoFotoIa.IsChecked == true && IconosDelInvitado(pagina).Count == 1
                ? null : "se apagó la última experiencia";
        }

        internal async Task<string?> ApagarSonidoDeCuenta()
        {
            PaginaCaptura pagina = PaginaDeCaptura();
            pagina.InterruptorSonidoCuenta.IsChecked = false;
            Press(pagina.InterruptorSonidoCuenta);
            await Beat();
            // Only the saved evento.json is checked, which must hold CuentaAtras as false.
            return EventoGuardado()?.Captura?.Sonidos is { CuentaAtras: false }
                ? null : "el sonido no se guardó apagado";
        }

        internal async Task<string?> AbrirClaveIa()
        {
            // Opens «compartir» first and then «ia», which must land on the capture page showing
            // only the Foto IA settings and the AI effect page in its styles area.
            window.MostrarConfiguracion("compartir");
            await Beat();
            window.MostrarConfiguracion("ia");
            PaginaCaptura? pagina = await ConLímite(PaginaDeCaptura, 10);
            await Beat();
            Pantallazo("6-clave-ia");
            if (pagina is null) return "no se abrió Experiencias";
            return ModosPresentes(pagina) == "FotoIa" && pagina.EstilosDeFotoIa.Content is AiEffectPage
                ? null : "se ven " + ModosPresentes(pagina);
        }

        internal async Task<string?> InicioSoloConFotoIa()
        {
            window.Configuracion.Guardar();
            window.CerrarMenu();
            await Task.Delay(1500);
            Pantallazo("7-inicio");

            // Collects the modes of the visible mode icons on the start screen.
            var iconos = evento.Pantallas.Inicio.Capas
                .OfType<CapaIconoDeModo>()
                .Where(i => i.Visible)
                .Select(i => i.Modo)
                .ToList();
            // What the booth offers, given ModosPro, must be exactly Foto IA.
            IReadOnlyList<ModoCaptura> ofrecidos = evento.Captura.ModosDisponibles(ModosPro);
            if (!ofrecidos.SequenceEqual(new[] { ModoCaptura.AiPhoto }))
                return "la cabina ofrece " + string.Join(",", ofrecidos);
            // A start screen with no visible mode icons also passes, and otherwise only the Foto
            // IA icon may be shown.
            return iconos.Count == 0 || iconos.SequenceEqual(new[] { ModoCaptura.AiPhoto })
                ? null : "iconos del inicio: " + string.Join(",", iconos);
        }

        /// <summary>
        /// Saves an event in the old shape, with first-photo timing set on Foto and the old AI
        /// effect switch on, then reads it back through Listar to check how it loads.
        /// </summary>
        internal async Task<string?> MigrarEventoAntiguo()
        {
            // A random six-character suffix keeps each run's old event apart from those left by
            // earlier runs.
            var antiguo = new Evento
            {
                Id = "exp-antiguo-" + Guid.NewGuid().ToString("N").Substring(0, 6),
                Nombre = "Antiguo",
                Cuenta = RepositorioDeEventos.CuentaActual,
            };
            antiguo.Captura.Foto.SegundosAntesPrimeraFoto = 7;
            antiguo.Efectos.AiEffect.Enabled = true;
            repository.Guardar(antiguo);
            await Task.CompletedTask;

            Evento? leido = repository.Listar().FirstOrDefault(e => e.Id == antiguo.Id);
            if (leido is null) return "no se lee el evento antiguo";
            // The loaded event must list Foto and then Foto IA as its active modes, in that order.
            if (!leido.ModosActivos.SequenceEqual(new[] { ModoCaptura.Foto, ModoCaptura.AiPhoto }))
                return "modos: " + string.Join(",", leido.ModosActivos);
            // Foto IA must take Foto's 7 s first-photo delay, and the old switch must read as off.
            if (leido.Captura.AiPhoto.FirstPhotoSeconds != 7) return "Foto IA no heredó los tiempos de Foto";
            return leido.Efectos.AiEffect.Enabled ? "el interruptor antiguo sigue encendido" : null;
        }

        // Lo que la prueba de experiencias comparte con sus pasos.
        public VentanaCabina window = null!;
        public Evento evento = null!;
        public RepositorioDeEventos repository = null!;
        public string output = null!;
        public Stopwatch clock = null!;
        /// <summary>
        /// Paso appends "name: message" entries, and their count numbers the failure screenshots.
        /// </summary>
        public List<string> failures = null!;

        /// <summary>El catálogo de estilos que la cuenta lee del servidor, para elegir uno de él.</summary>
        private IReadOnlyList<AiStylePreset> catalogo = Array.Empty<AiStylePreset>();

        /// <summary>Hace un paso y lo anota; si falla, guarda la ventana para verlo sin repetir la prueba.</summary>
        internal async Task Paso(string nombre, Func<Task<string?>> paso)
        {
            string? fallo;
            try
            {
                fallo = await paso();
            }
            catch (Exception ex)
            {
                // An exception becomes the step's failure text, so the following steps still run.
                fallo = $"excepción {ex.GetType().Name}: {ex.Message}";
            }
            if (fallo is null)
            {
                Anotar("OK    " + nombre);
                return;
            }
            failures.Add(nombre + ": " + fallo);
            Anotar("FALLO " + nombre + ": " + fallo);
            // Counts are taken after the append, so the first failure is saved as exp-fallo-1.png.
            Pantallazo("fallo-" + failures.Count);
        }

        /// <summary>
        /// The time is right-aligned in 6 characters with one decimal, so 12.345 s prints as "[
        /// 12.3]".
        /// </summary>
        internal void Anotar(string texto) => Console.WriteLine($"[{clock.Elapsed.TotalSeconds,6:0.0}] {texto}");

        /// <summary>La ventana tal cual, como exp-NOMBRE.png junto a la captura.</summary>
        internal void Pantallazo(string nombre) => Guardar(window, Path.Combine(output, "exp-" + nombre + ".png"));

        /// <summary>La página de Experiencias si está abierta en la configuración.</summary>
        internal PaginaCaptura? PaginaDeCaptura() => Descendientes<PaginaCaptura>(window).FirstOrDefault();

        /// <summary>El evento tal como quedó en su evento.json.</summary>
        internal Evento? EventoGuardado() => repository.PorId(evento.Id);

        /// <summary>
        /// Counts every file under Originals, subfolders included, and gives 0 when the folder does
        /// not exist.
        /// </summary>
        internal int ContarOriginales()
        {
            string carpeta = Path.Combine(evento.CarpetaDeDatos, "Originals");
            return Directory.Exists(carpeta) ? Directory.EnumerateFiles(carpeta, "*.*", SearchOption.AllDirectories).Count() : 0;
        }

        /// <summary>Las fotos que devolvió la IA (las «_ia» de la carpeta de sueltas).</summary>
        internal string[] FotosConIa()
        {
            // Keeps "_ia" files ending in ".jpg" or ".png"; EndsWith is case-sensitive here, so
            // ".JPG" files are not counted.
            string carpeta = new EstructuraDeCarpetas(evento.CarpetaDeDatos).Singles;
            return Directory.Exists(carpeta)
                ? Directory.EnumerateFiles(carpeta, "*_ia.*").Where(f => f.EndsWith(".jpg") || f.EndsWith(".png")).ToArray()
                : Array.Empty<string>();
        }

        /// <summary>
        /// Takes the last session in the order Listar returns them, or null when there are none.
        /// </summary>
        internal Sesion? UltimaSesion() => new RepositorioDeSesiones(evento.CarpetaDeDatos).Listar().LastOrDefault();

        /// <summary>
        /// Si un toque en ese punto del botón (en fracciones de su ancho y su alto) le llega al botón y no a otra cosa
        /// que tenga encima.
        /// </summary>
        internal bool CaeEnElBoton(Button boton, double x, double y)
        {
            // Converts fractions into a point in window coordinates, for example (0.5, 0.5) on a
            // 200×60 button gives its centre (100, 30) before translation.
            Point punto = boton.TranslatePoint(new Point(boton.ActualWidth * x, boton.ActualHeight * y), window);
            // Walks up from the topmost visual hit at that point; the result is true only if the
            // button is that visual or one of its ancestors, so anything drawn on top that does
            // not contain the button makes it false.
            for (DependencyObject? tocado = VisualTreeHelper.HitTest(window, punto)?.VisualHit; tocado != null;
                 tocado = VisualTreeHelper.GetParent(tocado))
            {
                if (ReferenceEquals(tocado, boton)) return true;
            }
            return false;
        }

        internal Task<string?> IniciarSesionConLaCuentaRealAsync() => SignInForTestAsync(window);

        /// <summary>
        /// The first page check: the preview must show only Foto, with no «×», and every other mode
        /// must be available under «Añadir».
        /// </summary>
        internal async Task<string?> AbrirConSoloFotoAsync()
        {
            window.MostrarConfiguracion("captura");
            PaginaCaptura? pagina = await ConLímite(PaginaDeCaptura, 10);
            await Beat();
            Pantallazo("1-solo-foto");
            if (pagina is null) return "no se abrió la página";
            var iconos = IconosDelInvitado(pagina);
            if (iconos.Count != 1 || iconos[0].Nombre != Textos.ModeName(ModoCaptura.Foto))
                return "la vista previa enseña " + string.Join(", ", iconos.Select(i => i.Nombre));
            if (iconos[0].Menos is not null) return "la única tiene «×»";
            // Enum.GetValues lists every capture mode, so a mode added to the enum later is
            // checked here too.
            var fuera = Enum.GetValues<ModoCaptura>().Where(m => m != ModoCaptura.Foto && ModoDelInvitado(pagina, m) is null).ToList();
            return fuera.Count == 0 ? null : "no están en «Añadir»: " + string.Join(", ", fuera.Select(Textos.ModeName));
        }

        internal async Task<string?> ComprobarBloqueoSinProAsync()
        {
            PaginaCaptura pagina = PaginaDeCaptura()!;
            await Beat();
            Pantallazo("1b-anadir");
            foreach (var modo in new[] { ModoCaptura.Gif, ModoCaptura.Boomerang, ModoCaptura.Video })
            {
                if (ModoDelInvitado(pagina, modo) is not { } boton) return $"{Textos.ModeName(modo)} no está en «Añadir»";
                // Gif, Boomerang and Video must be enabled exactly when ModosPro is set, and
                // disabled otherwise.
                if (boton.IsEnabled != ModosPro)
                    return ModosPro ? $"{Textos.ModeName(modo)} sale bloqueado con Pro" : $"{Textos.ModeName(modo)} se puede añadir sin Pro";
            }
            return null;
        }

        internal async Task<string?> AñadirFotoIaAsync()
        {
            PaginaCaptura pagina = PaginaDeCaptura()!;
            // Adding Foto IA must show its icon in the preview, switch the settings to "FotoIa"
            // and save AiPhoto.Enabled as true.
            if (ModoDelInvitado(pagina, ModoCaptura.AiPhoto) is not { } anadir) return "Foto IA no está en «Añadir»";
            Press(anadir);
            await Beat();
            Pantallazo("2-foto-ia");
            if (IconosDelInvitado(pagina).All(i => i.Nombre != Textos.ModeName(ModoCaptura.AiPhoto))) return "no sale en la vista previa";
            if (ModosPresentes(pagina) != "FotoIa") return "se ven los ajustes de " + ModosPresentes(pagina);
            return EventoGuardado()?.Captura.AiPhoto.Enabled == true ? null : "no llegó a evento.json";
        }

        internal async Task<string?> ComprobarEfectosIaAsync()
        {
            // Waits for the AI effect page, fetches the account's catalogue in the interface
            // language and stores it in catalogo for the next step.
            AiEffectPage? efectos = await ConLímite(() => PaginaDeCaptura()?.EstilosDeFotoIa.Content as AiEffectPage, 10);
            if (efectos is null) return "la pestaña no trae «Efectos IA»";
            AiResult<IReadOnlyList<AiStylePreset>> estilos = await Cuenta.GetAiStylesAsync(IdiomaDeLosEstilos);
            if (!estilos.Success || estilos.Value is null) return "la cuenta no da el catálogo: " + estilos.Reason;
            catalogo = estilos.Value;
            // An empty catalogue counts as not drawn, so the step fails even though All would be
            // true for an empty list.
            bool pintado = await Hasta(() => catalogo.Count > 0 && catalogo.All(p => TarjetaDelEstilo(efectos, p) is not null), 20);
            Pantallazo("3-efectos-ia");
            Anotar($"      {catalogo.Count} estilos en el catálogo de la cuenta");
            return pintado ? null : "no salen todos los estilos del catálogo de la cuenta";
        }

        internal async Task<string?> ElegirEstiloDelCatalogoAsync()
        {
            if (PaginaDeCaptura()?.EstilosDeFotoIa.Content is not AiEffectPage efectos) return "no está «Efectos IA»";
            // Prefers AiTestPreset and otherwise takes any preset; either way it skips the style
            // already chosen, so the click always has to change the choice.
            AiStylePreset? estilo = catalogo.FirstOrDefault(p => p.Id == AiTestPreset && evento.Efectos.AiEffect.StyleRef != p.Id)
                ?? catalogo.FirstOrDefault(p => evento.Efectos.AiEffect.StyleRef != p.Id);
            if (estilo is null || TarjetaDelEstilo(efectos, estilo) is not { } tarjeta) return "no hay una tarjeta del catálogo que tocar";
            // Raises MouseLeftButtonUp on the card itself instead of sending real input, with the
            // current tick count as the timestamp.
            tarjeta.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonUpEvent,
            });
            await Beat();
            Pantallazo("4-estilo-elegido");
            if (evento.Efectos.AiEffect.StyleRef != estilo.Id) return $"«{estilo.Name}» no quedó elegido";
            return EventoGuardado()?.Efectos.AiEffect.StyleRef == estilo.Id ? null : "la elección no llegó a evento.json";
        }

        /// <summary>El idioma en que la página pide y nombra los estilos: el de la interfaz.</summary>
        private static string IdiomaDeLosEstilos => AiPresetNames.LanguageCode(CultureInfo.CurrentUICulture);

        /// <summary>La tarjeta de «Efectos IA» que lleva el nombre de ese estilo del catálogo.</summary>
        private static Border? TarjetaDelEstilo(AiEffectPage efectos, AiStylePreset estilo)
        {
            // Builds a one-preset choice only to get the name the page shows in the same language.
            string nombre = new AiStyleChoice { Ref = estilo.Id, Name = estilo.Name, PresetIds = [estilo.Id] }
                .DisplayName(IdiomaDeLosEstilos);
            // A card is a Border whose StackPanel child holds a TextBlock with exactly that name.
            return Descendientes<Border>(efectos).FirstOrDefault(b => b.Child is StackPanel contenido
                && contenido.Children.OfType<TextBlock>().Any(t => t.Text == nombre));
        }

        internal async Task<string?> ComprobarPestañasAsync()
        {
            PaginaCaptura pagina = PaginaDeCaptura()!;
            // Keeps the effects content before switching tabs, so the check at the end can compare
            // the instance by reference.
            object? efectos = pagina.EstilosDeFotoIa.Content;
            foreach (var (modo, ajustes) in new[] { (ModoCaptura.Foto, "Foto"), (ModoCaptura.AiPhoto, "FotoIa") })
            {
                if (ModoDelEncargado(pagina, modo) is not { } pestana) return $"no hay pestaña de {Textos.ModeName(modo)}";
                Press(pestana);
                await Beat();
                if (ModosPresentes(pagina) != ajustes) return $"la pestaña {Textos.ModeName(modo)} enseña {ModosPresentes(pagina)}";
            }
            return ReferenceEquals(pagina.EstilosDeFotoIa.Content, efectos) ? null : "«Efectos IA» se rehízo al cambiar de pestaña";
        }

        internal async Task<string?> TocarIconoDeLaVistaPreviaAsync()
        {
            PaginaCaptura pagina = PaginaDeCaptura()!;
            foreach (var (modo, ajustes) in new[] { (ModoCaptura.Foto, "Foto"), (ModoCaptura.AiPhoto, "FotoIa") })
            {
                var icono = IconosDelInvitado(pagina).FirstOrDefault(i => i.Nombre == Textos.ModeName(modo));
                // FirstOrDefault on a tuple gives the default tuple, whose Mas is null, when the
                // icon is not found.
                if (icono.Mas is null) return $"no está el icono de {Textos.ModeName(modo)}";
                Press(icono.Mas);
                await Beat();
                if (ModosPresentes(pagina) != ajustes) return $"el icono {Textos.ModeName(modo)} abre {ModosPresentes(pagina)}";
            }
            return null;
        }

        internal async Task<string?> CambiarDeTemaAsync()
        {
            PaginaCaptura pagina = PaginaDeCaptura()!;
            // Switches to the opposite theme and restores the original in finally, even when the
            // step fails.
            bool claro = Temas.Tema.EsClaro;
            Temas.Tema.Aplicar(claro ? TemaDeLaInterfaz.Oscuro : TemaDeLaInterfaz.Claro);
            try
            {
                await Beat();
                Pantallazo("5-otro-tema");
                // The page must survive the theme change as the same instance.
                if (!ReferenceEquals(PaginaDeCaptura(), pagina)) return "la página se rehízo";
                object? tenue = Application.Current.TryFindResource("PincelTextoTenue");
                var textos = Descendientes<TextBlock>(pagina.GaleriaEstiloCaricatura).ToList();
                if (textos.Count == 0) return "no están los estilos de Caricatura";
                // Passes if any Caricatura style text uses the current PincelTextoTenue brush
                // instance.
                return textos.Any(t => ReferenceEquals(t.Foreground, tenue)) ? null : "los estilos de Caricatura no cambian con el tema";
            }
            finally
            {
                Temas.Tema.Aplicar(claro ? TemaDeLaInterfaz.Claro : TemaDeLaInterfaz.Oscuro);
            }
        }

        internal async Task<string?> ComprobarAjustesPorExperienciaAsync()
        {
            PaginaCaptura pagina = PaginaDeCaptura()!;
            if (ModoDelInvitado(pagina, ModoCaptura.Caricatura) is not { } anadir) return "Caricatura no está en «Añadir»";
            Press(anadir);
            await Beat();
            Pantallazo("5b-caricatura");
            // Adding Caricatura must show the brand card and hide the screen-flash option;
            // switching to the Foto tab must reverse both.
            if (pagina.TarjetaMarca.Visibility != Visibility.Visible) return "el logo no sale con Caricatura";
            // IsVisible, unlike Visibility, is also false when a parent is hidden, so this catches
            // the option hidden at any level.
            if (pagina.FotoFlashPantalla.IsVisible) return "el flash de pantalla sale con Caricatura";
            if (ModoDelEncargado(pagina, ModoCaptura.Foto) is not { } foto) return "no hay pestaña de Foto";
            Press(foto);
            await Beat();
            if (pagina.TarjetaMarca.Visibility == Visibility.Visible) return "el logo sale con Foto";
            if (!pagina.FotoFlashPantalla.IsVisible) return "el flash de pantalla no sale con Foto";
            return EventoGuardado()?.Captura.Caricatura.Habilitado == true ? null : "Caricatura no llegó a evento.json";
        }
    }
}
