/*
 * Drives the app through scripted fault and template scenarios and records each one as passed or
 * failed. Each scenario is an async method that returns null on success or a short reason on
 * failure. EjecutarPasoAsync runs one scenario, prints the operator warnings collected while it
 * ran, and adds the result to bien or fallos. Session-based scenarios go through
 * EjecutarSesionAsync, which judges a run by whether it ends within 120 s and by how many files
 * appear under the event's data folders. The guest-template scenario shares the capture page and a
 * duplicated template with its helpers through a PruebaDePlantillas instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TorvoTec.App.Cabina;
using TorvoTec.App.Controles;
using TorvoTec.App.Vistas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Storage;
using Evento = TorvoTec.Core.Modelo.Evento;

namespace TorvoTec.App;

public partial class App : Application
{
    private sealed partial class RecorridoDeMuestra
    {
        /// <summary>
        /// Checks the guest-template section of AI photo mode, and reads each change back from the
        /// saved event. It covers the caption, the switch, the cards, the add and change lists, the
        /// tap areas and removal, and returns at the first failed check.
        /// </summary>
        internal async Task<string?> ProbarPlantillasDelInvitadoAsync()
        {
            PruebaDePlantillas page = new PruebaDePlantillas();
            page.page = PaginaDeCaptura();
            page.page.SelectExperience(ModoCaptura.AiPhoto);
            await Beat();
            if (!(page.page.PlantillasDeFotoIa.Content is StackPanel panel))
            {
                return "no está la sección de plantilla";
            }
            // Collects every TextBlock text found along Grid, then StackPanel, then TextBlock
            // inside the section, so the caption check can match any of them exactly.
            List<string> caption = panel.Children.OfType<Grid>()
                .SelectMany(g => g.Children.OfType<StackPanel>())
                .SelectMany(s => s.Children.OfType<TextBlock>())
                .Select(t => t.Text)
                .ToList();
            // The expected caption is built from the paper-format label of the template that
            // DeArranque resolves for the active one; if it is missing, the failure lists every
            // text found.
            string item = FormatosDePapel.Etiqueta(FormatosDePapel.De(new RepositorioDePlantillas(CarpetaDeDatosEnUso).DeArranque(evento.PlantillaActiva)));
            if (!caption.Contains(Idiomas.Textos.T("Cap_Plantilla_LaDeFoto", item)))
            {
                return "no dice que usa la de Foto: " + string.Join(" | ", caption);
            }
            CheckBox? checkBox = panel.Children.OfType<Grid>()
                .SelectMany(g => g.Children.OfType<CheckBox>())
                .FirstOrDefault();
            if (checkBox == null)
            {
                return "no está el interruptor";
            }
            // Setting IsChecked does not raise Click, so the event is raised by hand to run the
            // same handler as a real tap.
            checkBox.IsChecked = true;
            checkBox.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Beat();
            // With the switch on and nothing marked yet, the wrap panel must hold exactly two
            // children, which the failure text names as the event's own card and «Añadir».
            if (page.WrapDelSelector()?.Children.Count != 2)
            {
                return $"con el interruptor encendido hay {page.WrapDelSelector()?.Children.Count} tarjetas (la propia y «Añadir»)";
            }
            if (!(page.page.PlantillasDeFotoIa.Content as StackPanel)!.Children.OfType<DockPanel>()
                    .SelectMany(d => d.Children.OfType<TextBlock>())
                    .Any(t => t.Text == Idiomas.Textos.T("Cap_PapelCoincide")))
            {
                return "no sale el aviso del papel";
            }
            // EventoGuardado reads what was persisted, so this proves the switch was saved and not
            // only shown.
            if (EventoGuardado()?.Captura.AiPhoto.GuestTemplates.Enabled != true)
            {
                return "el interruptor no llegó a evento.json";
            }
            RepositorioDePlantillas repo = new RepositorioDePlantillas(CarpetaDeDatosEnUso);
            // Pins the active template to the id DeArranque resolves and saves it before
            // duplicating Portrait. mine keeps the duplicate for the later checks and for
            // EsBotonQuitar.
            evento.PlantillaActiva = repo.DeArranque(evento.PlantillaActiva).Id;
            window.Configuracion.Guardar();
            page.mine = repo.Duplicar(Portrait, "Prueba del invitado");
            UIElementCollection children3 = page.WrapDelSelector()!.Children;
            // The add button is the last child of the wrap panel; pressing it must put a
            // SelectorDePlantilla into the help layer.
            Press((Button)children3[children3.Count - 1]);
            await Beat();
            if (!(window.CapaDeAyuda.Content is SelectorDePlantilla selectorDePlantilla))
            {
                return "«Añadir plantillas» no abrió la lista";
            }
            await Task.Delay(600);
            Pantallazo("2c-plantillas-para-el-invitado");
            // Marks the duplicate for guests through the selector's test hooks and confirms, which
            // must add a third card and persist its id.
            selectorDePlantilla.MarkForGuestForTest(page.mine.Id);
            selectorDePlantilla.DoneForTest();
            await Beat();
            page.page.PlantillasDeFotoIa.BringIntoView();
            await Beat();
            Pantallazo("2b-foto-ia-plantillas");
            if (page.WrapDelSelector()?.Children.Count != 3)
            {
                return $"tras marcar una hay {page.WrapDelSelector()?.Children.Count} tarjetas";
            }
            if (EventoGuardado()?.Captura.AiPhoto.GuestTemplates.TemplateIds.Contains(page.mine.Id) != true)
            {
                return "la marcada no llegó a evento.json";
            }
            // The first Button of each card Grid is the tappable card; the add button is appended
            // so it is hit-tested the same way.
            List<Button> cards = page.WrapDelSelector()!.Children.OfType<Grid>().Select((Grid g) => g.Children.OfType<Button>().First()).ToList();
            UIElementCollection children4 = page.WrapDelSelector()!.Children;
            Button third = (Button)children4[children4.Count - 1];
            foreach (var (boton, nombre) in cards.Select(c => (c, AutomationProperties.GetName(c))).Append((third, "Añadir plantillas")))
            {
                // The four pairs given to CaeEnElBoton include values near 0 and near 1 as well as
                // the centre, and the step fails at the first point reported as missing the card.
                foreach (var (x, x2) in new (double, double)[] { (0.12, 0.08), (0.88, 0.92), (0.5, 0.5), (0.1, 0.6) })
                {
                    if (!CaeEnElBoton(boton, x, x2))
                    {
                        return $"el toque en ({x:0.##},{x2:0.##}) de «{nombre}» no cae en la tarjeta";
                    }
                }
            }
            // Tapping a card, not the add button, must also open the selector, here for changing
            // the marks; it is cancelled so nothing changes.
            Press(cards[0]);
            await Beat();
            if (!(window.CapaDeAyuda.Content is SelectorDePlantilla selectorDePlantilla2))
            {
                return "tocar una plantilla no abrió la lista para cambiarlas";
            }
            Press(selectorDePlantilla2.BotonCancelar);
            await Beat();
            // The «×» is found by its automation name, which EsBotonQuitar compares with a text
            // built from mine.Nombre.
            Button? button = page.WrapDelSelector()!.Children.OfType<Grid>()
                .SelectMany(g => g.Children.OfType<Button>())
                .FirstOrDefault(page.EsBotonQuitar);
            if (button == null)
            {
                return "la marcada no tiene «×»";
            }
            Press(button);
            await Beat();
            // The outcome is taken before cleanup: two cards again and no saved template ids mean
            // the mark was removed both on screen and in the saved event.
            bool result = page.WrapDelSelector()?.Children.Count == 2 && EventoGuardado()?.Captura.AiPhoto.GuestTemplates.TemplateIds.Count == 0;
            // Once the checks are done, this switches guest templates back off and saves, whatever
            // the outcome.
            evento.Captura.AiPhoto.GuestTemplates.Enabled = false;
            window.Configuracion.Guardar();
            page.page.SelectExperience(ModoCaptura.AiPhoto);
            return result ? null : "la «×» no la quitó";
        }
    }

    /// <summary>
    /// Holds the capture page and the duplicated template for the guest-template test, and locates
    /// the section controls it inspects.
    /// </summary>
    private sealed class PruebaDePlantillas
    {
        public PaginaCaptura page;

        public Plantilla mine;

        public PruebaDePlantillas()
        {
        }

        /// <summary>
        /// Returns null when the section content is not a StackPanel, and otherwise the first
        /// WrapPanel child, or null if there is none.
        /// </summary>
        internal WrapPanel? WrapDelSelector()
        {
            if (!(page.PlantillasDeFotoIa.Content is StackPanel stackPanel))
            {
                return null;
            }
            return stackPanel.Children.OfType<WrapPanel>().FirstOrDefault();
        }

        /// <summary>
        /// Requires mine to be assigned first, because the expected name is built from mine.Nombre.
        /// </summary>
        internal bool EsBotonQuitar(Button b)
        {
            return AutomationProperties.GetName(b) == Idiomas.Textos.T("Cap_InvitadoPlantillas_Quitar", mine.Nombre);
        }
    }

    private sealed partial class PruebaDeFallos
    {
        /// <summary>
        /// Supplies the elapsed time that prefixes every line Anotar writes.
        /// </summary>
        public Stopwatch reloj;
        /// <summary>
        /// Every access goes through a lock on the list itself, so warnings can be added while a
        /// step reads or clears them.
        /// </summary>
        public List<string> avisos;
        public Evento evento;
        /// <summary>
        /// Number of steps that returned null; fallos holds one "name: reason" entry per step that
        /// failed or threw.
        /// </summary>
        public int bien;
        public List<string> fallos;
        public VentanaCabina ventana;
        public string salida;
        public RepositorioDeEventos repositorio;
        public IFuenteDeCamara camara;
        /// <summary>
        /// Created the first time CamaraMuereAsync runs and reused afterwards; esperaDeCamara is
        /// cached the same way.
        /// </summary>
        public Func<Task> tumbarCamara;
        public Func<bool> esperaDeCamara;
        public Func<bool> comprobarCamara;

        public PruebaDeFallos()
        {
        }

        internal void Anotar(string texto)
        {
            // The backslash escapes the colon in the TimeSpan format, so after 2 min 5 s the
            // prefix reads "[02:05]".
            Console.WriteLine($"FALLOS [{reloj.Elapsed:mm\\:ss}] {texto}");
        }

        internal void RecogerAviso(TipoDeAviso tipo, string texto, string? titulo)
        {
            lock (avisos)
            {
                // Stored as "tipo: titulo · texto", or as "tipo: texto" when titulo is null.
                avisos.Add($"{tipo}: {((titulo == null) ? "" : (titulo + " · "))}{texto}");
            }
        }

        internal string[] AvisosRecogidos()
        {
            lock (avisos)
            {
                // Returns a copy taken under the lock, so callers can iterate it while other
                // threads keep adding.
                return avisos.ToArray();
            }
        }

        internal void RecogerLineaDeRegistro(string linea)
        {
            // Only lines tagged "[cabina] " are kept, except the start-ready line and lines
            // containing "] Sesión ".
            if (linea.Contains("[cabina] ") && !linea.Contains("Inicio preparado") && !linea.Contains("] Sesión "))
            {
                lock (avisos)
                {
                    // Keeps the text after the tag, which is 9 characters long: in "12:00 [cabina]
                    // sin red" the tag starts at index 6, so the text starts at 15 and reads "sin
                    // red".
                    avisos.Add("Cabina: " + linea.Substring(linea.IndexOf("[cabina] ", StringComparison.Ordinal) + 9));
                }
            }
        }

        internal void LimpiarAvisos()
        {
            lock (avisos)
            {
                avisos.Clear();
            }
        }

        internal int ContarArchivos(string sub)
        {
            // Counts files recursively and returns 0 when the folder does not exist yet, so
            // before-and-after differences also work on a fresh event.
            string path = Path.Combine(evento.CarpetaDeDatos, sub);
            if (!Directory.Exists(path))
            {
                return 0;
            }
            return Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).Count();
        }

        internal async Task EjecutarPasoAsync(string nombre, Func<Task<string?>> paso)
        {
            // Clears leftovers first so the warnings printed belong only to this step.
            LimpiarAvisos();
            try
            {
                string? text = await paso();
                foreach (string current in AvisosRecogidos())
                {
                    Anotar("      aviso al operador: " + current);
                }
                if (text == null)
                {
                    bien++;
                    Anotar("OK    " + nombre);
                }
                else
                {
                    fallos.Add(nombre + ": " + text);
                    Anotar("FALLO " + nombre + ": " + text);
                }
            }
            catch (Exception ex)
            {
                // A thrown exception counts as a failure with its type and message, and in that
                // case the collected warnings are not printed.
                fallos.Add($"{nombre}: excepción {ex.GetType().Name}: {ex.Message}");
                Anotar($"FALLO {nombre}: excepción {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Snapshots file counts and starts a sample session in the given mode, running durante
        /// while it is under way. Returns whether the session finished, how many files it added and
        /// the elapsed time.
        /// </summary>
        internal async Task<(bool Termino, int Originales, int Copias, int Clips, TimeSpan Tiempo)> EjecutarSesionAsync(string nombre, ModoCaptura modo = ModoCaptura.Foto, Func<Task>? durante = null)
        {
            int originales = ContarArchivos("Originals");
            int copias = ContarArchivos("Prints");
            int clips = ContarArchivos("GIF") + ContarArchivos("Videos");
            Stopwatch tiempo = Stopwatch.StartNew();
            Task tarea = ventana.EjecutarSesionDeMuestraAsync(modo);
            if (durante != null)
            {
                // durante is awaited before the timeout starts, so its own duration is outside the
                // 120 s limit but inside Tiempo.
                await durante();
            }
            // Termino is true only if the session task completes before the 120 s delay does.
            bool termino = await Task.WhenAny(tarea, Task.Delay(TimeSpan.FromSeconds(120.0))) == tarea;
            // The two 1.5 s pauses come before the screenshot and before the files are recounted
            // after returning to the start screen.
            await Task.Delay(1500);
            App.Guardar(ventana, Path.Combine(salida, "f-" + nombre + ".png"));
            ventana.VolverAlInicioDeMuestra();
            await Task.Delay(1500);
            (bool Termino, int Originales, int Copias, int Clips, TimeSpan Tiempo) result = (termino, ContarArchivos("Originals") - originales, ContarArchivos("Prints") - copias, ContarArchivos("GIF") + ContarArchivos("Videos") - clips, tiempo.Elapsed);
            Anotar($"      {nombre}: {(termino ? "terminó" : "NO terminó")} en {result.Tiempo.TotalSeconds:0} s; originales +{result.Originales}, copias +{result.Copias}, clips +{result.Clips}");
            return result;
        }

        internal void GuardarEvento()
        {
            repositorio.Guardar(evento);
        }

        internal bool CamaraConectada()
        {
            return App.CameraConnected(camara);
        }

        internal async Task<string?> InicioSinProAsync()
        {
            // Turns off the demo Pro flag while enabling all three Pro modes, so the start screen
            // must still offer only Foto.
            App.EsProDeMuestra = false;
            evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = true;
            GuardarEvento();
            ventana.CargarEvento(evento, new RepositorioDePlantillas(App.CarpetaDeDatosEnUso).DeArranque(evento.PlantillaActiva), bloquearSiCorresponde: false);
            await Task.Delay(2500);
            // The local salida hides the output-folder field, which is why the screenshot path
            // uses this.salida.
            string? salida = RegistroEnDisco.UltimasLineas().LastOrDefault((string l) => l.Contains("Inicio preparado"));
            Anotar("      " + salida);
            App.Guardar(ventana, Path.Combine(this.salida, "f-01-inicio-sin-pro.png"));
            // Passes only when the line mentions "plan gratuito" and, once trailing periods are
            // trimmed, ends with "modos Foto"; for example "… plan gratuito: modos Foto." passes.
            return ((salida != null && salida.Contains("plan gratuito")) && salida.TrimEnd('.').EndsWith("modos Foto")) ? null : "el inicio ofrece modos Pro sin plan";
        }

        internal async Task<string?> GifSinProAsync()
        {
            // A Gif session without Pro must still finish, and no new file may appear under GIF or
            // Videos.
            var (termino, _, _, clips, _) = await EjecutarSesionAsync("02-gif-sin-pro", ModoCaptura.Gif);
            if (!termino)
            {
                return "la sesión se quedó colgada";
            }
            if (clips > 0)
            {
                return "grabó un clip sin plan Pro";
            }
            return null;
        }

        internal async Task<string?> CromaSinFondoAsync()
        {
            // Points green screen at a background file whose name marks it as nonexistent, and
            // still expects both an original and a print.
            evento.Efectos.PantallaVerde.Habilitado = true;
            evento.Efectos.PantallaVerde.Fondos = new List<string>(1)
        {
            Path.Combine(Path.GetTempPath(), "TorvoTec", "fondo-que-no-existe.png")
        };
            GuardarEvento();
            var (termino, originales, copias, _, _) = await EjecutarSesionAsync("03-croma-sin-fondo");
            // The effect is switched off and saved before the result is checked, so the event is
            // restored even when the step fails.
            evento.Efectos.PantallaVerde.Habilitado = false;
            GuardarEvento();
            if (!termino)
            {
                return "la sesión se quedó colgada";
            }
            if (originales <= 0 || copias <= 0)
            {
                return "no salió la foto";
            }
            return null;
        }

        internal async Task<string?> FiltroDesconocidoAsync()
        {
            evento.Efectos.Filtros.Habilitado = true;
            evento.Efectos.Filtros.FiltroPorDefecto = "Filtro que no existe";
            GuardarEvento();
            var (termino, originales, copias, _, _) = await EjecutarSesionAsync("04-filtro-desconocido");
            evento.Efectos.Filtros.Habilitado = false;
            GuardarEvento();
            if (!termino)
            {
                return "la sesión se quedó colgada";
            }
            if (originales <= 0 || copias <= 0)
            {
                return "no salió la foto";
            }
            return null;
        }

        internal async Task<string?> CamaraMuereAsync()
        {
            // Only a ServicioDeCamara has a host process to kill; with any other source the step
            // returns null and therefore counts as passed.
            if (!(camara is ServicioDeCamara))
            {
                Anotar("      SALTADO: con la cámara simulada no hay proceso que tumbar");
                return null;
            }
            string nombre = "05-camara-muere";
            ModoCaptura modo = ModoCaptura.Foto;
            Func<Task> func = tumbarCamara;
            if (func == null)
            {
                // Used as durante: 1.5 s into the session it kills every process named
                // TorvoTec.CameraHost, and a failed Kill is ignored so the rest are still tried.
                func = (tumbarCamara = async delegate
                {
                    await Task.Delay(1500);
                    foreach (Process item in Process.GetProcessesByName("TorvoTec.CameraHost"))
                    {
                        try
                        {
                            item.Kill();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    Anotar("      proceso de cámara tumbado en la cuenta atrás");
                });
            }
            if (!(await EjecutarSesionAsync(nombre, modo, func)).Termino)
            {
                return "la sesión se quedó colgada (120 s)";
            }
            // After the session, the camera must report connected again; Hasta receives the check
            // and a limit of 60.
            esperaDeCamara = esperaDeCamara ?? (() => CameraConnected(camara));
            if (!(await Hasta(esperaDeCamara, 60)))
            {
                return "la cámara no volvió en 60 s";
            }
            return null;
        }

        internal async Task<string?> SesionTrasCaidaAsync()
        {
            // Pauses 3 s, then a plain photo session must produce an original and a print after
            // the camera crash.
            await Task.Delay(3000);
            var (termino, originales, copias, _, _) = await EjecutarSesionAsync("06-sesion-tras-caida");
            if (!termino)
            {
                return "la sesión se quedó colgada";
            }
            if (originales <= 0 || copias <= 0)
            {
                return "no salió la foto";
            }
            return null;
        }

        /// <summary>
        /// Con el puerto de la red local cogido por otro programa, la red del evento no arranca: se avisa al operador
        /// y la cabina sigue haciendo sesiones.
        /// </summary>
        internal async Task<string?> PuertoOcupadoAsync()
        {
            // Takes the configured local-network port with an exclusive listener; if Start throws,
            // the port is already held and the step goes on regardless.
            using var otroPrograma = new TcpListener(IPAddress.Any, App.Ajustes.RedLocal.Puerto) { ExclusiveAddressUse = true };
            try
            {
                otroPrograma.Start();
            }
            catch (SocketException)
            {
                Anotar("      el puerto ya lo tenía otro programa");
            }
            evento.Compartir.QrLocal = true;
            GuardarEvento();
            ventana.ArrancarLaRedLocal();
            // The warnings were cleared when the step began, so any entry here was raised by
            // starting the network.
            bool avisado = await Hasta(() => AvisosRecogidos().Length > 0, 15);
            // The session runs while the port is still held, so it must finish with a photo
            // despite the failed network.
            var (termino, originales, copias, _, _) = await EjecutarSesionAsync("07-puerto-ocupado");
            // Frees the port and turns the local QR off before the result is judged; the using
            // declaration disposes the listener when the method exits.
            otroPrograma.Stop();
            evento.Compartir.QrLocal = false;
            GuardarEvento();
            if (!avisado)
            {
                return "no se avisó de que la red no pudo arrancar";
            }
            if (!termino)
            {
                return "la sesión se quedó colgada";
            }
            return originales > 0 && copias > 0 ? null : "no salió la foto";
        }
    }
}
