/*
 * Fits the copy area beside the share panel, prints the shown strip directly, locks the booth into
 * party mode behind a four-digit PIN, routes keyboard and remote shortcuts, and runs the in-window
 * confirm and text dialogs and the animated session-entry notice. Locking goes through Bloquear.
 * Unlocking goes through PedirPin, which stores a callback in _alAceptarPin and the screen that
 * was showing in _pantallaAntesDelPin. AnadirDigito runs that callback only after four correct
 * digits and outside any wait period, and CerrarPin or Desbloquear bring back the stored screen.
 * The dialogs share the PantallaTexto overlay: PedirTextoAsync settles any pending answer before
 * taking over, ConfirmarAsync settles a pending text request, and confirmations that arrive while
 * one is on screen wait in _avisosEnEspera until CerrarTexto shows them in turn. Key presses enter
 * at AlPulsarTecla, which tries the settings pages first, then the PIN pad, then the booth
 * shortcuts, and last the lock keys.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorvoTec.App.Controles;
using TorvoTec.App.Vistas;
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;
using TorvoTec.App.Idiomas;
using TorvoTec.RedLocal;

namespace TorvoTec.App.Cabina
{
    /// <summary>
    /// Copia junto al panel de compartir, impresión directa, modo fiesta con PIN, teclado,
    /// cuadros de diálogo propios y aviso de entrada a la sesión.
    /// </summary>
    public partial class VentanaCabina
    {
        /// <summary>
        /// Keeps ZonaDeCopia clear of the share panel when the share screen puts its icons in a
        /// side panel. All the arithmetic is in the coordinates of PantallaCompartir. The design is
        /// scaled uniformly to fit the viewer and is centred. The panel's rectangle comes from the
        /// live element when it has been measured, and from the design otherwise. This runs on
        /// every size change and, deferred, each time the share screen becomes visible.
        /// </summary>
        private void AjustarCopiaAlPanel()
        {
            var pantalla = _evento?.Pantallas.Compartir;
            if (pantalla is null || pantalla.UbicacionIconos != UbicacionIconosCompartir.PanelLateral)
            {
                // Without a side panel, the layout is a fixed 48 at the top and bottom with no
                // size limits, so earlier limits are cleared.
                ZonaDeCopia.Margin = new Thickness(0.0, 48.0, 0.0, 48.0);
                ZonaDeCopia.ClearValue(FrameworkElement.MaxWidthProperty);
                ZonaDeCopia.ClearValue(FrameworkElement.MaxHeightProperty);
                return;
            }

            var anchoVisor = PantallaCompartir.ActualWidth;
            var altoVisor = PantallaCompartir.ActualHeight;
            // The viewer has not been laid out yet, so the current margins are kept; the
            // size-changed handler calls again once a real size exists.
            if (anchoVisor <= 0 || altoVisor <= 0)
            {
                return;
            }

            // Uniform fit. Example: a 1080×1920 design in a 1920×1080 viewer gives escala =
            // min(1.777, 0.5625) = 0.5625. The drawn width is 607.5, so the left margin is (1920 −
            // 607.5) / 2 = 656.25 and the top margin is 0. apaisada is true here because the
            // design is taller than it is wide.
            var (anchoPantalla, altoPantalla) = PintorDePantalla.Medidas(pantalla);
            var apaisada = altoPantalla > anchoPantalla;
            var escala = Math.Min(anchoVisor / anchoPantalla, altoVisor / altoPantalla);
            var margenIzquierdo = (anchoVisor - anchoPantalla * escala) / 2.0;
            var margenSuperior = (altoVisor - altoPantalla * escala) / 2.0;
            // The panel layer is found by the Nombre of the CapaFigura stored in the element's
            // Tag; if no element carries it, panel is null.
            var panel = CapasCompartir.Children.OfType<FrameworkElement>()
                .FirstOrDefault(e => e.Tag is CapaFigura capa && capa.Nombre == "Panel de compartir");
            var capaDelPanel = panel?.Tag as CapaFigura;
            Rect zona;
            // El panel de compartir existe en el árbol y ya se midió: mejor leer su posición real que
            // repetir los números de la medida.
            if (capaDelPanel is not null && panel != null && panel.IsLoaded && panel.ActualWidth > 0
                && Math.Abs(panel.ActualWidth - capaDelPanel.Ancho) < 1.0
                && Math.Abs(panel.ActualHeight - capaDelPanel.Alto) < 1.0
                && panel.IsDescendantOf(PantallaCompartir))
            {
                // A successful live measurement resets the retry budget for later layouts.
                _copyFitRetries = 0;
                // Maps the panel's own bounds into PantallaCompartir coordinates, so any
                // transforms between them are included.
                zona = panel.TransformToAncestor(PantallaCompartir)
                    .TransformBounds(new Rect(0.0, 0.0, panel.ActualWidth, panel.ActualHeight));
            }
            else
            {
                // The panel exists but is not measured yet. Up to three reruns are queued at
                // Loaded priority, and meanwhile the design-based rectangle is used so the margins
                // are never left unset. The counter only goes back to 0 on a successful live
                // reading.
                if (panel != null && _copyFitRetries++ < 3)
                {
                    Dispatcher.BeginInvoke(new Action(AjustarCopiaAlPanel), System.Windows.Threading.DispatcherPriority.Loaded);
                }
                // Design coordinates come from the layer itself, or, when there is no layer, from
                // PintorDePantalla's default side-panel area. They are then scaled and offset like
                // the drawn design.
                var zonaDiseño = capaDelPanel is not null
                    ? new Rect(capaDelPanel.X, capaDelPanel.Y, capaDelPanel.Ancho, capaDelPanel.Alto)
                    : PintorDePantalla.ZonaDelPanelLateral(pantalla);
                zona = new Rect(
                    margenIzquierdo + zonaDiseño.X * escala,
                    margenSuperior + zonaDiseño.Y * escala,
                    zonaDiseño.Width * escala,
                    zonaDiseño.Height * escala);
            }
            const double holgura = 48.0;
            var izquierda = holgura;
            // A visible originals column on the left pushes the copy to its right, with a gap of
            // 56 past its measured width.
            if (OriginalesCompartir.Visibility == Visibility.Visible)
            {
                OriginalesCompartir.Measure(new Size(anchoVisor, altoVisor));
                izquierda = OriginalesCompartir.Margin.Left + OriginalesCompartir.DesiredSize.Width + 56.0;
            }

            // For a design taller than wide, the panel sits below, so only the bottom margin
            // grows. Otherwise the panel sits to the right, so the right margin grows. Example: a
            // 1920 viewer with the panel's left edge at 1400 gives derecha = max(48, 1920 − 1400 +
            // 56) = 576, and MaxWidth = 1920 − 48 − 576 = 1296.
            var derecha = apaisada ? holgura : Math.Max(holgura, anchoVisor - zona.Left + 56.0);
            var abajo = apaisada ? Math.Max(holgura, altoVisor - zona.Top + 56.0) : holgura;
            ZonaDeCopia.Margin = new Thickness(izquierda, holgura, derecha, abajo);
            // Clamped to at least 1 so that a very narrow viewer never produces a zero or negative
            // maximum size.
            ZonaDeCopia.MaxWidth = Math.Max(1.0, anchoVisor - izquierda - derecha);
            ZonaDeCopia.MaxHeight = Math.Max(1.0, altoVisor - holgura - abajo);
        }

        private void AlCambiarTamanoDeCompartir(object sender, SizeChangedEventArgs e)
        {
            AjustarCopiaAlPanel();
        }

        private void AlCambiarVisibilidadDeCompartir(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool visible && visible)
            {
                // Deferred to Loaded priority so that layout has run and ActualWidth and
                // ActualHeight are real when the fit is computed.
                Dispatcher.BeginInvoke(new Action(AjustarCopiaAlPanel), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Returns null without printing when the event, the folders, the shown session or the
        /// shown strip is missing. Otherwise it sends the strip, the session's template, its 2x
        /// print path and the copy count to ImpresionDirecta.
        /// </summary>
        private async Task<ResultadoDeEnvio?> ImprimirTiraMostradaAsync(int copias)
        {
            if (_evento is null || _carpetas is null || _sesionMostrada is null || _tiraMostrada is null)
            {
                return null;
            }
            return await ImpresionDirecta.ImprimirSesionAsync(_evento, TemplateOfSession(_sesionMostrada), _tiraMostrada, _carpetas.RutaImpresion2x(_sesionMostrada), copias);
        }

        /// <summary>
        /// The template of the session still held in _acciones wins. For any other session, the
        /// saved session with that Id, the template repository lookup and the current _plantilla
        /// are all passed to FormatosDePapel.ParaReimprimir, which picks the one to use.
        /// </summary>
        private Plantilla TemplateOfSession(string session)
        {
            if (_acciones is not null && _acciones.NombreDeSesion == session)
            {
                return _acciones.Plantilla;
            }
            var guardada = _sesiones?.Listar().FirstOrDefault(s => s.Id == session);
            return FormatosDePapel.ParaReimprimir(guardada, new Storage.RepositorioDePlantillas(App.CarpetaDeDatosEnUso).Buscar, _plantilla);
        }

        /// <summary>Deja el videomatón en modo fiesta: pantalla completa y nadie puede salir.</summary>
        public async void Bloquear(bool avisarDelPinDeFabrica = true)
        {
            // There is nothing to lock without a loaded event.
            if (_evento is null)
            {
                return;
            }
            // The factory-PIN warning appears only on the first lock. If the operator does not
            // confirm it, the booth stays unlocked.
            if (avisarDelPinDeFabrica && !_pantallaCompleta && SeguridadDelPin.EsElDeFabrica(App.Ajustes.PinDeSeguridad)
                && !await DialogoTexto.ConfirmarAsync(this, Textos.T("Bloq_Pin_Fabrica_Titulo"),
                    // El de fábrica es justo el que nadie recuerda haber cambiado: hay que decírselo antes.
                    Textos.T("Cab_BloquearConPinDeFabrica"), Textos.T("Cab_BloquearIgualmente")))
            {
                return;
            }
            // Operator overlays and the settings page are closed first, so nothing editable stays
            // open behind the locked screen.
            CerrarCapasDelOperador();
            Configuracion.Visibility = Visibility.Collapsed;
            Configuracion.DescargarPagina();
            // Los ajustes se guardan ya, sin que haya que pensárselo.
            App.GuardarAjustesAhora();
            // Read before PonerPantallaCompleta changes it. That way, a second lock only refreshes
            // the inactivity clock and does not repeat the how-to-exit notice.
            var yaEstabaBloqueado = _pantallaCompleta;
            PonerPantallaCompleta(true);
            _ultimaActividad = DateTime.Now;
            if (yaEstabaBloqueado)
            {
                return;
            }
            MostrarAviso(Textos.T("Cab_BloqueadaComoSalir"));
        }

        /// <summary>
        /// Closes the overlay, the help layer if it is open, and the general settings panel. The
        /// panel's reference is dropped so it is rebuilt next time.
        /// </summary>
        private void CerrarCapasDelOperador()
        {
            CerrarSuperposicion();
            if (CapaDeAyuda.Visibility == Visibility.Visible)
            {
                CerrarCapaDeAyuda();
            }
            if (_ajustesGenerales is not null)
            {
                CapaDeAjustes.Content = null;
                CapaDeAjustes.Visibility = Visibility.Collapsed;
                _ajustesGenerales = null;
            }
        }

        private void AlPedirPinDelCandado(object sender, RoutedEventArgs e)
        {
            PedirPin(Desbloquear);
        }

        /// <summary>Pide el PIN y ejecuta la acción si es correcto.</summary>
        private void PedirPin(Action alAceptar)
        {
            _alAceptarPin = alAceptar;
            if (PantallaPin.Visibility != Visibility.Visible)
            {
                _pantallaAntesDelPin = new UIElement[] { PantallaInicio, PantallaCaptura, PantallaCompartir, PantallaGaleria }
                    .FirstOrDefault(p => p.Visibility == Visibility.Visible);
            }
            _pin = string.Empty;
            PuntosPin.Text = string.Empty;
            AvisoPin.Visibility = Visibility.Collapsed;
            Mostrar(PantallaPin);
        }

        private void AlPulsarDigito(object sender, RoutedEventArgs e)
        {
            if (sender is Button boton && boton.Tag is string digito)
            {
                AnadirDigito(digito);
            }
        }

        /// <summary>
        /// Rules: the PIN has at most four digits, and the check runs only when the fourth digit is
        /// entered. Example: entering 1, 2, 3 shows three dots, and the fourth digit triggers
        /// SeguridadDelPin.Comprobar against the stored PIN.
        /// </summary>
        private void AnadirDigito(string digito)
        {
            if (_pin.Length >= 4)
            {
                return;
            }
            // Mientras haya que esperar, ni un dígito más, ni todo un PIN válido; y se dice por qué.
            if (AvisarSiHayQueEsperar())
            {
                return;
            }
            _pin += digito;
            PuntosPin.Text = new string('●', _pin.Length);
            AvisoPin.Visibility = Visibility.Collapsed;
            if (_pin.Length < 4)
            {
                return;
            }
            // A correct PIN resets the attempt counter. The counter is saved before the action
            // runs, and the pad state is cleared first so that an action which opens the pad again
            // starts from empty.
            if (TorvoTec.Core.Modelo.SeguridadDelPin.Comprobar(_pin, App.Ajustes.PinDeSeguridad))
            {
                // Empezar de cero al acertar.
                _intentosDelPin.Acierto();
                GuardarLosIntentosDelPin();
                // Se limpia el PIN antes de ejecutar la acción.
                var alAceptar = _alAceptarPin;
                _alAceptarPin = null;
                _pin = string.Empty;
                PuntosPin.Text = string.Empty;
                alAceptar?.Invoke();
            }
            else
            {
                // On a wrong PIN the failure is recorded and saved at once, so a restart does not
                // reset the count. If that failure starts a wait, the wait message is shown
                // instead of "incorrect".
                _pin = string.Empty;
                PuntosPin.Text = string.Empty;
                _intentosDelPin.Fallo();
                GuardarLosIntentosDelPin();
                if (AvisarSiHayQueEsperar())
                {
                    return;
                }
                AvisoPin.Text = Textos.T("Ui_Pin_Incorrecto");
                AvisoPin.Visibility = Visibility.Visible;
            }
        }

        /// <summary>Guarda en los ajustes los fallos del PIN y hasta cuándo hay que esperar.</summary>
        private void GuardarLosIntentosDelPin()
        {
            // Both the failure count and the lock-until time go into the settings and are written
            // immediately.
            App.Ajustes.FallosDelPin = _intentosDelPin.Fallos;
            App.Ajustes.PinBloqueadoHasta = _intentosDelPin.BloqueadoHasta;
            App.GuardarAjustesAhora();
        }

        /// <summary>Avisa si no se puede intentar todavía: un PIN bueno ya no basta si hay espera.</summary>
        private bool AvisarSiHayQueEsperar()
        {
            var espera = _intentosDelPin.Espera;
            if (espera <= TimeSpan.Zero)
            {
                return false;
            }
            AvisoPin.Text = Textos.T("Ui_Pin_Demasiados_Intentos", Math.Ceiling(espera.TotalSeconds));
            AvisoPin.Visibility = Visibility.Visible;
            return true;
        }

        private void AlBorrarDigito(object sender, RoutedEventArgs e)
        {
            BorrarDigito();
        }

        private void BorrarDigito()
        {
            // Nothing happens on an empty PIN; otherwise the last digit is removed and the dots
            // are redrawn.
            if (_pin.Length == 0)
            {
                return;
            }
            _pin = _pin[..^1];
            PuntosPin.Text = new string('●', _pin.Length);
        }

        private void AlCerrarPin(object sender, RoutedEventArgs e)
        {
            CerrarPin();
        }

        /// <summary>
        /// Drops the pending action and the typed digits, then returns to the screen captured by
        /// PedirPin, or to the start screen if none was captured.
        /// </summary>
        private void CerrarPin()
        {
            _alAceptarPin = null;
            _pin = string.Empty;
            PuntosPin.Text = string.Empty;
            AvisoPin.Visibility = Visibility.Collapsed;
            var destino = _pantallaAntesDelPin;
            _pantallaAntesDelPin = null;
            if (destino is null)
            {
                VolverAInicio();
            }
            else
            {
                Mostrar(destino);
            }
        }

        /// <summary>Sale del modo fiesta y vuelve a la pantalla normal.</summary>
        private void Desbloquear()
        {
            // Leaves fullscreen and restarts the inactivity clock. With no session in progress, it
            // goes to the start screen; otherwise it returns to the screen that was showing before
            // the PIN pad.
            PonerPantallaCompleta(false);
            _ultimaActividad = DateTime.Now;
            if (_sesionEnCurso is null)
            {
                VolverAInicio();
            }
            else if (_pantallaAntesDelPin is not null)
            {
                var destino = _pantallaAntesDelPin;
                _pantallaAntesDelPin = null;
                Mostrar(destino);
            }
        }

        private void AlPulsarTecla(object sender, KeyEventArgs e)
        {
            // Antes de lo demás: la tecla vale aunque el foco esté en un control de las páginas de ajustes.
            if (e.Key == Key.Escape && !e.Handled && AtenderEscapeDeLasPaginas())
            {
                e.Handled = true;
                return;
            }
            // The remaining shortcuts apply only with an event loaded and the main root visible.
            if (_evento is null || Raiz.Visibility != Visibility.Visible)
            {
                return;
            }
            if (PantallaPin.Visibility == Visibility.Visible)
            {
                AtenderTeclaDelPin(e);
                return;
            }
            // While configuration, an overlay or the help layer is open, keys are left to those
            // controls.
            if (EnConfiguracion
                || Superposicion.Visibility == Visibility.Visible || CapaDeAyuda.Visibility == Visibility.Visible)
            {
                return;
            }
            if (AtenderTeclaDeCabina(e))
            {
                return;
            }
            // F11 locks when not in fullscreen. In fullscreen, F11 or Escape asks for the PIN to
            // unlock.
            if (e.Key == Key.F11 && !_pantallaCompleta)
            {
                Bloquear();
            }
            else if (e.Key == Key.Escape || e.Key == Key.F11)
            {
                // Sin bloquear no sale el PIN.
                if (_pantallaCompleta)
                {
                    PedirPin(Desbloquear);
                }
            }
        }

        /// <summary>
        /// Escape cierra lo que esté abierto en las páginas de ajustes.
        /// Devuelve true si lo ha atendido.
        /// </summary>
        private bool AtenderEscapeDeLasPaginas()
        {
            // Lo más alto primero. Con el PIN, la ayuda o un diálogo abiertos, este atajo no hace nada.
            if (BotonDeAyuda.CerrarLaAbierta())
            {
                return true;
            }
            if (AiEffectPage.CloseOpenCreator())
            {
                return true;
            }
            if (PantallaPin.Visibility == Visibility.Visible || CapaDeAyuda.Visibility == Visibility.Visible)
            {
                return false;
            }
            if (_vistaDeEventos.CapaDeDialogo.Visibility == Visibility.Visible)
            {
                return false;
            }
            // Only the topmost open layer gets Escape: the template editor in the overlay, then
            // general settings, then the configuration pages. Each one reports whether it used the
            // key.
            if (Superposicion.Visibility == Visibility.Visible)
            {
                return Superposicion.Content is EditorDePlantillas editor && editor.AtenderEscape();
            }
            if (CapaDeAjustes.Visibility == Visibility.Visible)
            {
                return CapaDeAjustes.Content is PanelDeAjustesGenerales ajustes && ajustes.AtenderEscape();
            }
            return Configuracion.Visibility == Visibility.Visible && Configuracion.AtenderEscape();
        }

        private void AtenderTeclaDelPin(KeyEventArgs e)
        {
            // While an input method editor is active, the real key arrives in ImeProcessedKey.
            var tecla = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            // The top-row and numeric-pad digits both map to 0–9; for example, NumPad7 minus
            // NumPad0 gives 7. Any other key gives −1.
            var digito = tecla switch
            {
                >= Key.D0 and <= Key.D9 => (int)tecla - (int)Key.D0,
                >= Key.NumPad0 and <= Key.NumPad9 => (int)tecla - (int)Key.NumPad0,
                _ => -1
            };
            if (digito >= 0)
            {
                AnadirDigito(digito.ToString());
            }
            else if (tecla == Key.Back)
            {
                BorrarDigito();
            }
            else if (tecla == Key.Escape)
            {
                CerrarPin();
            }
            else
            {
                // Keys the pad does not use stay unhandled, so they can reach other handlers.
                return;
            }
            e.Handled = true;
        }

        /// <summary>Atajos de mando de cabina: control remoto o teclado. Falso si no aplica.</summary>
        private bool AtenderTeclaDeCabina(KeyEventArgs e)
        {
            // While a dialog is on screen, booth shortcuts are ignored and the dialog keeps its
            // keys.
            if (PantallaTexto.Visibility == Visibility.Visible)
            {
                return false;
            }
            // These keys, which may come from a remote, start a session.
            if (e.Key is Key.Space or Key.PageUp or Key.PageDown or Key.S or Key.F13)
            {
                // Solo se arranca desde la pantalla de inicio.
                if (PantallaInicio.Visibility != Visibility.Visible)
                {
                    return false;
                }
                e.Handled = true;
                ArrancarSesionAsync();
                return true;
            }
            if (e.Key != Key.Escape)
            {
                return false;
            }
            // Escape cancels a capture only while the cancel button is enabled, or when that
            // button does not exist.
            if (PantallaCaptura.Visibility == Visibility.Visible && (_botonAspa?.IsEnabled ?? true))
            {
                e.Handled = true;
                AlCancelarSesion(this, new RoutedEventArgs());
                return true;
            }
            // On the share screen, Escape returns to the start screen.
            if (PantallaCompartir.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                VolverAInicio();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows a yes/no dialog and returns a task that completes with the answer. If a
        /// confirmation is already on screen, the new question is queued without a duplicate and
        /// the call returns false at once. The queued copy is shown later with a cancel button and
        /// the default cancel text.
        /// </summary>
        public Task<bool> ConfirmarAsync(string titulo, string pregunta, string? textoDeAceptar = null, bool conCancelar = true, string? textoDeCancelar = null, bool peligro = false)
        {
            textoDeAceptar ??= TorvoTec.App.Idiomas.Textos.T("Ui_Aceptar");
            // Los pendientes se guardan y se sacan solos al acabar.
            _respuestaDeTexto?.TrySetResult(null);
            _respuestaDeTexto = null;
            if (_respuestaDeConfirmacion is not null && PantallaTexto.Visibility == Visibility.Visible)
            {
                // La misma pregunta no se apila dos veces.
                if (PreguntaTexto.Text != pregunta && !_avisosEnEspera.Any(a => a.Pregunta == pregunta))
                {
                    _avisosEnEspera.Enqueue((titulo, pregunta, textoDeAceptar, peligro));
                }
                return Task.FromResult(false);
            }
            // RunContinuationsAsynchronously keeps awaiting code from running inside TrySetResult,
            // which is called from CerrarTexto in the middle of updating the dialog state.
            _respuestaDeConfirmacion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            TituloTexto.Text = titulo;
            PreguntaTexto.Text = pregunta;
            // Sin campo de texto.
            EntradaTexto.Visibility = Visibility.Collapsed;
            BotonAceptarTexto.Content = textoDeAceptar;
            // Para lo peligroso, otro estilo: hay que ver de un vistazo que puede perder algo.
            BotonAceptarTexto.Style = (Style)FindResource(peligro ? "BotonPeligro" : "BotonPrimario");
            BotonCancelarTexto.Content = textoDeCancelar ?? TorvoTec.App.Idiomas.Textos.T("Ui_Cancelar");
            BotonCancelarTexto.Visibility = conCancelar ? Visibility.Visible : Visibility.Collapsed;
            PantallaTexto.Visibility = Visibility.Visible;
            (peligro && conCancelar ? BotonCancelarTexto : BotonAceptarTexto).Focus();
            return _respuestaDeConfirmacion.Task;
        }

        /// <summary>Pide un texto en la cabina. Devuelve null si se cancela o no se escribe nada.</summary>
        public Task<string?> PedirTextoAsync(string titulo, string pregunta, string valorInicial = "")
        {
            // A new text request takes over the overlay. It settles any pending text answer with
            // null and any pending confirmation with false, so no earlier caller is left waiting.
            _respuestaDeTexto?.TrySetResult(null);
            _respuestaDeTexto = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _respuestaDeConfirmacion?.TrySetResult(false);
            _respuestaDeConfirmacion = null;

            TituloTexto.Text = titulo;
            PreguntaTexto.Text = pregunta;
            EntradaTexto.Text = valorInicial;
            EntradaTexto.Visibility = Visibility.Visible;
            BotonAceptarTexto.Content = TorvoTec.App.Idiomas.Textos.T("Ui_Aceptar");
            BotonAceptarTexto.Style = (Style)FindResource("BotonPrimario");
            BotonCancelarTexto.Content = TorvoTec.App.Idiomas.Textos.T("Ui_Cancelar");
            BotonCancelarTexto.Visibility = Visibility.Visible;
            PantallaTexto.Visibility = Visibility.Visible;
            EntradaTexto.Focus();
            EntradaTexto.SelectAll();
            return _respuestaDeTexto.Task;
        }

        /// <summary>Olvida los avisos en espera y cierra el que hubiera; sin respuestas, que nadie las espera.</summary>
        private void CerrarLaPreguntaQueHubiera()
        {
            // The queue is cleared even when no dialog is showing.
            _avisosEnEspera.Clear();
            if (PantallaTexto.Visibility != Visibility.Visible)
            {
                return;
            }
            PantallaTexto.Visibility = Visibility.Collapsed;
            _respuestaDeConfirmacion?.TrySetResult(false);
            _respuestaDeConfirmacion = null;
            _respuestaDeTexto?.TrySetResult(null);
            _respuestaDeTexto = null;
        }

        /// <summary>
        /// For a confirmation, any non-null answer means accepted. Accept passes the entry's text,
        /// which is never null even when the field is hidden, and cancel passes null. After
        /// settling, the next queued question is shown. For text, blank input becomes null and
        /// anything else is trimmed.
        /// </summary>
        private void CerrarTexto(string? respuesta)
        {
            PantallaTexto.Visibility = Visibility.Collapsed;
            if (_respuestaDeConfirmacion is not null)
            {
                var espera = _respuestaDeConfirmacion;
                _respuestaDeConfirmacion = null;
                espera.TrySetResult(respuesta is not null);
                if (_avisosEnEspera.TryDequeue(out var siguiente))
                {
                    _ = ConfirmarAsync(siguiente.Titulo, siguiente.Pregunta, siguiente.Aceptar, true, null, siguiente.Peligro);
                }
                return;
            }
            var espera2 = _respuestaDeTexto;
            _respuestaDeTexto = null;
            espera2?.TrySetResult(string.IsNullOrWhiteSpace(respuesta) ? null : respuesta.Trim());
        }

        private void AlAceptarTexto(object sender, RoutedEventArgs e)
        {
            CerrarTexto(EntradaTexto.Text);
        }

        private void AlCancelarTexto(object sender, RoutedEventArgs e)
        {
            CerrarTexto(null);
        }

        private void AlSeguirTexto(object sender, RoutedEventArgs e)
        {
            // The flag is set before closing. The dialog then resolves as false, and
            // ConfirmarOSeguirAsync turns that into null.
            _eligioSeguir = true;
            CerrarTexto(null);
        }

        /// <summary>
        /// Un aviso con tres salidas: aceptar, no y seguir.
        /// Devuelve null si se elige seguir o ya había otra pregunta en pantalla; si no, si se aceptó.
        /// </summary>
        public async Task<bool?> ConfirmarOSeguirAsync(string titulo, string pregunta, string textoDeAceptar, string textoDeNo)
        {
            // Con otra pregunta en pantalla no se pregunta nada.
            if (_respuestaDeConfirmacion is not null && PantallaTexto.Visibility == Visibility.Visible)
            {
                return null;
            }
            _eligioSeguir = false;
            var pregunta2 = ConfirmarAsync(titulo, pregunta, textoDeAceptar, true, textoDeNo);
            if (PantallaTexto.Visibility == Visibility.Visible)
            {
                BotonSeguirTexto.Visibility = Visibility.Visible;
            }
            var acepta = await pregunta2;
            BotonSeguirTexto.Visibility = Visibility.Collapsed;
            return _eligioSeguir ? null : acepta;
        }

        private void AlTeclearTexto(object sender, KeyEventArgs e)
        {
            // Enter accepts with the typed text and Escape cancels, the same as the two buttons.
            if (e.Key == Key.Enter)
            {
                CerrarTexto(EntradaTexto.Text);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CerrarTexto(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the session-entry card for the chosen capture mode; any unlisted mode uses the
        /// photo icon and text. The card fades in over 200 ms and settles its scale from 0.94 to 1
        /// in 320 ms. A spinner turning every 1.1 s and a sheen sliding from −96 to 240 every 1.2 s
        /// repeat with no end. _entrandoEnSesion is set first, so it is already true when
        /// ActualizarBotonFlotante runs at the end.
        /// </summary>
        private void EnsenarLaEntradaDeSesion(ModoCaptura modo)
        {
            _entrandoEnSesion = true;
            IconoDeEntrada.Kind = modo switch
            {
                ModoCaptura.Gif => Material.Icons.MaterialIconKind.Infinity,
                ModoCaptura.Boomerang => Material.Icons.MaterialIconKind.AllInclusive,
                ModoCaptura.Video => Material.Icons.MaterialIconKind.VideoVintage,
                ModoCaptura.Sticker => Material.Icons.MaterialIconKind.StickerEmoji,
                ModoCaptura.Caricatura => Material.Icons.MaterialIconKind.FileGifBox,
                ModoCaptura.AiPhoto => Material.Icons.MaterialIconKind.FaceManProfile,
                _ => Material.Icons.MaterialIconKind.CameraOutline,
            };
            TituloDeEntrada.Text = Textos.T("Cab_Entrada_Titulo");
            MensajeDeEntrada.Text = Textos.T(modo switch
            {
                ModoCaptura.Foto => "Cab_Entrada_Foto",
                ModoCaptura.Gif => "Cab_Entrada_Gif",
                ModoCaptura.Boomerang => "Cab_Entrada_Boomerang",
                ModoCaptura.Video => "Cab_Entrada_Video",
                ModoCaptura.Sticker => "Cab_Entrada_Sticker",
                ModoCaptura.Caricatura => "Cab_Entrada_Caricatura",
                ModoCaptura.AiPhoto => "Cab_Entrada_FotoIa",
                _ => "Cab_Entrada_Foto",
            });
            EntradaDeSesion.Visibility = Visibility.Visible;
            // Desvanecido + brillo que recorre la miniatura.
            EntradaDeSesion.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(200)));
            // Se posa rápido, sin rebote.
            var posarse = new System.Windows.Media.Animation.DoubleAnimation(0.94, 1.0, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                },
            };
            EscalaDeEntradaSesion.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, posarse);
            EscalaDeEntradaSesion.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, posarse);
            GiroDeEntrada.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0.0, 360.0, TimeSpan.FromSeconds(1.1))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                });
            DesplazamientoDeEntrada.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(-96.0, 240.0, TimeSpan.FromSeconds(1.2))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    EasingFunction = new System.Windows.Media.Animation.SineEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut,
                    },
                });
            ActualizarBotonFlotante();
        }
    }
}
