using System.IO;
using System.Windows;
using System.Windows.Input;
using TorvoTec.App.Idiomas;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina : Window, TorvoTec.RedLocal.IControlRemotoDeCabina
{
    /// <summary>
    /// Keeps the entry screen up for at least DuracionMinimaDeLaEntrada: if 300 ms have passed, it
    /// waits the other 600 ms.
    /// </summary>
    private async Task QuitarLaEntradaDeSesionAsync(System.Diagnostics.Stopwatch desde)
    {
        if (!_entrandoEnSesion) return;
        var falta = DuracionMinimaDeLaEntrada - desde.Elapsed;
        if (falta > TimeSpan.Zero) await Task.Delay(falta);
        // Si la cámara llegó antes y ya estás en la captura, la pantalla ya apareció.
        if (!_entrandoEnSesion) return;
        // The capture fades in underneath while the entry fades out above it.
        AnimarLaEntradaDeLaCaptura();
        var desvanecerse = new System.Windows.Media.Animation.DoubleAnimation(1,
            0, TimeSpan.FromMilliseconds(280)) { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
        desvanecerse.Completed += (_, _) => QuitarLaEntradaDeSesion();
        EntradaDeSesion.BeginAnimation(OpacityProperty, desvanecerse);
    }

    private void QuitarLaEntradaDeSesion()
    {
        // Can be reached twice (fade completed and other paths); only the first call does the
        // work.
        if (!_entrandoEnSesion) return;
        _entrandoEnSesion = false;
        // Passing null removes each running animation so the held values are released.
        GiroDeEntrada.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        DesplazamientoDeEntrada.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
        EntradaDeSesion.BeginAnimation(OpacityProperty, null);
        EntradaDeSesion.Visibility = Visibility.Hidden;
        ActualizarBotonFlotante();
    }

    /// <summary>La captura está debajo (siempre montada, sin nadie delante)
    /// y entra despacio: el telón que baja dejaría ver la de antes, que ya
    /// es la última foto.</summary>
    private void AnimarLaEntradaDeLaCaptura()
    {
        var ritmo = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        var duracion = TimeSpan.FromMilliseconds(260);
        PantallaCaptura.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, duracion)
        { EasingFunction = ritmo });
        EscalaDeCaptura.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1.045, 1, duracion) { EasingFunction = ritmo });
        EscalaDeCaptura.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1.045, 1, duracion) { EasingFunction = ritmo });
    }

    private void Mostrar(UIElement pantalla)
    {
        foreach (var p in new UIElement[] { PantallaInicio, PantallaCaptura, PantallaCompartir, PantallaGaleria, PantallaPin })
            p.Visibility = p == pantalla ? Visibility.Visible : Visibility.Hidden;
        // Logs only real screen changes; repeated calls for the same screen write nothing.
        if (!ReferenceEquals(_ultimaPantallaApuntada, pantalla))
        {
            _ultimaPantallaApuntada = pantalla;
            TorvoTec.Camera.RegistroEnDisco.Anotar("pantalla", PantallaVisible());
        }
        // Runs after the visibilities are set, because it reads them to decide about the camera.
        ActualizarElInicioSegunLaCamara();
        ActualizarBotonFlotante();
    }

    /// <summary>Dibuja dentro de la pantalla los segundos que quedan de la toma.</summary>
    private void EnsenarLaGrabacion(Media.GrabadorDeVistaEnVivo grabador,
        TimeSpan duracion)
        => Dispatcher.Invoke(() =>
        {
            _grabador = grabador;
            _duracionDeLaToma = duracion;
            // The timer is created once and reused, so its Tick handler is never added twice.
            if (_relojDeGrabacion == null)
            {
                _relojDeGrabacion = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(200) };
                _relojDeGrabacion.Tick += (_, _) => PintarLaGrabacion();
            }
            // Paints at once so the countdown does not appear 200 ms late.
            PintarLaGrabacion();
            PanelGrabacion.Visibility = Visibility.Visible;
            _relojDeGrabacion.Start();
        });

    private void QuitarLaGrabacion()
    {
        Dispatcher.Invoke(() =>
        {
            _relojDeGrabacion?.Stop();
            _grabador = null;
            PanelGrabacion.Visibility = Visibility.Hidden;
        });
    }

    private void PintarLaGrabacion()
    {
        var grabador = _grabador;
        if (grabador is null) return;
        // Recorded time is capped at the take length. With 30 s and 12.3 s recorded, 17.7 s remain
        // and Ceiling shows 18.
        var hecho = grabador.Grabado < _duracionDeLaToma ? grabador.Grabado : _duracionDeLaToma;
        var segundos = Math.Max(0,
            (int)Math.Ceiling((_duracionDeLaToma - hecho).TotalSeconds));
        TextoEstadoGrabacion.Text = Textos.T("Cab_Grabando");
        TextoTiempoGrabacion.Text = $"{segundos} {Textos.T("Ui_Seg")}";
    }

    /// <summary>El ensayo de grabación: se ve tal cual la grabará la cámara,
    /// medio minuto, para ajustarla, y después se borra solo.</summary>
    internal void MostrarMuestraDeGrabacion()
    {
        Mostrar(PantallaCaptura);
        var grabador = new Media.GrabadorDeVistaEnVivo();
        grabador.TomarAsync(TimeSpan.FromSeconds(30),
                CancellationToken.None)
            .ContinueWith(t =>
            {
                // Only a completed take has a result to dispose; a faulted or cancelled one has
                // none.
                if (t.IsCompletedSuccessfully) t.Result.Dispose();
                // The continuation runs on the default scheduler, so the cleanup goes back to the
                // window's thread.
                Dispatcher.BeginInvoke(QuitarLaGrabacion);
            }, TaskScheduler.Default);
        EnsenarLaGrabacion(grabador, TimeSpan.FromSeconds(30));
    }

    /// <summary>Pone o quita la imagen de "Sonríe" sobre la captura. Mientras
    /// está puesta, la vista en vivo de la captura se queda congelada.</summary>
    private void MostrarSayCheese(bool mostrar)
    {
        try
        {
            // The flag follows the loaded image, not the request: if the image fails to load, the
            // view does not freeze.
            var imagen = mostrar && _evento != null
                ? Cargar(_evento.Pantallas.Captura.ImagenSayCheese)
                : null;
            _vistaCongelada = imagen != null;
            ImagenSayCheese.Source = imagen;
            // Any value other than "estirar" or "ajustar", null included, gives UniformToFill.
            ImagenSayCheese.Stretch = _evento?.Pantallas.Captura.AjusteSayCheese switch
            {
                "estirar" => System.Windows.Media.Stretch.Fill,
                "ajustar" => System.Windows.Media.Stretch.Uniform,
                _ => System.Windows.Media.Stretch.UniformToFill,
            };
            CajaSayCheese.Visibility = imagen == null ? Visibility.Hidden : Visibility.Visible;
        }
        catch (Exception)
        {
            // After a failure the view is unfrozen so the live view cannot stay stuck behind a
            // hidden image.
            _vistaCongelada = false;
            CajaSayCheese.Visibility = Visibility.Hidden;
        }
    }

    private void AlRecibirFotograma(byte[] jpeg)
    {
        // The last frame is kept even while the view is frozen.
        _ultimoFotograma = jpeg;
        if (_vistaCongelada) { Pintar(jpeg); return; }
        var chroma = _cromaEnVivo;
        if (chroma == null || !chroma.HayAlgoQueProcesar) { Pintar(jpeg); return; }
        // A frame the chroma cannot take now is dropped; the next one takes its place.
        if (chroma.Puede) chroma.Encolar(jpeg, Pintar);
    }

    private void Pintar(byte[] jpeg)
    {
        var imagen = Cargar(jpeg);
        if (imagen == null) return;
        // Only the newest frame is kept; frames that arrive before the dispatcher runs replace it.
        Interlocked.Exchange(ref _fotogramaPendiente, imagen);
        // At most one paint request is queued at a time.
        if (Interlocked.Exchange(ref _pintadoPedido, 1) == 1) return;

        // Después de lo que esté pintándose ya (un movimiento del dardo, otra
        // imagen), pero sin esperar a los procesos que también usan este
        // escritorio: pintar y procesar no han de frenarse entre sí.
        Dispatcher.InvokeAsync(PintarElPendiente,
            System.Windows.Threading.DispatcherPriority.Render);
    }

    private void PintarElPendiente()
    {
        // The request flag is cleared before the frame is taken, so a frame that arrives in
        // between schedules a new pass instead of being left unpainted.
        _pintadoPedido = 0;
        var imagen = Interlocked.Exchange(ref _fotogramaPendiente, null);
        if (imagen is null) return;
        if (_evento is null || Raiz.Visibility != Visibility.Visible) return;

        // Sólo se pinta en la pantalla que se está viendo: la captura o el
        // inicio con su vista en vivo.
        var enCaptura = PantallaCaptura.Visibility == Visibility.Visible;
        var enInicio = PantallaInicio.Visibility == Visibility.Visible
                       && CapaDeVistaEnVivoDeInicio.Visibility == Visibility.Visible;
        if (!enCaptura && !enInicio) return;

        // Con la vista congelada por el "Sonríe" no se pinta la captura.
        if (enCaptura && _vistaCongelada) return;

        var viendo = enCaptura ? VistaEnVivo : VistaEnVivoDeInicio;
        viendo.Source = imagen;
        var pantalla = _evento.Pantallas.Captura;
        // The transform is rebuilt only when the mirror or rotation setting changes.
        var clave = (pantalla.CapturaEnEspejo, pantalla.RotacionVistaEnVivo);
        if (_giroDeVista == null || _claveDelGiroDeVista != clave)
        {
            // La vista se refleja y se gira como pide la pantalla de captura,
            // con su resultado guardado para no fabricar un objeto nuevo con
            // cada fotograma.
            var giro = new System.Windows.Media.TransformGroup();
            giro.Children.Add(new System.Windows.Media.ScaleTransform(
                pantalla.CapturaEnEspejo ? -1 : 1, 1));
            giro.Children.Add(new System.Windows.Media.RotateTransform(
                pantalla.RotacionVistaEnVivo));
            // Frozen, it can be shared by both views without being changed.
            giro.Freeze();
            _giroDeVista = giro;
            _claveDelGiroDeVista = clave;
        }
        // Reassigning the same transform would trigger a new layout for no change.
        if (!ReferenceEquals(viendo.LayoutTransform, _giroDeVista))
            viendo.LayoutTransform = _giroDeVista;
    }

    private async Task PararLaVistaEnVivoAsync()
    {
        // Se da por parada ya: si no, el próximo paso del telón volvería a
        // ordenar el arranque y la cámara se encendería sin haber salido de
        // esta pantalla que se cierra.
        _vistaDeInicioPedida = false;
        await _camara.PararVistaEnVivoAsync();
        ActualizarElInicioSegunLaCamara();
    }

    /// <summary>Las capas grandes del diseño del inicio se atenúan mientras
    /// se ve la cámara en vivo detrás de ellas.</summary>
    private void AplicarLaTransparenciaDelDiseno(bool conVistaEnVivo)
    {
        if (_evento is null) return;
        var (w, h) = PintorDePantalla.Medidas(_evento.Pantallas.Inicio);
        foreach (var capa in CapasInicio.Children.OfType<System.Windows.FrameworkElement>())
        {
            if (capa.Tag is not Core.Modelo.Capa meta) continue;
            // Only layers at least ParteDeUnaCapaGrande of the screen in both width and height are
            // dimmed.
            if (meta.Ancho < w * ParteDeUnaCapaGrande
                || meta.Alto < h * ParteDeUnaCapaGrande) continue;
            capa.Opacity = conVistaEnVivo ? 0.2 : 1;
        }
    }

    private void AlSoltarseLaVistaEnVivo()
    {
        _vistaDeInicioPedida = false;
        ActualizarElInicioSegunLaCamara();
    }

    /// <summary>El mismo filtro verde que en la captura, sobre la vista en
    /// vivo que se mira desde "Sonríe para la foto" antes de retratarse.</summary>
    private void ArrancarElFiltroDelInicio(Core.Modelo.Evento evento)
    {
        // The home screen starts the chroma only if none exists, and marks it as its own; a chroma
        // already running from capture is neither updated nor stopped here.
        if (_cromaEnVivo == null)
        {
            _cromaEnVivo = new CromaEnVivo(evento.Efectos.PantallaVerde, null,
                evento.Pantallas.Captura.CapturaEnEspejo,
                evento.Pantallas.Captura.RotacionVistaEnVivo);
            _filtroDelInicio = true;
        }
        if (_filtroDelInicio)
            _cromaEnVivo.ActualizarEfectos(evento.Efectos);
    }

    private void PararElFiltroDelInicio()
    {
        if (!_filtroDelInicio) return;
        _filtroDelInicio = false;
        PararElCromaEnVivo();
    }

    /// <summary>Se llama cada vez que cambia algo que influye: una pantalla
    /// abierta, el inicio reconstruido o el estado de la cámara. Se mira
    /// SIEMPRE el estado actual: una cámara que ya estaba encendida no
    /// dispara ningún aviso, y sin esto la vista se quedaría en negro.</summary>
    private void ActualizarElInicioSegunLaCamara()
    {
        var mandaElInicio = _evento != null && Raiz.Visibility == Visibility.Visible
                            && PantallaInicio.Visibility == Visibility.Visible;
        if (!mandaElInicio)
        {
            // Mientras manda otra pantalla no corre ninguna cámara: cada
            // regreso al inicio vuelve a pedirla
            // (IniciarVistaEnVivoAsync) y no debe encontrarse la bandera
            // todavía marcada de la vez anterior.
            _vistaDeInicioPedida = false;
            PararElFiltroDelInicio();
            CapaDeVistaEnVivoDeInicio.Visibility = Visibility.Hidden;
            AplicarLaTransparenciaDelDiseno(false);
            InicioSinCamara.Visibility = Visibility.Hidden;
            return;
        }
        var estado = _estadoDeLaCamara;
        if (estado?.Conectada == true)
        {
            InicioSinCamara.Visibility = Visibility.Hidden;
            // Con la cámara conectada se ve la vista en vivo detrás del
            // diseño, que se atenúa.
            CapaDeVistaEnVivoDeInicio.Visibility = Visibility.Visible;
            AplicarLaTransparenciaDelDiseno(true);
            if (_evento is not null) ArrancarElFiltroDelInicio(_evento);
            // The flag keeps repeated calls from ordering the start again; the start is not
            // awaited.
            if (!_vistaDeInicioPedida)
            {
                _vistaDeInicioPedida = true;
                _ = _camara.IniciarVistaEnVivoAsync();
            }
            return;
        }
        // Clearing the flag when the camera is missing makes a reconnection request the live view
        // again.
        _vistaDeInicioPedida = false;
        PararElFiltroDelInicio();
        CapaDeVistaEnVivoDeInicio.Visibility = Visibility.Hidden;
        VistaEnVivoDeInicio.Source = null;
        AplicarLaTransparenciaDelDiseno(false);
        InicioSinCamara.Mostrar(estado,
           Controles.EstadoDeVista.Apagada);
    }

    private void MostrarProblema(string texto) => Mensaje(texto, esProblema: true);
    private void MostrarAviso(string texto) => Mensaje(texto, esProblema: false);

    /// <summary>Lo que cuenta la cámara por su cuenta (enfoque…): se anota en
    /// el registro y, si es del enfoque, se avisa en la captura.</summary>
    private void AlContarLaCamara(string texto)
    {
        _ultimoAvisoDeCamara = texto;
        // Lo del enfoque explica por qué no se sacó la foto, y esa explicación
        // pertenece a la pantalla de espera de la captura: se muestra ahí.
        if (texto.StartsWith("[enfoque]", StringComparison.Ordinal))
        {
            // Invoke runs the notice on the window's thread and waits for it.
            Dispatcher.Invoke(MostrarAvisoDeEnfoque);
            TorvoTec.Camera.RegistroEnDisco.Anotar("cabina", texto);
            return;
        }
        TorvoTec.Camera.RegistroEnDisco.Anotar("camara", texto);
    }

    /// <summary>La pantalla de espera de siempre ("sacando la foto", líneas,
    /// estados de la cámara…): se queda hasta que lo manda
    /// <see cref="MostrarElAvisoDeLaCaptura"/> o se cierra la captura.</summary>
    private void MostrarElTrabajoDeLaFoto(string texto)
    {
        if (PantallaCaptura.Visibility != Visibility.Visible) return;
        AvisoCaptura.Text = texto;
        PuntosDeEspera(true);
        CajaAvisoCaptura.Visibility = Visibility.Visible;
    }

    private void MostrarElSplashDeLaFoto(string texto)
    {
        if (PantallaCaptura.Visibility != Visibility.Visible) return;
        // With the artist wait, the capture keeps the plain waiting box instead of the splash.
        if (EsperaConArtista) { MostrarElTrabajoDeLaFoto(texto); return; }
        CajaAvisoCaptura.Visibility = Visibility.Hidden;
        MostrarElSplash(true, texto);
    }

    private void MostrarAvisoDeEnfoque()
    {
        if (_evento is null || PantallaCaptura.Visibility != Visibility.Visible) return;
        // Se quita el "Sonríe" para que detrás del aviso se vea la vista en vivo.
        MostrarSayCheese(false);
        AvisoCaptura.Text = _evento.Textos.ErrorDeEnfoque;
        PuntosDeEspera(false);
        CajaAvisoCaptura.Visibility = Visibility.Visible;
    }

    /// <summary>Una muestra del splash de procesado, con o sin el aviso de
    /// la IA.</summary>
    internal void MostrarSplashDeMuestra(bool ai = false)
    {
        MostrarElSplash(true, ai ? Textos.T("Cab_Splash_Ia") : null);
        if (ai) ShowAiMagicInSplash(true);
    }

    private void ShowAiMagicInSplash(bool on)
    {
        // The ring and the step message are hidden while the AI animation is playing.
        AnilloDelSplash.Visibility = MensajeDelSplash.Visibility = on ? Visibility.Hidden : Visibility.Visible;
        if (on)
            MagiaDelSplash.Start();
        else
            MagiaDelSplash.Stop();
    }

    /// <param name="titulo">El estado que ponga este paso ("Recortando el
    /// fondo con IA…"); sin él, el de siempre ("Procesando el resultado…").</param>
    private void MostrarElSplash(bool visible, string? titulo = null)
    {
        // Hiding always removes the artist wait first; showing with the artist diverts there and
        // leaves the splash alone.
        if (!visible) QuitarLaEsperaDelArtista();
        else if (EsperaConArtista) { MostrarLaEsperaDelArtista(titulo); return; }
        var estaVisible = SplashDeProcesado.Visibility == Visibility.Visible;
        if (visible && estaVisible)
        {
            // El splash sigue siendo el mismo: sólo se cambia el título,
            // con un brinquito corto, y sigue el reloj de pasos.
            if (titulo != null && titulo != TituloDelSplash.Text) CambiarElEstadoDelSplash(titulo);
            return;
        }
        if (!visible && !estaVisible) return;

        // Any step timer is stopped on both show and hide, so two timers never advance the steps.
        _relojDelSplash?.Parar();
        _relojDelSplash = null;
        if (!visible)
        {
            ShowAiMagicInSplash(false);
            CapaDeCaptura.Effect = null;
            GiroDelArco.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            DesplazamientoDeLaBarra.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            IconoDelSplash.BeginAnimation(OpacityProperty, null);
            SplashDeProcesado.BeginAnimation(OpacityProperty, null);
            SplashDeProcesado.Visibility = Visibility.Hidden;
            return;
        }

        CapaDeCaptura.Effect = new System.Windows.Media.Effects.BlurEffect
        { Radius = 26, KernelType = System.Windows.Media.Effects.KernelType.Gaussian, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
        // Every fresh showing starts again from the first step.
        _pasoDelSplash = 0;
        TituloDelSplash.Text = titulo ?? Textos.T("Cab_Splash_Titulo");
        MensajeDelSplash.Text = Textos.T(PasosDelSplash[0]);
        SplashDeProcesado.Visibility = Visibility.Visible;

        var entrar = TimeSpan.FromMilliseconds(220);
        SplashDeProcesado.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, entrar));
        // One animation drives both X and Y, so the splash grows evenly; BackEase overshoots
        // slightly before settling at 1.
        System.Windows.Media.Animation.DoubleAnimation animacion = new(0.92, 1,
            TimeSpan.FromMilliseconds(300))
        { EasingFunction = new System.Windows.Media.Animation.BackEase { Amplitude = 0.35,
                  EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        EscalaDelSplash.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, animacion);
        EscalaDelSplash.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, animacion);

        GiroDelArco.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.1))
            { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        DesplazamientoDeLaBarra.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
            new System.Windows.Media.Animation.DoubleAnimation(-110, 280, TimeSpan.FromMilliseconds(1400))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut,
                },
            });
        IconoDelSplash.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, 0.5, TimeSpan.FromSeconds(SegundosDelLatidoDelSplash))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut,
                },
            });

        _relojDelSplash = new DispatcherTimerLigero(TimeSpan.FromSeconds(SegundosPorPaso), () =>
        {
            // The steps stop advancing at the last one and stay there.
            if (_pasoDelSplash < PasosDelSplash.Length - 1) _pasoDelSplash++;
            MensajeDelSplash.Text = Textos.T(PasosDelSplash[_pasoDelSplash]);
            return false;
        });
    }

    /// <summary>Cambia el estado del splash sin reiniciar nada (el reloj de
    /// pasos sigue por donde iba), con un brinquito corto del título.</summary>
    private void CambiarElEstadoDelSplash(string titulo)
    {
        TituloDelSplash.Text = titulo;
        TituloDelSplash.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
    }

    private void PuntosDeEspera(bool visibles)
        => IconoAvisoCaptura.Visibility = visibles ? Visibility.Visible : Visibility.Hidden;

    private void Mensaje(string texto, bool esProblema)
        => Dispatcher.Invoke(() =>
        {
            TorvoTec.Camera.RegistroEnDisco.Anotar("cabina", texto);
            if (esProblema)
                _ = AvisarAsync(texto); // ventana de aviso con botón
            else
            {
                // Los avisos se muestran abajo, en gris, y desaparecen solos
                // a los cinco segundos.
                _relojDelMensaje?.Parar();
                TextoProblema.Text = texto;
                PieDelMensaje.Visibility = Visibility.Hidden;
                CajaProblema.Background =
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(0xD9, 0x29, 0x2B, 0x2C));
                CajaProblema.Visibility = Visibility.Visible;
                _relojDelMensaje = new DispatcherTimerLigero(TimeSpan.FromSeconds(5), () =>
                {
                    CajaProblema.Visibility = Visibility.Hidden;
                    return true;
                });
            }
        });

    /// <summary>Aviso con ventana propia y un botón para aceptarlo.</summary>
    public Task AvisarAsync(string texto)
        => ConfirmarAsync(Textos.T("Cab_Aviso"), texto, Textos.T("Ui_Aceptar"), false);

    private void AlCerrarMensaje(object sender, MouseButtonEventArgs e)
    {
        CajaProblema.Visibility = Visibility.Hidden;
        // Handled so the click does not reach what lies under the message.
        e.Handled = true;
    }

    private static System.Windows.Media.Brush Pincel(string? color, System.Windows.Media.Brush porDefecto)
        => PintorDePantalla.Pincel(color, porDefecto);

    /// <summary>Carga una imagen de archivo, con el ancho máximo que se pida.</summary>
    private static System.Windows.Media.Imaging.BitmapImage? Cargar(string ruta, int anchoMaximo = 0)
        => PintorDePantalla.Cargar(ruta, anchoMaximo);

    /// <summary>Un fotograma de la cámara ya cargado (se suelta el flujo).</summary>
    private static System.Windows.Media.Imaging.BitmapImage? Cargar(byte[] datos)
    {
        try
        {
            var imagen = new System.Windows.Media.Imaging.BitmapImage();
            imagen.BeginInit();
            // OnLoad reads the whole stream in EndInit, so the stream is not needed afterwards.
            imagen.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            imagen.StreamSource = new MemoryStream(datos);
            imagen.EndInit();
            // Frozen, the image can be handed to the window's thread from whichever thread decoded
            // it.
            imagen.Freeze();
            return imagen;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException
            or ArgumentException or IOException or InvalidOperationException) { return null; }
    }
}
