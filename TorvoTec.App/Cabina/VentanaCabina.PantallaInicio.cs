using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;
using TorvoTec.RedLocal;

namespace TorvoTec.App.Cabina;

/// <summary>
/// La ventana donde la gente se hace las fotos: la pantalla de inicio y la sesión completa.
/// Toda la apariencia —colores, letras, tamaños, imágenes y lo que va encima— viene del evento
/// (un <see cref="PantallaBase"/> por momento); aquí solo vive el comportamiento.
/// </summary>
public partial class VentanaCabina : Window, IControlRemotoDeCabina
{
    // ------------------------------------------------------------------ inicio

    private void PrepararInicio()
    {
        // Without an event there is nothing to paint, so the start screen keeps whatever it showed
        // before.
        if (_evento == null) return;
        // Resets the retry counter so each preparation of the start screen starts fitting the copy
        // from zero.
        _copyFitRetries = 0;
        ActualizarLaImpresoraDelPanel();
        VigilarElPlanDelInicio();

        PintorDePantalla.Textos = _evento.Textos;

        // Orientation goes first because the measurements and the painting below read the screens
        // after it has been applied.
        ScreenOrientation.Apply(_evento.Pantallas, CurrentScreenOrientation(), PintorDePantalla.EsGenerada);
        var inicio = _evento.Pantallas.Inicio;
        (double llamadaAncho, double llamadaAlto) = PintorDePantalla.Medidas(_evento.Pantallas.Inicio);
        // The plan is read once here and the mode icons are synced with that same value.
        _planDelInicio = App.ModosPro;
        IconosDeModo.Sincronizar(_evento, llamadaAncho, llamadaAlto, _planDelInicio);
        RegistroEnDisco.Anotar("cabina",
            $"Inicio preparado: plan {(App.EsPro ? "Pro" : "gratuito")}, modos " +
            $"{string.Join(", ", ModosDisponibles)}.");
        var colores = _evento.Pantallas.Colores;
        Raiz.Background = Pincel(colores.Fondo, Brushes.Black);
        var textoSobreFondo = Pincel(colores.Secundario, Brushes.White);
        TituloInicio.Text = _evento.Nombre;
        TituloInicio.Foreground = textoSobreFondo;
        SubtituloInicio.Foreground = textoSobreFondo;
        FechaInicio.Foreground = textoSobreFondo;
        // A null date gives empty text and a collapsed line, so no blank row takes up space.
        FechaInicio.Text = _evento.Fecha?.ToString("D", CultureInfo.CurrentCulture) ?? string.Empty;
        FechaInicio.Visibility = _evento.Fecha == null ? Visibility.Collapsed : Visibility.Visible;

        // Con los iconos de modo a la vista son ellos los que guían: la llamada a empezar se oculta.
        bool proEnVivo = IconosDeModoALaVista;
        SubtituloInicio.Text = proEnVivo ? (TorvoTec.App.Idiomas.Textos.T("Cab_EligeQueHacer")) : (TorvoTec.App.Idiomas.Textos.T("Ui_Toca_La_Pantalla_Para_Empezar"));
        LlamadaInicio.Content = proEnVivo
            ? null // los iconos ya guían a la gente
            : PintorDePantalla.LlamadaAEmpezar(
                Pincel(colores.Primario, Brushes.Firebrick),
                Pincel(colores.TextoDeBoton, Brushes.White),
                LadoDeLlamadaAEmpezar);
        LlamadaInicio.Visibility = proEnVivo ? Visibility.Collapsed : Visibility.Visible;
        // With the icons in view the call content is null, so this returns without starting any
        // pulse.
        LatirLlamadaAEmpezar();

        // Con los iconos de modo a la vista el título se queda pegado arriba y el subtítulo se
        // arrima a él, para dejar el resto de la pantalla a los iconos.
        TextosInicio.VerticalAlignment = proEnVivo ? VerticalAlignment.Top : VerticalAlignment.Center;
        // The top gap applies only with the icons in view. Otherwise the texts are centred and the
        // top margin is 0.
        TextosInicio.Margin = new Thickness(60, proEnVivo ? HuecoDeArriba : 0, 60, 0);
        SubtituloInicio.Margin = new Thickness(0, proEnVivo ? 24 : 56, 0, 0);
        BordeDeCuentaDerecho.Stroke = BordeDeCuentaIzquierdo.Stroke = Pincel(colores.Primario, Brushes.White);
        TextoCuenta.Foreground = Pincel(_evento.Pantallas.Captura.ColorCuentaAtras, Brushes.White);

        PintorDePantalla.SincronizarBotones(_evento);

        // The three canvases are painted before their children are wired below. Swapping the order
        // would attach handlers to elements that painting then replaces.
        PintorDePantalla.Pintar(CapasInicio, inicio);
        PintorDePantalla.Pintar(CapasCaptura, _evento.Pantallas.Captura);
        PintorDePantalla.Pintar(CapasCompartir, _evento.Pantallas.Compartir);
        AjustarCopiaAlPanel();
        PrepararIconosDeModo();
        // Wiring the capture canvas is also what sets _botonAspa.
        PrepararBotonesDeCabina(CapasCaptura);
        PrepararBotonesDeCabina(CapasCompartir);
        PonerRotuloDeAlternar("GIF");

        // Si el lienzo de inicio ya trae capas propias a la vista (aparte de los iconos de modo y
        // del botón de galería), los textos de serie y la marca se quitan de en medio.
        bool hayTextos = inicio.Capas.Any(c => c.Visible && c is not CapaIconoDeModo && c is not CapaBotonDeGaleria);
        TextosInicio.Visibility = hayTextos ? Visibility.Collapsed : Visibility.Visible;
        // The brand always follows the texts: both are shown or both are hidden.
        MarcaInicio.Visibility = TextosInicio.Visibility;

        ActualizarElInicioSegunLaCamara();
    }

