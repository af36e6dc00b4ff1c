using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Cuenta.AiPhoto;
using TorvoTec.Cuenta;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Imaging;
using TorvoTec.Printing;
using TorvoTec.Storage;
using TorvoTec.Storage;
using TorvoTec.RedLocal;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
    // ═══════════════════════════════════════════════════════════════════════
    //  EL TOQUE, ANOTADO
    // ═══════════════════════════════════════════════════════════════════════
    // Cada vez que alguien presiona un botón de la pantalla queda constancia
    // de CUÁL botón y en QUÉ pantalla.
    private void ApuntarLoQueSeToca(object origen)
    {
        // Any error other than these two still propagates; only these two are absorbed, so logging
        // the tap never interrupts the tap itself.
        try
        {
            if (origen is not DependencyObject elemento) return;

            // The walk goes from the tapped element up to the root, and the first element that
            // matches a rule names the tap. A TextBlock inside a button is therefore logged as
            // text, not as the button.
            for (var actual = elemento; actual is not null; actual = VisualTreeHelper.GetParent(actual))
            {
                // Arm order matters: the string-content button arm comes before the named-button
                // arm, and the catch-all on Name comes last, so more specific shapes win.
                var quien = actual switch
                {
                    Button { Content: string contenido } => $"botón «{contenido}»",
                    Button boton when !string.IsNullOrEmpty(boton.Name)
                        => $"botón {boton.Name}",
                    TextBlock { Text: { Length: > 0 } texto } => $"texto «{Recortar(texto)}»",
                    Border { Tag: CapaBotonDeCabina capa } => $"botón de cabina «{capa.Accion}»",
                    Border { Tag: CapaIconoDeModo modo } => $"icono de modo {modo.Modo}",
                    Border { Tag: CapaBotonDeGaleria } => "botón de galería",
                    FrameworkElement { Name: { Length: > 0 } nombre } => nombre,
                    _ => null
                };
                // Only one entry is written per tap. If nothing up the tree matches, nothing is
                // logged.
                if (quien is not null)
                {
                    RegistroEnDisco.Anotar("toque", $"{quien} (pantalla: {PantallaVisible()})");
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidCastException)
        {
            // Apuntar el toque no puede estorbar el toque: si la caza falla, sigue.
        }
    }

    /// <summary>
    /// Caps logged text at 40 characters; a 55-character label is logged as its first 40 plus
    /// "...", which is 43 characters.
    /// </summary>
    private static string Recortar(string texto)
        => texto.Length > 40 ? texto[..40] + "..." : texto;

    /// <summary>
    /// The first visible screen in this order wins, so overlays listed earlier mask the screens
    /// below them. If none is visible, the result is "otra".
    /// </summary>
    private string PantallaVisible() =>
        Eventos.Visibility == Visibility.Visible ? "eventos"
        : Configuracion.Visibility == Visibility.Visible ? "configuración"
        : Superposicion.Visibility == Visibility.Visible ? "superposición"
        : PantallaPin.Visibility == Visibility.Visible ? "pin"
        : PantallaCompartir.Visibility == Visibility.Visible ? "compartir"
        : PantallaCaptura.Visibility == Visibility.Visible ? "captura"
        : PantallaGaleria.Visibility == Visibility.Visible ? "galería"
        : PantallaInicio.Visibility == Visibility.Visible ? "inicio"
        : "otra";

    private void ArrancarElCromaEnVivo(Evento evento)
    {
        // The previous instance is disposed before a new one replaces it.
        PararElCromaEnVivo();
        var pantallaVerde = evento.Efectos.PantallaVerde;
        _cromaEnVivo = new CromaEnVivo(pantallaVerde, evento.Efectos,
            evento.Pantallas.Captura.CapturaEnEspejo, evento.Pantallas.Captura.RotacionVistaEnVivo);
        if (pantallaVerde.Configurado) _cromaEnVivo.Fondo = pantallaVerde.Fondo;
        // When there is nothing to process, the instance is dropped at once, so a null
        // _cromaEnVivo means no live chroma is running.
        if (!_cromaEnVivo.HayAlgoQueProcesar) PararElCromaEnVivo();
    }

    private void PararElCromaEnVivo()
    {
        _cromaEnVivo?.Dispose();
        _cromaEnVivo = null;
        _filtroDelInicio = false;
    }

    /// <summary>
    /// La captura de una foto no quedó: se cancela la SESIÓN completa con un aviso
    /// entendible en lugar de esconder el problema en una foto en blanco.
    /// </summary>
    private Task<bool> AvisarQueLaFotoFallo(int indice, int fallosSeguidos)
    {
        // A session that is already gone or cancelled gets no second alert. Both paths yield
        // false.
        if (_sesionEnCurso is null || _sesionEnCurso.IsCancellationRequested)
            return Task.FromResult(false);

        // The say-cheese overlay and the review photo are cleared before the alert, so neither
        // stays on screen behind it.
        MostrarSayCheese(false);
        MostrarRevision(null);

        // En video el detalle lo da la cámara (UltimoProblema); en foto, el último
        // aviso de la cámara. Ambos quedan en la bitácora.
        var enVideo = _acciones?.Modo is ModoCaptura.Boomerang or ModoCaptura.Video;
        var claveTitulo = enVideo ? "Cab_CamaraNoGraba" : "Cab_CamaraNoToma";
        var claveCuerpo = enVideo ? "Cab_NoSePudoGrabar" : "Cab_NoSePudoTomar";
        var detalle = enVideo ? _acciones?.UltimoProblema : _ultimoAvisoDeCamara;
        // TrimEnd drops the trailing space when the detail is null or empty.
        RegistroEnDisco.Anotar("cabina", $"Foto {indice}: fallo ({fallosSeguidos} seguidos); se cancela la sesión. {detalle}".TrimEnd());
        Alertas.Error(Textos.T(claveTitulo, indice), Textos.T(claveCuerpo));
        return Task.FromResult(false);
    }

    /// <summary>
    /// Muestra el clip (GIF amigable o live photo MP4) como resultado, con los
    /// mismos botones de abajo y el mismo modo de espera que la tira impresa.
    /// </summary>
    private void MostrarClip(string ruta)
    {
        if (_evento is null) return;
        // The per-session sheet count starts at zero for every result shown.
        _hojasDeLaSesion = 0;
        // The print button is reset only when this is a different session from the one it belongs
        // to, so a print already under way for this session keeps its state.
        if (_acciones?.NombreDeSesion != _printSession)
            ResetPrintButton();
        _sesionMostrada = _acciones?.NombreDeSesion;

        _tiraMostrada = null;
        _gifMostrado = File.Exists(ruta) ? ruta : null;
        // The still frame is the clip's sibling with a .jpg extension, e.g. "S12.mp4" gives
        // "S12.jpg". If that file is absent, Source stays null.
        var ruta1x = Path.ChangeExtension(ruta, ".jpg");
        ResultadoFinal.Source = File.Exists(ruta1x) ? Cargar(ruta1x) : null;
        ResultadoFinal.Visibility = Visibility.Visible;
        OriginalesCompartir.Visibility = Visibility.Collapsed;
        MostrarGifFinal(ruta);
        MostrarQr();
        Mostrar(PantallaCompartir);
        ArrancarCuentaAtrasFinal();
    }

    // Cada clip queda registrado con el modo, igual que las tiras:
    // así el evento conserva TODAS sus imágenes para consultarlas después.
    private void GuardarSesionDeClip(int numero, ModoCaptura modo, string clip)
    {
        // If any dependency is missing, nothing is saved and nothing is logged.
        if (_acciones is null || _evento is null || _carpetas is null || _sesiones is null) return;
        _sesiones.Guardar(new Sesion
        {
            Id = _acciones.NombreDeSesion,
            IdEvento = _evento.Id,
            Inicio = _acciones.Inicio,
            Modo = modo,
            Originales = Directory.EnumerateFiles(_carpetas.Originals, _acciones.NombreDeSesion + "_*.jpg").ToList(),
            HojasImpresas = 0,
            RutaAnimacion = clip,
            Fin = DateTimeOffset.Now
        });
        RegistroEnDisco.Anotar("cabina", $"Sesión {numero} guardada en modo {modo}: {Path.GetFileName(clip)}");
        RefrescarInicio();
    }

    // Guarda el RESULTADO con todo lo de la sesión: modo, plantilla, papel,
    // rutas finales y los originales.
    private void GuardarSesion(ResultadoDeImpresion resultado)
    {
        // Unlike clips, a result also needs an open template.
        if (_acciones is null || _evento is null || _plantilla is null || _carpetas is null || _sesiones is null) return;
        _sesiones.Guardar(new Sesion
        {
            Id = _acciones.NombreDeSesion,
            IdEvento = _evento.Id,
            Inicio = _acciones.Inicio,
            Modo = _acciones.Modo,
            IdPlantilla = _acciones.Plantilla.Id,
            Papel = _acciones.Modo is ModoCaptura.Foto
                ? FormatosDePapel.De(_acciones.Plantilla) : null,
            Originales = Directory.EnumerateFiles(_carpetas.Originals, _acciones.NombreDeSesion + "_*.jpg").ToList(),
            RutaImpresion1x = resultado.Ruta1x,
            RutaImpresion2x = resultado.Ruta2x,
            RutaAnimacion = _acciones.RutaMp4 ?? _acciones.RutaGif,
            HojasImpresas = _acciones.HojasImpresas,
            Fin = DateTimeOffset.Now
        });
    }

    private void CrearMiniaturas(int cantidad)
    {
        // The slots are cleared first, so their count always matches the request. When thumbnails
        // are disabled the list stays empty, and the add and clear methods find no slot.
        MiniaturasCaptura.Items.Clear();
        if (_evento is null || !_evento.Pantallas.Captura.MostrarMiniaturas) return;
        for (int i = 1; i <= cantidad; i++)
            MiniaturasCaptura.Items.Add(HuecoNumerado(i));
    }

    /// <summary>
    /// El cajetín de una miniatura sin foto, con el número de la foto.
    /// </summary>
    private static Border HuecoNumerado(int numero) => PintorDePantalla.HuecoDeFoto(numero);

    /// <summary>Pone un cajetín sin foto en la ranura <paramref name="indice"/>.</summary>
    private void VaciarMiniatura(int indice)
    {
        // Slots are 1-based, and an index out of range is ignored.
        if (indice < 1 || indice > MiniaturasCaptura.Items.Count) return;
        if (MiniaturasCaptura.Items[indice - 1] is not Border borde) return;
        // The existing border is restyled in place instead of being replaced, so the item in the
        // list stays the same object.
        var hueco = HuecoNumerado(indice);
        borde.Background = hueco.Background;
        borde.BorderBrush = hueco.BorderBrush;
        borde.BorderThickness = hueco.BorderThickness;
        borde.CornerRadius = hueco.CornerRadius;
        var numero = hueco.Child;
        // The number is detached from the fresh placeholder before it is attached here, because a
        // WPF element can have only one parent.
        hueco.Child = null;
        borde.Child = numero;
    }

    private void AnadirMiniatura(int indice, string ruta)
    {
        // Sin miniaturas no hay ranuras y se sigue de largo.
        if (_evento is null || !_evento.Pantallas.Captura.MostrarMiniaturas) return;

        if (indice < 1 || indice > MiniaturasCaptura.Items.Count) return;
        if (MiniaturasCaptura.Items[indice - 1] is not Border borde) return;
        // The slot number is removed and the photo fills the box as a background; UniformToFill
        // crops rather than letterboxes.
        borde.Child = null;
        borde.Background = new System.Windows.Media.ImageBrush(Cargar(ruta, AnchoDeMiniatura))
        {
            Stretch = System.Windows.Media.Stretch.UniformToFill
        };
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  MUESTRAS
    // ═══════════════════════════════════════════════════════════════════════
    // Simulan los estados que aquí mueven los temporizadores, con el mismo
    // dibujo que usa el evento corriendo.
    internal void MostrarMuestraDeCaptura(int fotos)
    {
        CrearMiniaturas(fotos);
        TextoCuenta.Text = "2";
        CirculoCuenta.Visibility = Visibility.Visible;
        BordeDeCuenta.Visibility = Visibility.Visible;
        // The sample shows a fixed count of "2" with the border at 60 % progress.
        _progresoDelBorde = 0.6;
        Mostrar(PantallaCaptura);
        // Loaded priority runs the adjustment after layout, once the capture screen has a size.
        Dispatcher.BeginInvoke(new Action(AjustarElBordeDeCuenta), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    internal void MostrarMuestraDeCompartir(string ruta1x, ModoCaptura modo = ModoCaptura.Foto, string? enlaceDeMuestra = null)
    {
        // These are read later by MostrarQr and EnlaceLocalDeLaSesion; a null link clears the
        // previous sample's link.
        _modoDeLaMuestra = modo;
        _enlaceDeMuestra = enlaceDeMuestra;

        MostrarCopiaFinal(ruta1x);
        MostrarQr();
        Mostrar(PantallaCompartir);
    }

    internal void ShowPrintPhaseSample(PrintButtonPhase phase)
    {
        // The reset comes first so a fresh attempt can start; its number ties the later step or
        // finish to this attempt.
        ResetPrintButton();
        int attempt = _printButton.TryStart()!.Value;
        if (phase == PrintButtonPhase.Sending)
            _printButton.ReportStep(attempt, "Enviando dibujo: 45 %");
        else
            _printButton.Finish(attempt, true);
        ActualizarBotonesDeCompartir();
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  REVISIÓN
    // ═══════════════════════════════════════════════════════════════════════
    private void MostrarRevision(string? ruta)
    {
        if (ruta is null || !File.Exists(ruta))
        {
            FotoRevision.Visibility = Visibility.Collapsed;
            FotoRevision.Source = null;
            return;
        }
        FotoRevision.Source = Cargar(ruta, AnchoDeRevision);
        FotoRevision.Visibility = Visibility.Visible;
        // The freeze flag is set only when a photo is actually shown.
        _vistaCongelada = true;                 // la captura no pisa la foto buena
    }

    private void Destellar()
    {
        // Full opacity is held until 260 ms, then fades linearly to 0 by 760 ms. Stop returns
        // opacity to the base value of 0 set below.
        var destello = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
        destello.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
        destello.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260))));
        destello.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(760))));
        Destello.Opacity = 0;
        Destello.BeginAnimation(OpacityProperty, destello);
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  COMPARTIR
    // ═══════════════════════════════════════════════════════════════════════
    // El aspa: deshace la foto anterior si se puede; si no, cancela la sesión.
    private void AlCancelarSesion(object sender, RoutedEventArgs e)
    {
        // Re-lee el estado: en el instante del clic el aspa pudo quedar bloqueada.
        if (_motor is not null && !CanCancelSession(_motor.Estado))
            return;
        // Undoing the previous photo takes precedence over cancelling.
        if (_motor is not null && _motor.PuedeRehacer)
        {
            _motor.Rehacer();
            return;
        }
        _sesionEnCurso?.Cancel();
        // While a photo is being retaken, cancelling does not return to the start screen.
        if (_retomandoFoto) return;
        VolverAInicio();
    }

    /// <summary>
    /// Espera a que la foto quede aprobada; si la aprobación es automática, la foto
    /// se acepta sola tras los segundos de revisión.
    /// </summary>
    private async Task WaitForPhotoApprovalAsync(CancellationToken ct)
    {
        if (_approveOnItsOwn)
        {
            // Waits at least 1 s, so a review time of 0 or an absent engine still gives 1 s.
            // Cancellation through ct throws here.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _motor?.SegundosDeRevision ?? 1)), ct);
            return;
        }

        // Continuations run asynchronously, so completing this from the click handler does not run
        // the rest of the session inside the click.
        var approval = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _photoApproval = approval;
        try
        {
            // Tope: si nadie aprueba, la sesión se cancela sin gastar nada.
            await approval.Task.WaitAsync(PhotoApprovalTimeout, ct);
        }
        catch (TimeoutException)
        {
            // Se graba el porqué.
            const string origenCabina = "cabina";
            RegistroEnDisco.Anotar(origenCabina, $"Nadie aprobó la foto ({_motor?.Modo}): sesión cancelada sin gastar SnapCoins.");
            // A timeout is turned into a cancellation, so callers handle it like any other
            // cancelled session.
            throw new OperationCanceledException();
        }
        finally
        {
            // Cleared on every exit, so clicks after the wait has ended have no effect.
            _photoApproval = null;
        }
    }

    /// <summary>
    /// Botón «Usar esta foto»: la foto que se está mirando queda aprobada.
    /// </summary>
    private void AlUsarEstaFoto(object sender, RoutedEventArgs e)
    {
        // TrySetResult makes repeated clicks harmless, and with no pending wait nothing happens.
        _photoApproval?.TrySetResult();
    }

    /// <summary>
    /// ¿El aspa se puede pulsar? Lo decide SessionCancelRules según el estado,
    /// si el modo graba video y si la sesión usa IA.
    /// </summary>
    private bool CanCancelSession(EstadoSesion estado)
        => SessionCancelRules.CanCancel(estado,
            _motor?.Modo is ModoCaptura.Boomerang or ModoCaptura.Video,
            _acciones?.UsesAi == true);

    private void ActualizarAspa(EstadoSesion estado)
    {
        var aspa = _botonAspa;
        if (aspa is null) return;
        // Los botones leen el mismo veredicto que el clic.
        aspa.IsEnabled = CanCancelSession(estado);
        var dibujo = aspa.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault();
        if (dibujo is null) return;
        string recurso;
        // During a retake the icon is always the cross. In a countdown with photos already taken
        // it is undo, and in a finished session it is repeat.
        if (_retomandoFoto)
            recurso = "IconoAspa";
        else if (estado == EstadoSesion.CuentaAtras && _motor is { Fotos.Count: > 0 })
            recurso = "IconoDeshacer";
        else if (estado == EstadoSesion.Finalizada)
            recurso = "IconoRepetir";
        else
            recurso = "IconoAspa";
        // Only a Geometry resource replaces the drawing; otherwise the current icon stays.
        if (System.Windows.Application.Current?.TryFindResource(recurso) is System.Windows.Media.Geometry geometria)
            dibujo.Data = geometria;
    }

    private void MostrarResultado(ResultadoDeImpresion resultado)
    {
        if (_evento is null) return;
        _hojasDeLaSesion = 0;
        if (_acciones?.NombreDeSesion != _printSession)
            ResetPrintButton();
        _sesionMostrada = _acciones?.NombreDeSesion;
        var rutaGif = _acciones is null || _carpetas is null
            ? null : _carpetas.RutaAnimacion(_acciones.NombreDeSesion, "mp4");
        _gifMostrado = rutaGif is not null && File.Exists(rutaGif) ? rutaGif : null;
        MostrarCopiaFinal(resultado.Ruta1x);
        MostrarOriginales(_evento.Pantallas.Compartir.MostrarFotosOriginales);
        MostrarQr();
        Mostrar(PantallaCompartir);
        ArrancarCuentaAtrasFinal();
    }

    private void MostrarCopiaFinal(string ruta1x)
    {
        _tiraMostrada = ruta1x;
        QuitarElDibujo();
        ResultadoFinal.Source = Cargar(ruta1x);
        ResultadoFinal.Visibility = Visibility.Visible;
        DesengancharGifFinal();
        GifFinal.Stop();
        GifFinal.Source = null;
        GifFinal.Visibility = Visibility.Collapsed;
        // Showing the copy also closes the enlarged QR and the originals, and the toggle goes back
        // to offering "GIF".
        CajaQr.Visibility = Visibility.Collapsed;
        OriginalesCompartir.Visibility = Visibility.Collapsed;
        PonerRotuloDeAlternar("GIF");
    }

    /// <summary>
    /// Alterna entre la COPIA impresa y el GIF de la sesión; el botón dice qué
    /// ofrece el toque según lo que se ve: estando en GIF dice «Impresión» (volver
    /// a la copia), estando en la copia dice «GIF» (ver el clip).
    /// </summary>
    private void AlternarGif()
    {
        if (GifFinal.Visibility == Visibility.Visible)
        {
            if (_tiraMostrada is null || !File.Exists(_tiraMostrada))
            {
                MostrarAviso(Textos.T("Cab_SinTiraImpresa"));
                return;
            }
            DesengancharGifFinal();
            GifFinal.Stop();
            GifFinal.Visibility = Visibility.Collapsed;
            ResultadoFinal.Source ??= Cargar(_tiraMostrada, 0);
            ResultadoFinal.Visibility = Visibility.Visible;
            PonerRotuloDeAlternar("GIF");
        }
        else
        {
            var gif = _gifMostrado;
            if (gif is null || !File.Exists(gif))
            {
                MostrarAviso(Textos.T("Cab_SinGif"));
                return;
            }
            MostrarGifFinal(gif);
            PonerRotuloDeAlternar("Impresión");
        }
    }

    /// <summary>
    /// Abre el GIF de la sesión sobre el lienzo. La copia solo se oculta cuando
    /// el medio abre, así que si falla el cliente nunca cae a una pantalla vacía.
    /// </summary>
    private void MostrarGifFinal(string ruta)
    {
        // Handlers are detached before being attached again, so a repeated open never leaves
        // duplicate subscriptions. Source is set to null first so the same path reloads.
        DesengancharGifFinal();
        GifFinal.Stop();
        GifFinal.Source = null;
        GifFinal.MediaOpened += AlAbrirGifFinal;
        GifFinal.MediaFailed += AlFallarGifFinal;
        GifFinal.Source = new Uri(ruta);
        GifFinal.Play();
        // Each opening gets its own number, so the 4-second check below acts only for the latest
        // clip.
        var esteClip = ++_aperturaDelGif;
        // Ventana acotada de apertura: si el medio no arranca nunca, se queda la
        // copia impresa. El contador evita un falso positivo si ya hubo otro clip.
        _ = Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            // Does nothing if a newer clip has been opened or this one has already become visible.
            if (esteClip != _aperturaDelGif || GifFinal.Visibility == Visibility.Visible) return;
            DesengancharGifFinal();
            GifFinal.Stop();
            PonerRotuloDeAlternar("GIF");
            RegistroEnDisco.Anotar("cabina", "El GIF de la sesión no llegó a abrirse en 4 s: se deja la copia.");
        }));
    }

    private void AlAbrirGifFinal(object remitente, RoutedEventArgs e)
    {
        // The handlers are one-shot, and only now is the copy hidden in favour of the clip.
        DesengancharGifFinal();
        ResultadoFinal.Visibility = Visibility.Collapsed;
        GifFinal.Visibility = Visibility.Visible;
    }

    private void AlFallarGifFinal(object remitente, ExceptionRoutedEventArgs e)
    {
        // On failure the copy stays visible; the failure is only logged.
        DesengancharGifFinal();
        RegistroEnDisco.Anotar("cabina", "No se pudo abrir el GIF de la sesión: " + e.ErrorException?.Message);
    }

    private void DesengancharGifFinal()
    {
        // Removing a handler that is not attached does nothing, so this can be called at any time.
        GifFinal.MediaOpened -= AlAbrirGifFinal;
        GifFinal.MediaFailed -= AlFallarGifFinal;
    }

    /// <summary>
    /// Marca el botón alternar según lo que ofrece el toque.
    /// </summary>
    private void PonerRotuloDeAlternar(string texto)
    {
        foreach (var caja in CapasCompartir.Children.OfType<Border>())
        {
            var capa = caja.Tag as CapaBotonDeCabina;
            // Only the border tagged with the "alternar" action is marked. "Impresión" means the
            // GIF is on screen.
            if (capa?.Accion == "alternar")
                PintorDePantalla.MarcarAlternar(caja, texto == "Impresión");
        }
    }

    // El clip se repite sin fin: al terminar vuelve al principio.
    private void AlTerminarGif(object sender, RoutedEventArgs e)
    {
        GifFinal.Position = TimeSpan.Zero;
        GifFinal.Play();
    }

    private void MostrarQr()
    {
        if (_evento is null) return;

        // ReglasDelQr decide si el QR apunta al enlace de la red local.
        var enlaceLocal = EnlaceLocalDeLaSesion();
        // The URL exists only when the rules pick the local link. Otherwise the QR image is null,
        // and enlarging it shows a notice.
        _origenDelQr = ReglasDelQr.Elegir(enlaceLocal is not null);
        var url = _origenDelQr == OrigenDelQr.Local ? enlaceLocal : null;
        _urlDelQr = url;
        // When no session is active, the sample's mode drives the title.
        PintorDePantalla.ModoMostrado = _acciones?.Modo ?? _modoDeLaMuestra;   // el título sigue al modo que se ve
        PintorDePantalla.PonerElTituloFinal(_evento.Pantallas.Compartir);

        PintorDePantalla.ImagenQr = url is not null ? ImagenDeQr.Crear(url, 10, TipoDeQr.Sesion) : null;
        ImagenQr.Source = PintorDePantalla.ImagenQr;

        PrepararLaAyudaDeRed();
        PintorDePantalla.Pintar(CapasCompartir, _evento.Pantallas.Compartir);
        PrepararBotonesDeCabina(CapasCompartir);
        ActualizarBotonesDeCompartir();
        // The label is set last, from what is actually on screen, after the layers have been
        // painted.
        PonerRotuloDeAlternar(GifFinal.Visibility == Visibility.Visible ? "Impresión" : "GIF");
    }

    /// <summary>
    /// El enlace local de la sesión en curso (muestra = el de prueba), solo si
    /// el evento activó el QR local y el servidor está de pie.
    /// </summary>
    private string? EnlaceLocalDeLaSesion()
    {
        // A sample link always wins over the real one.
        if (_enlaceDeMuestra is not null) return _enlaceDeMuestra;
        var evento = _evento;
        var servidor = _redLocal;
        // This requires the local QR to be enabled, the server to be active and a session to be
        // shown; otherwise there is no link.
        if (evento?.Compartir is { QrLocal: true } && servidor is { Activo: true } && _sesionMostrada is { } sesion)
            return servidor.EnlaceDeSesion(evento.Id, sesion);
        return null;
    }

    /// <summary>
    /// Con el QR de la red local, el rótulo pide conectarse a la red detectada (o
    /// da la instrucción sin nombre) y, si hay contraseña, se muestra el QR del Wi-Fi.
    /// </summary>
    private void PrepararLaAyudaDeRed()
    {
        var localGana = _origenDelQr == OrigenDelQr.Local && _evento is not null;
        TextoQr.Text = Textos.T(localGana ? "Qrl_EscaneaLocal" : "Ui_Escanea_Para_Descargar_Tus_Fotos");
        PanelDeRedWifi.Visibility = localGana ? Visibility.Visible : Visibility.Collapsed;
        // Without a local link, the Wi-Fi block is left alone and stays hidden.
        if (!localGana) return;

        var red = NombreDeLaRedDelServidor();
        TextoRedWifi.Text = red is null ? Textos.T("Qrl_ConectateSinNombre") : Textos.T("Qrl_Conectate", red);
        // The null-forgiving operator holds because localGana already required an event.
        var clave = Secreto.Desproteger(_evento!.Compartir.ContrasenaDelWifiCifrada);
        // With no password there is no Wi-Fi QR. The network name may be null when passed in.
        var cadena = string.IsNullOrEmpty(clave) ? null : CadenaDeWifi.Construir(red, clave);
        ImagenQrWifi.Source = cadena is null ? null : ImagenDeQr.Crear(cadena, 8, TipoDeQr.Wifi);
        CajaQrWifi.Visibility = cadena is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// La red a la que la cabina está conectada, por la IP con la que se expone
    /// el servidor local.
    /// </summary>
    private string? NombreDeLaRedDelServidor()
    {
        // The base address must parse as an absolute URI. Its host text is compared with the text
        // of each system address, and the first match gives the network.
        if (_redLocal?.DireccionBase is not { } texto || !Uri.TryCreate(texto, UriKind.Absolute, out var paso))
            return null;
        return DireccionesDeRedLocal.LeerDelSistema()
            .FirstOrDefault(c => c.Direccion.ToString() == paso.Host)?.Red;
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  EL QR SE AGRANDA
    // ═══════════════════════════════════════════════════════════════════════
    internal void AbrirElQrDeMuestra()
    {
        AlMostrarQr();
    }

    private void AlMostrarQr()
    {
        // Enlarging requires both a URL and a rendered image.
        if (_urlDelQr is null || ImagenQr.Source is null)
        {
            MostrarAviso(Textos.T("Cab_EnlaceNoListo"));
            return;
        }
        // The final countdown is paused while the QR is enlarged, and closing it restarts the
        // countdown.
        PararCuentaAtrasFinal();
        CajaQr.Visibility = Visibility.Visible;
    }

    private void AlCerrarQr(object sender, MouseButtonEventArgs e)
    {
        CajaQr.Visibility = Visibility.Collapsed;
        ArrancarCuentaAtrasFinal();
    }
}
