/*
 * Runs the booth window's end-of-session share screen. It covers an idle countdown that returns to
 * the start screen, a column of original photos that can each be retaken, delete-and-repeat of the
 * whole session, and the print button. A retake builds a MotorDeSesion whose events are marshalled
 * onto the UI thread, then recomposes the session and returns to its result. Prints go through
 * TrackPrintAsync, which ties the _printButton state object to one session through _printSession
 * and a ticket, so reports from an older print cannot repaint a newer one. Most user actions pause
 * the countdown with PararCuentaAtrasFinal and restart it with ArrancarCuentaAtrasFinal
 * afterwards.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Printing;
using TorvoTec.RedLocal;
using TorvoTec.Storage;

namespace TorvoTec.App.Cabina;

/// <summary>Acciones de los botones y pantallas de cabina.</summary>
public partial class VentanaCabina
{
    /// <summary>
    /// Starts the share-screen idle countdown. It always stops any previous one first, so only one
    /// timer and one bar animation ever run; when the event has no wait enabled, the bar stays
    /// hidden. The bar takes the colour of the "listo" button if there is one, otherwise the
    /// primary colour.
    /// </summary>
    private void ArrancarCuentaAtrasFinal()
    {
        if (_evento is null) return;
        PararCuentaAtrasFinal();
        if (!_evento.Pantallas.Compartir.EsperaActiva) return;

        // The bar animation and the one-second timer use the same count. For 10 seconds the bar
        // shrinks over 10 s, and the timer decrements the captured local on each tick; the tenth
        // tick reaches 0 and calls VolverAInicio.
        int segundos = _evento.Pantallas.Compartir.EsperaEfectiva();
        var boton = _evento.Pantallas.Compartir.Capas.OfType<CapaBotonDeCabina>().FirstOrDefault(b => b.Accion == "listo");
        BarraDeTiempo.Background = Pincel(boton?.ColorFondo ?? _evento.Pantallas.Colores.Primario, Brushes.LightGray);
        BarraDeTiempo.Visibility = Visibility.Visible;
        // HoldEnd keeps the bar at zero width after the animation ends, until
        // PararCuentaAtrasFinal removes the animation.
        EscalaBarraDeTiempo.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0, System.TimeSpan.FromSeconds(segundos))
        {
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
        });
        _temporizadorFinal = new DispatcherTimerLigero(System.TimeSpan.FromSeconds(1), () =>
        {
            segundos--;
            // The callback returns false while seconds remain. A count that starts at 0 or below
            // returns home on the first tick.
            if (segundos > 0) return false;
            VolverAInicio();
            return true;
        });
    }

    private void PararCuentaAtrasFinal()
    {
        _temporizadorFinal?.Parar();
        _temporizadorFinal = null;
        // The held animation must be cleared with null before ScaleX is set, because an active
        // animation value takes precedence over the local value in WPF.
        EscalaBarraDeTiempo.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        EscalaBarraDeTiempo.ScaleX = 1;
        BarraDeTiempo.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Works the same way as the final countdown bar but has no timer. It only animates for the
    /// review time that MotorDeSesion reports.
    /// </summary>
    private void ArrancarBarraDeRevision(int segundos)
    {
        PararBarraDeRevision();
        BarraDeRevision.Visibility = Visibility.Visible;
        EscalaBarraDeRevision.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0, System.TimeSpan.FromSeconds(segundos))
        {
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
        });
    }

    private void PararBarraDeRevision()
    {
        EscalaBarraDeRevision.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        EscalaBarraDeRevision.ScaleX = 1;
        BarraDeRevision.Visibility = Visibility.Collapsed;
    }

    private void AlTerminar(object sender, RoutedEventArgs e) => VolverAInicio();

    /// <summary>
    /// Rebuilds the thumbnail list from the Originals folder, using files named session name +
    /// "_*.jpg". They are sorted as plain text, so names ending _1, _2 and _10 appear as _1, _10,
    /// _2. The list is hidden when showing is off, the session or folders are missing, or no file
    /// matches.
    /// </summary>
    private void MostrarOriginales(bool mostrar)
    {
        OriginalesCompartir.Items.Clear();
        if (!mostrar || _acciones is null || _carpetas is null || !Directory.Exists(_carpetas.Originals))
        {
            OriginalesCompartir.Visibility = Visibility.Collapsed;
            return;
        }

        foreach (string ruta in Directory.EnumerateFiles(_carpetas.Originals, _acciones.NombreDeSesion + "_*.jpg").OrderBy(r => r, System.StringComparer.OrdinalIgnoreCase))
        {
            var borde = new System.Windows.Controls.Border
            {
                Width = 220,
                Height = 147,
                Margin = new Thickness(0, 0, 0, 12),
                Background = new ImageBrush(Cargar(ruta, AnchoDeMiniatura)) { Stretch = Stretch.UniformToFill },
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(2)
            };
            // Only files whose trailing number is a valid 1-based index into FotosDeLaSesion
            // become tappable for a retake. Other matching files are still shown but do nothing.
            int? numero = NumeroDeFoto(ruta);
            if (numero is { } indice && indice >= 1 && indice <= _acciones.FotosDeLaSesion.Count)
            {
                borde.Cursor = System.Windows.Input.Cursors.Hand;
                borde.ToolTip = Textos.T("Cab_TocaParaRepetir");
                borde.MouseLeftButtonUp += (a, e) =>
                {
                    // Handled stops the tap from bubbling further. The retake is started without
                    // awaiting, because the handler cannot be async.
                    e.Handled = true;
                    _ = AlRepetirUnaFoto(indice);
                };

                // The refresh badge has IsHitTestVisible false, so taps on it reach the outer
                // border that carries the handler.
                borde.Child = new System.Windows.Controls.Border
                {
                    Width = 36,
                    Height = 36,
                    Margin = new Thickness(0, 0, 8, 8),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    CornerRadius = new CornerRadius(18),
                    Background = new SolidColorBrush(Color.FromArgb(204, 20, 21, 22)),
                    IsHitTestVisible = false,
                    Child = new Material.Icons.WPF.MaterialIcon
                    {
                        Kind = Material.Icons.MaterialIconKind.Refresh,
                        Width = 20,
                        Height = 20,
                        Foreground = Brushes.White
                    }
                };
            }
            OriginalesCompartir.Items.Add(borde);
        }
        OriginalesCompartir.Visibility = OriginalesCompartir.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Lee el número de foto que sigue al último '_' del nombre del archivo.</summary>
    private static int? NumeroDeFoto(string ruta)
    {
        // For example, "sesion_3.jpg" becomes "sesion_3" and then 3. Only the last underscore
        // counts, so session names that contain underscores still work. "sesion" or "sesion_a"
        // give null.
        string nombre = Path.GetFileNameWithoutExtension(ruta);
        int sufijo = nombre.LastIndexOf('_');
        return sufijo >= 0 && int.TryParse(nombre[(sufijo + 1)..], out int indice) ? indice : null;
    }

    private async Task AlRepetirUnaFoto(int indice)
    {
        // Does nothing while another capture holds _sesionEnCurso, and only retakes photos in Foto
        // mode within the session's photo count.
        if (_evento is null || _acciones is null || _carpetas is null || _sesionEnCurso is not null) return;
        if (_acciones.Modo != ModoCaptura.Foto || indice < 1 || indice > _acciones.FotosDeLaSesion.Count) return;

        // The countdown is paused during the question and restarted if the guest declines or no
        // camera is found.
        PararCuentaAtrasFinal();
        if (!await ConfirmarAsync(Textos.T("Cab_RepetirFoto"), Textos.T("Cab_RepetirFotoPregunta", indice), Textos.T("Cab_RepetirFoto"), peligro: true))
        {
            ArrancarCuentaAtrasFinal();
            return;
        }
        if (!await HayCamaraAsync())
        {
            ArrancarCuentaAtrasFinal();
            return;
        }

        // The event and actions are copied to locals so that every later step after the awaits
        // works on this same session.
        Evento evento = _evento;
        AccionesDeCabina acciones = _acciones;
        // The previous result is kept so the share screen can be restored if the retake produces
        // nothing.
        var resultadoAnterior = acciones.Resultado;
        RegistroEnDisco.Anotar("cabina", $"Repitiendo la foto {indice} de la sesión {acciones.NombreDeSesion}.");

        // A non-null _sesionEnCurso blocks further retakes and supplies the motor's token. The
        // finally block always disposes it, clears it and resets _retomandoFoto, whatever the
        // outcome.
        _retomandoFoto = true;
        _sesionEnCurso = new CancellationTokenSource();
        string? nuevaRuta;
        try
        {
            var testigo = _sesionEnCurso.Token;
            ModoCaptura modo = acciones.Modo == ModoCaptura.AiPhoto
                ? ModoCaptura.AiPhoto
                : ModoCaptura.Foto;

            TextoCuenta.Text = "";
            // The shutter sound stays off until the motor's Destello event turns it on for the
            // actual shot.
            _sonarAlDisparar = false;
            await AplicarElFlashDeLaCamaraAsync(evento.Captura, modo);
            _ultimaFoto = null;
            MostrarRevision(null);
            _vistaCongelada = false;
            Mostrar(PantallaCaptura);
            await _camara.IniciarVistaEnVivoAsync();
            // Live chroma keying is started only outside AiPhoto mode, and stopped again after
            // capture.
            if (modo != ModoCaptura.AiPhoto) ArrancarElCromaEnVivo(evento);

            var motor = new MotorDeSesion(evento.Captura, acciones, new RelojDelSistema()) { Modo = modo };
            // Each motor event touches controls, so every handler runs through Dispatcher.Invoke
            // on the UI thread.
            motor.CuentaAtras += queda => Dispatcher.Invoke(() =>
            {
                TextoCuenta.Text = queda > 0 ? queda.ToString() : "";
                AnimarLaCuenta(queda);
                if (queda > 0 && evento.Captura.Sonidos.CuentaAtras) _sonidos.CuentaAtras();
                // With one second left, AdelantarDisparoAsync(1000) is called without awaiting it.
                if (queda == 1) _camara.AdelantarDisparoAsync(1000);
            });
            motor.Destello += () => Dispatcher.Invoke(() =>
            {
                _sonarAlDisparar = evento.Captura.Sonidos.Disparo;
                if (ReglasDelFlash.DebeDestellarLaPantalla(ModoCaptura.Foto, evento.Pantallas.Captura.PantallaFlashBlanca, false)) Destellar();
            });
            motor.FotoTomada += (_, ruta) => Dispatcher.Invoke(() => _ultimaFoto = ruta);
            motor.Aviso += texto => Dispatcher.Invoke(() => MostrarAviso(texto));
            // Each state change decides which overlays show. The review bar runs only in Revisando
            // with a positive review time; any other state stops it.
            motor.EstadoCambiado += estado => Dispatcher.Invoke(() =>
            {
                ActualizarAspa(estado);
                MostrarLaCuenta(estado == EstadoSesion.CuentaAtras);
                MostrarSayCheese(estado == EstadoSesion.Capturando);
                MostrarRevision(estado == EstadoSesion.Revisando ? _ultimaFoto : null);
                if (estado == EstadoSesion.Revisando && motor.SegundosDeRevision > 0) ArrancarBarraDeRevision(motor.SegundosDeRevision);
                else PararBarraDeRevision();
            });

            try
            {
                // Cancellation gives null silently. Any other exception shows its message as a
                // problem and also gives null, so the code below handles both as "no new photo".
                nuevaRuta = await motor.RetomarAsync(indice, destelloAntesDelDisparo: true, testigo);
            }
            catch (OperationCanceledException)
            {
                nuevaRuta = null;
            }
            catch (Exception ex)
            {
                MostrarProblema(Textos.T("Cab_SesionInterrumpida", ex.Message));
                nuevaRuta = null;
            }

            // The capture overlays, chroma and live view are stopped here after a normal or failed
            // capture, but not if an earlier step in the try threw.
            MostrarSayCheese(false);
            PararBarraDeRevision();
            PararElCromaEnVivo();
            await PararLaVistaEnVivoAsync();
        }
        finally
        {
            _sesionEnCurso?.Dispose();
            _sesionEnCurso = null;
            _retomandoFoto = false;
        }

        // Returning to the share screen is decided after capture: only when the root is visible
        // and the PIN screen is not showing.
        bool puedeVolverACompartir = Raiz.Visibility == Visibility.Visible && !EstaBloqueada;
        if (nuevaRuta is null)
        {
            RegistroEnDisco.Anotar("cabina", $"Repetición de la foto {indice} cancelada o fallida.");
            if (puedeVolverACompartir && resultadoAnterior is not null) MostrarResultado(resultadoAnterior);
            return;
        }

        RegistroEnDisco.Anotar("cabina", $"Foto {indice} repetida: {Path.GetFileName(nuevaRuta)}.");
        MostrarElSplash(true);
        try
        {
            // Replaces the photo and recomposes with no cancellation. If the event prints
            // automatically, one sheet is printed, tracked as a non-manual print so no countdown
            // restart or error popup comes from the print button.
            await acciones.ReponerFotoYRecomponerAsync(indice, nuevaRuta, CancellationToken.None);
            if (evento.Impresion.ImprimirAutomaticamente)
                await TrackPrintAsync(acciones.NombreDeSesion, false,
                    async step => await acciones.Imprimir(1, step));
        }
        catch (Exception ex)
        {
            MostrarProblema(Textos.T("Cab_SesionInterrumpida", ex.Message));
        }
        finally
        {
            MostrarElSplash(false);
        }

        if (!puedeVolverACompartir) return;
        // Falls back to the previous result if recomposition left no Resultado.
        MostrarResultado(acciones.Resultado ?? resultadoAnterior);
    }

    /// <summary>
    /// Asks for confirmation with the clip wording for Boomerang and Video. It then clears the
    /// session's files in the background and immediately starts a new session in the same mode, or
    /// in ModoPorDefecto if no actions exist.
    /// </summary>
    private async void AlBorrarYRepetir(object sender, RoutedEventArgs e)
    {
        PararCuentaAtrasFinal();
        ModoCaptura? modoARepetir = _acciones?.Modo;
        string clave = modoARepetir is ModoCaptura.Boomerang or ModoCaptura.Video
            ? "Cab_BorrarYRepetirPreguntaClip"
            : "Cab_BorrarYRepetirPregunta";
        if (!await ConfirmarAsync(Textos.T("Cab_BorrarYRepetir"), Textos.T(clave), Textos.T("Cab_BorrarYRepetir"), true, null, true))
        {
            ArrancarCuentaAtrasFinal();
            return;
        }
        if (_acciones is not null && _carpetas is not null)
        {
            var sesion = _acciones.NombreDeSesion;
            // The final GIF is detached and its Source cleared before the session's files are
            // removed in the background.
            DesengancharGifFinal();
            GifFinal.Stop();
            GifFinal.Source = null;
            var evento = _evento;
            var carpetas = _carpetas;
            // Runs without awaiting, so the new session starts at once. The locals keep the
            // background work on this session's name and folders even if the fields change
            // meanwhile.
            _ = Task.Run(() =>
            {
                try
                {
                    // Si el repositorio no borra la sesión, se barren sus archivos de las carpetas.
                    if (evento is not null && RepositorioDeEventos.BorrarSesiones(evento, new[] { sesion }) > 0)
                        return;
                    // This fallback sweep collects files whose names start with the session name
                    // across the six output folders. It tries to send them to the recycle bin
                    // first, and if that returns false, deletes them one by one, ignoring IO and
                    // permission errors per file.
                    var archivos = new[] { carpetas.Originals, carpetas.Prints, carpetas.PrintsThumb, carpetas.Animated, carpetas.Videos, carpetas.Singles }
                        .Where(Directory.Exists)
                        .SelectMany(c => Directory.EnumerateFiles(c, sesion + "*"))
                        .ToList();
                    if (archivos.Count == 0 || Papelera.Enviar(archivos)) return;
                    foreach (string ruta in archivos)
                    {
                        try { File.Delete(ruta); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception type name is logged, and the new session still starts.
                    RegistroEnDisco.Anotar("cabina", $"No se pudo borrar la sesión {sesion} al repetir: {ex.GetType().Name}");
                }
            });
        }
        PrepararInicio();
        await ArrancarSesionAsync(modoARepetir ?? ModoPorDefecto);
    }

    private bool EstaBloqueada => PantallaPin.Visibility == Visibility.Visible;

    /// <summary>
    /// Used both when the idle countdown expires and by the finish button. It closes any open
    /// question, tears down countdown, GIF, review and print-button state, then shows the start
    /// screen.
    /// </summary>
    private void VolverAInicio()
    {
        CerrarLaPreguntaQueHubiera();
        PararCuentaAtrasFinal();
        TextoCuentaAtrasFinal.Text = "";
        DesengancharGifFinal();
        GifFinal.Stop();
        MostrarSayCheese(false);
        MostrarRevision(null);
        PararBarraDeRevision();
        ResetPrintButton();
        PrepararInicio();
        Mostrar(PantallaInicio);
    }

    private void AlImprimir(object sender, RoutedEventArgs e)
    {
        // Taps are ignored while _printButton refuses them, and a missing strip file only shows a
        // notice.
        if (!_printButton.AcceptsTap)
            return;
        if (_tiraMostrada is null || !File.Exists(_tiraMostrada)) { MostrarAviso(Textos.T("Cab_SinTiraQueImprimir")); return; }
        PararCuentaAtrasFinal();
        ImprimirLaTira();
    }

    /// <summary>
    /// For the session the actions are working on, the count comes from _acciones.HojasImpresas;
    /// for any other displayed session, it comes from the separate _hojasDeLaSesion counter.
    /// </summary>
    private int HojasDeLaSesionMostrada() =>
        _acciones is not null && _acciones.NombreDeSesion == _sesionMostrada
            ? _acciones.HojasImpresas
            : _hojasDeLaSesion;

    private async void ImprimirLaTira()
    {
        if (!_printButton.AcceptsTap)
            return;
        int jaImpresas = HojasDeLaSesionMostrada();
        if (_evento is not null)
        {
            // Asks CalculoDeCopias whether one more sheet is allowed, given this session's sheets
            // and the event total. A refusal shows the reason and restarts the countdown.
            var motivo = CalculoDeCopias.MotivoParaNoImprimir(_evento.Impresion, hojasPedidas: 1,
                hojasDeLaSesion: jaImpresas, hojasDelEvento: _sesiones?.HojasImpresas() ?? 0);
            if (motivo is not null)
            {
                MostrarProblema(motivo);
                ArrancarCuentaAtrasFinal();
                return;
            }
        }
        string? sesion = _sesionMostrada;
        // The session name is captured before the await. A live session prints through _acciones,
        // and any other session prints the displayed strip file.
        bool porLasAcciones = _acciones is not null && _acciones.NombreDeSesion == sesion;
        if (sesion is null) return;

        var envio = await TrackPrintAsync(sesion, manual: true, async step =>
            porLasAcciones
                ? await _acciones!.Imprimir(1, step)
                : await ImprimirTiraMostradaAsync(1));

        // Only the strip-file path updates counters here: the local one only if the screen still
        // shows the same session, and the store's per-session total in every successful case.
        if (envio is not null && envio.Correcto && !porLasAcciones && sesion == _sesionMostrada)
        {
            _hojasDeLaSesion++;
        }
        if (envio is not null && envio.Correcto && !porLasAcciones)
        {
            _sesiones?.SumarHojas(sesion, 1);
            ActualizarBotonesDeCompartir();
        }
    }

    private async Task<ResultadoDeEnvio> TrackPrintAsync(string session, bool manual,
        Func<System.Action<string>, Task<ResultadoDeEnvio>> send)
    {
        // A print for a different session discards the button state that belonged to the previous
        // one.
        if (session != _printSession) ResetPrintButton();
        // When TryStart gives no ticket, the print is still sent, but with no progress display and
        // no state changes.
        if (_printButton.TryStart() is not { } ticket)
            return await send(_ => { });

        _printSession = session;
        PaintPrintButton();

        ResultadoDeEnvio? envio = null;
        try
        {
            envio = await send(step =>
                Dispatcher.BeginInvoke(() =>
                {
                    // Steps are posted with BeginInvoke. ReportStep rejects steps carrying a
                    // ticket that is no longer current. A manual print that moves from Sending to
                    // Printing restarts the idle countdown.
                    bool estabaEnEspera = _printButton.Phase == PrintButtonPhase.Sending;
                    if (!_printButton.ReportStep(ticket, step)) return;
                    PaintPrintButton();
                    if (manual && estabaEnEspera && _printButton.Phase == PrintButtonPhase.Printing)
                        ArrancarCuentaAtrasFinal();
                }));
            return envio;
        }
        finally
        {
            // Finish returns true only for the current ticket, so a superseded print shows no
            // error and repaints nothing. If send throws, envio is null, the print is finished as
            // failed, and the exception still propagates.
            if (_printButton.Finish(ticket, envio is not null && envio.Correcto))
            {
                if (manual && envio is not null && !envio.Correcto)
                    MostrarProblema(envio.Error ?? Textos.T("Cab_NoImprime"));
                if (_printButton.Phase == PrintButtonPhase.Printing)
                    StartPrintConfirmation(ticket);
                ActualizarBotonesDeCompartir();
                if (manual) ArrancarCuentaAtrasFinal();
            }
        }
    }

    /// <summary>
    /// Runs TrackPrintAsync on the UI thread from any caller; Unwrap turns the nested task into the
    /// print's own result.
    /// </summary>
    private Task<ResultadoDeEnvio> TrackAutomaticPrint(string session,
        Func<System.Action<string>, Task<ResultadoDeEnvio>> send)
        => Dispatcher.InvokeAsync(() => TrackPrintAsync(session, manual: false, send)).Task.Unwrap();

    /// <summary>
    /// Only one confirmation timer exists at a time. It stops itself on its first tick, so it fires
    /// once after ConfirmationTime, and it refreshes the buttons only if EndConfirmation accepts
    /// the ticket.
    /// </summary>
    private void StartPrintConfirmation(int ticket)
    {
        _printConfirmationTimer?.Stop();
        _printConfirmationTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = PrintButtonState.ConfirmationTime
        };
        _printConfirmationTimer.Tick += (sender, _) =>
        {
            ((System.Windows.Threading.DispatcherTimer)sender!).Stop();
            if (!_printButton.EndConfirmation(ticket)) return;
            ActualizarBotonesDeCompartir();
        };
        _printConfirmationTimer.Start();
    }

    private void ResetPrintButton()
    {
        _printConfirmationTimer?.Stop();
        _printButton.Reset();
        _printSession = null;
        PaintPrintButton();
    }

    /// <summary>
    /// Repaints only share buttons on the "imprimir" channel, with the current phase and
    /// percentage.
    /// </summary>
    private void PaintPrintButton()
    {
        foreach (var boton in CapasCompartir.Children.OfType<FrameworkElement>())
        {
            if (boton.Tag is CapaBotonDeCompartir { Canal: "imprimir" })
                PintorDePantalla.PaintPrintPhase(boton, _printButton.Phase, _printButton.Percent);
        }
    }

    private void ActualizarBotonesDeCompartir()
    {
        if (_evento is null) return;
        bool hayTira   = _tiraMostrada is not null && File.Exists(_tiraMostrada);
        bool hayGif    = _gifMostrado is not null && File.Exists(_gifMostrado);
        // A limit of 0 means no limit, so imprMax stays false when LimitarImpresiones is off.
        int maximo     = _evento.Impresion.LimitarImpresiones ? _evento.Impresion.MaximoPorSesion : 0;
        bool imprMax   = maximo > 0 && HojasDeLaSesionMostrada() >= maximo;
        // El botón imprimir sólo aparece si el evento quiere botón de imprimir y, en una caricatura,
        // sólo si el evento quiere que la caricatura se imprima.
        bool botonImpr = _evento.Impresion.MostrarBotonImprimir
                         && (_acciones?.Modo != ModoCaptura.Caricatura || _evento.Captura.Caricatura.SeImprime);

        foreach (var fe in CapasCompartir.Children.OfType<FrameworkElement>())
        {
            switch (fe.Tag)
            {
                case CapaBotonDeCompartir { Canal: "imprimir" }:
                    // A limit of 2 with 2 sheets printed hides an idle print button. While
                    // _printButton refuses taps the button stays visible, so a print in progress
                    // keeps showing its phase.
                    fe.Visibility = hayTira && (!imprMax || !_printButton.AcceptsTap) && botonImpr
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    PintorDePantalla.PaintPrintPhase(fe, _printButton.Phase, _printButton.Percent);
                    break;
                case CapaBotonDeCompartir { Canal: "qr" }:     fe.Visibility = _urlDelQr is not null ? Visibility.Visible : Visibility.Collapsed; break;
                case CapaBotonDeCabina { Accion: "alternar" }: fe.Visibility = hayTira && hayGif ? Visibility.Visible : Visibility.Collapsed; break;
            }
        }
        CompactarPanelLateral();
        AjustarCopiaAlPanel();
    }

    /// <summary>
    /// Only in the side-panel layout, the Y positions of all share buttons and of the "alternar"
    /// and "repetir" buttons are collected in order. The visible ones are then moved into the
    /// topmost positions. For buttons at 100, 200 and 300 with the middle one hidden, the visible
    /// ones end at 100 and 200.
    /// </summary>
    private void CompactarPanelLateral()
    {
        if (_evento?.Pantallas.Compartir.UbicacionIconos != UbicacionIconosCompartir.PanelLateral) return;
        var sitios = CapasCompartir.Children.OfType<FrameworkElement>()
            .Where(e => e.Tag is CapaBotonDeCompartir or CapaBotonDeCabina { Accion: "alternar" or "repetir" })
            .OrderBy(e => ((Capa)e.Tag).Y)
            .ToList();
        if (sitios.Count == 0) return;

        var hueco = sitios.Select(e => ((Capa)e.Tag).Y).ToList();
        int i = 0;
        foreach (var boton in sitios.Where(e => e.Visibility == Visibility.Visible))
            Canvas.SetTop(boton, hueco[i++]);
    }
}