    /// <summary>
    /// Cuelga del cambio de plan global para repintar la pantalla de inicio cuando el plan cambia
    /// con la cabina delante. Solo con el inicio a la vista y sin sesión en curso; si no, el
    /// repintado lo hará el siguiente <see cref="PrepararInicio"/>.
    /// </summary>
    private void AlCambiarElPlan()
    {
        // Invoke runs on the window's thread and blocks the caller until the check and any repaint
        // finish, because both touch UI elements.
        Dispatcher.Invoke(() =>
        {
            // During a session, or with another screen in front, the repaint is left to the next
            // PrepararInicio.
            if (_evento == null || _sesionEnCurso != null || PantallaInicio.Visibility != Visibility.Visible) return;
            PrepararInicio();
        });
    }

    /// <summary>
    /// Hace latir la llamada a empezar mientras está a la vista.
    /// </summary>
    private void LatirLlamadaAEmpezar()
    {
        // A null or non-Grid call, as when the mode icons replace it, gets no pulse.
        if (LlamadaInicio.Content is not Grid llamada) return;
        // El primer hijo es el halo: su escala es lo que late.
        if (llamada.Children.Count == 0 ||
            llamada.Children[0] is not FrameworkElement halo ||
            halo.RenderTransform is not ScaleTransform escala) return;
        // The handler starts or stops the pulse whenever visibility changes. The direct call below
        // covers the state it has right now.
        llamada.IsVisibleChanged += delegate { AnimacionDeLatido.Latir(escala, llamada.IsVisible); };
        AnimacionDeLatido.Latir(escala, llamada.IsVisible);
    }

    // ------------------------------------------------------------ cuenta atrás

    /// <summary>
    /// Monta el recorrido redondeado del borde de la cuenta a la medida de la pantalla de captura.
    /// Hay dos trazos iguales (uno y su espejo), y cada uno lleva un guion del largo de media vuelta,
    /// de modo que entre los dos dan la vuelta entera.
    /// </summary>
    private void AjustarElBordeDeCuenta()
    {
        double ancho = PantallaCaptura.ActualWidth, alto = PantallaCaptura.ActualHeight;
        // 80 is the smallest size that still leaves straight stretches: 2 × 37 radius + 2 × 3
        // inset. At width 100 each horizontal stretch is 100 − 80 = 20 px.
        if (ancho <= 80 || alto <= 80) return; // aún no ha medido: vuelve a llamarnos al medir

        // A 3 px inset is half of the 6 px stroke, so the line stays inside the canvas.
        double izquierda = 3, arriba = 3;
        double derecha = ancho - 3, abajo = alto - 3;
        const double radio = 37;

        // El camino entero con sus esquinas redondeadas, en píxeles del lienzo.
        var figura = new PathFigure
        {
            StartPoint = new Point((izquierda + derecha) / 2, abajo), // punto medio del canto de abajo
            IsClosed = true
        };

        void Linea(double x, double y) => figura.Segments.Add(new LineSegment(new Point(x, y), isStroked: true));
        // With this traversal order the counterclockwise sweep makes each corner bulge outward.
        void Arco(double x, double y) => figura.Segments.Add(new ArcSegment(new Point(x, y), new Size(radio, radio), 0, isLargeArc: false, SweepDirection.Counterclockwise, isStroked: true));

        Linea(derecha - radio, abajo);                // hacia el vértice inferior derecho, va andando
        Arco(derecha, abajo - radio);
        Linea(derecha, arriba + radio);               // a lo largo del canto derecho, hacia arriba
        Arco(derecha - radio, arriba);
        Linea(izquierda + radio, arriba);             // a lo alto, hacia la izquierda
        Arco(izquierda, arriba + radio);
        Linea(izquierda, abajo - radio);              // a lo largo del canto izquierdo, hacia abajo
        Arco(izquierda + radio, abajo);

        var geometria = new PathGeometry(new[] { figura });
        // Frozen because the same geometry is shared by both strokes and never changes after this.
        geometria.Freeze();

        // Los tramos rectos más las cuatro esquinas (un círculo entero); el guion se mide en grosores
        // del trazo (6 px) y cada trazo lleva la mitad.
        double perimetro = 2 * (derecha - izquierda - 2 * radio) + 2 * (abajo - arriba - 2 * radio) + 2 * Math.PI * radio;
        // WPF measures dash lengths in multiples of the stroke thickness, so this holds only while
        // the thickness is 6. With 5912.5 px, this gives 5912.5 / 2 / 6 ≈ 492.7.
        _largoDelBorde = perimetro / 2 / 6;
        foreach (var trazo in new[] { BordeDeCuentaDerecho, BordeDeCuentaIzquierdo })
        {
            trazo.Data = geometria;
            // The gap is twice the dash, so the pattern repeats only after a full lap and a single
            // dash is visible at a time.
            trazo.StrokeDashArray = new DoubleCollection { _largoDelBorde, _largoDelBorde * 2 };
        }
        // The mirror axis is the vertical centre line, so the second stroke covers the left half.
        EspejoDelBorde.CenterX = ancho / 2;
        // Reapplies the current progress against the new dash length, without animating.
        LlevarElBordeA(_progresoDelBorde, false);
    }

    private void AlCambiarTamanoDeCaptura(object sender, SizeChangedEventArgs e)
    {
        AjustarElBordeDeCuenta();
    }

    /// <summary>Deja encendida la parte <paramref name="progreso"/> (de 0 a 1) del borde.</summary>
    private void LlevarElBordeA(double progreso, bool animado)
    {
        // Clamped to 0..1 so the offset never exceeds the dash length or goes negative.
        _progresoDelBorde = Math.Clamp(progreso, 0, 1);
        // Progress 1 gives offset 0, which lights the whole half lap. Progress 0.25 with a 492.7
        // dash gives offset ≈ 369.5, so a quarter stays lit.
        double desplazamiento = _largoDelBorde * (1 - _progresoDelBorde);
        foreach (var trazo in new[] { BordeDeCuentaDerecho, BordeDeCuentaIzquierdo })
        {
            if (!animado)
            {
                // A held animation would override the local value, so it is removed before the
                // value is set.
                trazo.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, null);
                trazo.StrokeDashOffset = desplazamiento;
            }
            else
            {
                trazo.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty,
                    new DoubleAnimation(desplazamiento, TimeSpan.FromMilliseconds(600))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        FillBehavior = FillBehavior.HoldEnd
                    });
            }
        }
    }

    private void AnimarLaCuenta(int queda)
    {
        // A count higher than the previous one means a new countdown, and its first value becomes
        // the maximum. For 3, 2, 1 the progress is 1, 2/3, 1/3.
        if (queda > _ultimaCuenta) _cuentaMaxima = queda;
        _ultimaCuenta = queda;
        // Zero or below ends the countdown: the border is hidden and nothing is animated.
        if (queda <= 0)
        {
            BordeDeCuenta.Visibility = Visibility.Collapsed;
            return;
        }
        // On first show the border is fitted and filled instantly, then animated down to the
        // current fraction.
        if (BordeDeCuenta.Visibility != Visibility.Visible)
        {
            AjustarElBordeDeCuenta();
            LlevarElBordeA(1, false);
            BordeDeCuenta.Visibility = Visibility.Visible;
        }
        // Example: maximum 5 and 4 left gives 0.8 of the border lit.
        LlevarElBordeA((double)queda / _cuentaMaxima, true);

        var latido = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(250))
        {
            EasingFunction = new BackEase { Amplitude = 0.6, EasingMode = EasingMode.EaseOut }
        };
        // The same animation drives X and Y, so the number scales evenly.
        EscalaDelNumero.BeginAnimation(ScaleTransform.ScaleXProperty, latido);
        EscalaDelNumero.BeginAnimation(ScaleTransform.ScaleYProperty, latido);
        TextoCuenta.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
    }

    private void MostrarLaCuenta(bool visible)
    {
        CirculoCuenta.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Hiding also hides the border. Showing does not bring it back; AnimarLaCuenta does that
        // on the next count.
        if (!visible) BordeDeCuenta.Visibility = Visibility.Collapsed;
    }

    // ------------------------------------------------------------ botones

    /// <summary>Los iconos de modo del inicio: los que no están disponibles se ocultan y los demás
    /// arrancan una sesión en su modo al tocarlos.</summary>
    private void PrepararIconosDeModo()
    {
        var modos = ModosDisponibles;
        foreach (var elemento in CapasInicio.Children.OfType<FrameworkElement>())
        {
            if (elemento.Tag is CapaIconoDeModo icono)
            {
                // Without an event every icon stays visible. With one, modes the plan doesn't
                // offer are hidden.
                if (_evento != null && !modos.Contains(icono.Modo))
                {
                    elemento.Visibility = Visibility.Collapsed;
                }
                else
                {
                    elemento.Visibility = Visibility.Visible;
                    elemento.Cursor = Cursors.Hand;
                    elemento.MouseLeftButtonUp += async (_, e) =>
                    {
                        // Handled so the tap doesn't bubble further up once the session starts.
                        e.Handled = true;
                        await ArrancarSesionAsync(icono.Modo);
                    };
                }
            }
            else if (elemento.Tag is CapaBotonDeGaleria)
            {
                // The gallery button is never shown on the start screen.
                elemento.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Decorative layers let touches pass through to what lies beneath.
                elemento.IsHitTestVisible = false;
            }
        }
    }

    /// <summary>Da vida a los botones pintados en un lienzo; lo demás deja pasar los toques. En la
    /// captura, el botón que no es "listo", "repetir" ni "alternar" es la X de cancelar.</summary>
    private void PrepararBotonesDeCabina(Canvas lienzo)
    {
        foreach (var elemento in lienzo.Children.OfType<FrameworkElement>())
        {
            if (elemento.Tag is CapaBotonDeCabina boton)
            {
                elemento.Cursor = Cursors.Hand;
                elemento.MouseLeftButtonUp += AlPulsarElBotonDeCabina(boton);
                // On the capture canvas, any Grid button other than "listo", "repetir" or
                // "alternar" is taken as the cancel X. If there are several, the last one wins.
                if (lienzo == CapasCaptura && boton.Accion is not ("listo" or "repetir" or "alternar") &&
                    elemento is Grid aspa)
                    _botonAspa = aspa;
            }
            else if (elemento.Tag is CapaBotonDeCompartir compartir)
            {
                elemento.Cursor = Cursors.Hand;
                elemento.MouseLeftButtonUp += AlPulsarElBotonDeCompartir(compartir);
            }
            else
            {
                elemento.IsHitTestVisible = false;
            }
        }
    }

    private async void AlTocarInicio(object sender, MouseButtonEventArgs e)
    {
        if (_evento == null) return;
        if (IconosDeModoALaVista) return; // la pantalla de inicio solo sirve para empezar por defecto: con modos varios, cada icono dispara el suyo
        await ArrancarSesionAsync();
    }

    // --------------------------------------------------------------- galería

    /// <summary>
    /// La galería del evento: una cuadrícula con las tiras y las animaciones que ya se han sacado,
    /// de más recientes a más viejas. Se lee de las carpetas cada vez, sin guardar nada: siempre
    /// refleja lo que hay de verdad.
    /// </summary>
    private void MostrarGaleria()
    {
        if (_evento == null || _carpetas == null) return;

        PararCuentaAtrasFinal();
        TituloGaleria.Text = _evento.Nombre;
        TituloGaleria.Foreground = Pincel(_evento.Pantallas.Colores.Secundario, Brushes.White);

        // The list is rebuilt from scratch on every visit.
        FichasDeGaleria.Items.Clear();
        var archivos = new List<(DateTime Cuando, string Ruta, bool EsGif)>();
        // Only the "_1x" prints are listed. Animations and videos are both flagged as animations,
        // so both open as such.
        if (Directory.Exists(_carpetas.Prints))
            archivos.AddRange(Directory.EnumerateFiles(_carpetas.Prints, "*_1x.jpg")
                .Select(r => (File.GetLastWriteTimeUtc(r), r, EsGif: false)));
        if (Directory.Exists(_carpetas.Animated))
            archivos.AddRange(Directory.EnumerateFiles(_carpetas.Animated, "*.mp4")
                .Select(r => (File.GetLastWriteTimeUtc(r), r, EsGif: true)));
        if (Directory.Exists(_carpetas.Videos))
            archivos.AddRange(Directory.EnumerateFiles(_carpetas.Videos, "*.mp4")
                .Select(r => (File.GetLastWriteTimeUtc(r), r, EsGif: true)));
        // Newest first by write time in UTC, so changes in local time don't reorder items. Ties
        // keep the order prints, animations, videos.
        foreach (var archivo in archivos.OrderByDescending(f => f.Cuando))
            FichasDeGaleria.Items.Add(CrearFichaDeGaleria(archivo.Ruta, archivo.EsGif));

        // The empty message depends only on whether files were found.
        TextoGaleriaVacia.Visibility = archivos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Mostrar(PantallaGaleria);
    }

    /// <summary>
    /// Una ficha de la galería: la foto recortada a la caja (en una animación, su jpg de al lado o,
    /// si no lo hay, el primer original de la sesión), y si es una animación, encima una flecha
    /// blanca de reproducir. Tocar la ficha abre la misma pantalla de compartir que cuando se acaba
    /// de hacer una foto.
    /// </summary>
    private FrameworkElement CrearFichaDeGaleria(string ruta, bool esGif)
    {
        // Example: "abc_1x.jpg" gives "abc", and "abc.mp4" gives "abc" too.
        string sesion = Path.GetFileNameWithoutExtension(ruta);
        if (!esGif && sesion.EndsWith("_1x")) sesion = sesion[..^3];
        string fotograma = Path.ChangeExtension(ruta, ".jpg");
        // Thumbnail order for animations: the jpg beside the animation, then the session's first
        // original, then the file itself.
        string miniatura = !esGif ? ruta
            : File.Exists(fotograma) ? fotograma
            : _carpetas != null ? Path.Combine(_carpetas.Originals, sesion + "_1.jpg")
            : ruta;

        var ficha = new Grid
        {
            Width = LadoDeFicha,
            Height = LadoDeFicha,
            Margin = new Thickness(12),
            Background = new SolidColorBrush(Color.FromRgb(56, 58, 59)), // se ve antes de que cargue la foto
            Cursor = Cursors.Hand
        };
        // A 16 px corner radius rounds the photo as well as the background.
        ficha.Clip = new RectangleGeometry(new Rect(0, 0, LadoDeFicha, LadoDeFicha), 16, 16);
        ficha.Children.Add(new Image { Source = Cargar(miniatura), Stretch = Stretch.UniformToFill });

        // The play arrow is drawn only if the "IconoReproducir" resource is found.
        if (esGif && TryFindResource("IconoReproducir") is Geometry iconoReproducir)
            ficha.Children.Add(new System.Windows.Shapes.Path
            {
                Data = iconoReproducir,
                Fill = Brushes.White,
                Stretch = Stretch.Uniform,
                Width = 44, Height = 44,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Opacity = 0.7 }
            });

        ficha.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            AbrirDeLaGaleria(ruta, esGif);
        };
        return ficha;
    }

    /// <summary>
    /// Abre la pantalla de compartir de una sesión que ya estaba hecha: el mismo sitio donde se acaba
    /// de acabar una foto o una animación.
    /// </summary>
    private void AbrirDeLaGaleria(string ruta, bool esGif)
    {
        if (_carpetas == null) return;

        string sesion = Path.GetFileNameWithoutExtension(ruta);
        if (!esGif && sesion.EndsWith("_1x")) sesion = sesion[..^3];
        string tira = _carpetas.RutaImpresion1x(sesion);
        string animacion = esGif ? ruta : _carpetas.RutaAnimacion(sesion, "mp4");

        // Opening a different session resets the print button. Reopening the same one keeps its
        // state.
        if (sesion != _printSession)
            ResetPrintButton();
        _sesionMostrada = sesion;
        _tiraMostrada = File.Exists(tira) ? tira : null;
        // Each missing file is stored as null, so later steps can tell it is absent.
        _gifMostrado = File.Exists(animacion) ? animacion : null;

        if (esGif)
        {
            // For an animation, the print is still shown when it exists.
            ResultadoFinal.Source = _tiraMostrada is null ? null : Cargar(_tiraMostrada);
            ResultadoFinal.Visibility = Visibility.Visible;
            OriginalesCompartir.Visibility = Visibility.Collapsed;
            CajaQr.Visibility = Visibility.Collapsed;
            MostrarGifFinal(ruta);
            PonerRotuloDeAlternar("Impresión");
        }
        else
        {
            MostrarCopiaFinal(ruta);
        }

        // The sheet count restarts every time a session is opened from the gallery.
        _hojasDeLaSesion = 0;
        MostrarQr();
        Mostrar(PantallaCompartir);

        ArrancarCuentaAtrasFinal();
    }

    // ------------------------------------------------------------------ modos

    private IReadOnlyList<ModoCaptura> ModosDisponibles =>
        _evento?.Captura.ModosDisponibles(App.ModosPro) ?? Array.Empty<ModoCaptura>();

    private bool IconosDeModoALaVista => _evento != null && IconosDeModo.SeEnsenan(_evento, App.ModosPro);

    /// <summary>
    /// With no modes available this falls back to default(ModoCaptura).
    /// </summary>
    private ModoCaptura ModoPorDefecto => ModosDisponibles.FirstOrDefault(default(ModoCaptura));

    // ------------------------------------------------------------------ sesión

    private async Task RecogerLaSesion()
    {
        PararElCromaEnVivo(); // la cámara puede empezar la sesión siguiente enseguida
        if (_acciones != null)
        {
            // Unsubscribed before the reference is dropped, so a late problem report doesn't reach
            // this window.
            _acciones.Problema -= MostrarProblema;
            _acciones.DejarDeEscucharLaPose();
            _acciones = null;
        }
        _motor = null;
        _sesionEnCurso?.Dispose();
        _sesionEnCurso = null;
        // The live view must stop completely before the start screen is shown.
        await PararLaVistaEnVivoAsync();
        Mostrar(PantallaInicio);
    }

    private Task ArrancarSesionAsync()
    {
        return ArrancarSesionAsync(ModoPorDefecto);
    }

    /// <summary>Lo de siempre, pero con el modo elegido por la pantalla de inicio (iconos) o por el control remoto (/foto, /gif, /video, /print).</summary>
    private async Task ArrancarSesionAsync(ModoCaptura modo)
    {
        try
        {
            await ArrancarSesionInternaAsync(modo);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Un fallo inesperado a medio camino: se corta la sesión y se vuelve al inicio en vez de
            // dejar la cabina con el botón de empezar muerto, a la espera de una sesión que ya no está,
            // y sin rastro de por qué se fue al suelo (ver TorvoTec.Camera.RegistroEnDisco).
            QuitarLaEntradaDeSesion();
            RegistroEnDisco.Anotar("cabina", $"La sesión se cortó por un fallo inesperado: {error.GetType().Name}: {error.Message}");
            MostrarProblema(TorvoTec.App.Idiomas.Textos.T("Cab_SesionInterrumpida", error.Message));
            _acciones?.DejarDeEscucharLaPose();
            _sesionEnCurso?.Dispose();
            _sesionEnCurso = null;
            // Solo si nadie ha sacado ya otra pantalla por su cuenta (escoba, galería o el bloqueo entre sesiones).
            if (Raiz.Visibility == Visibility.Visible && !EstaBloqueada)
                VolverAInicio();
        }
        finally
        {
            // Runs after success, failure and cancellation alike.
            QuitarLaEntradaDeSesion();
        }
    }
}
