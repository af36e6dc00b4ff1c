/*
 * Starts and runs one guest capture session in the cabin window, and handles the camera, flash and
 * printer callbacks around it. A start request first passes several guards: no session already
 * running or starting, an event and its folders are loaded, the plan allows the mode, the sticker
 * helper is present, FFmpeg is present for clip modes, and a camera is connected. It then may ask
 * the guest for a name, a template and an AI style. After that it builds a per-session
 * AccionesDeCabina and MotorDeSesion, routes their events to the screen through the Dispatcher,
 * runs the engine and saves and shows the outcome. The fields _sesionEnCurso and _arrancandoSesion
 * are shared by the whole start flow and together keep a second start from slipping in.
 */
using System.Windows;
using System.Windows.Controls;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Printing;
using TorvoTec.RedLocal;
using TorvoTec.Storage;
using static TorvoTec.Storage.EventosBorrados;

namespace TorvoTec.App.Cabina;

/// <summary>
/// La ventana de la cabina: lo que ve el invitado en la pantalla grande.
/// </summary>
public partial class VentanaCabina : Window, IControlRemotoDeCabina
{
    /// <summary>
    /// Each early return leaves the window as it was. Once the camera check starts, every exit that
    /// abandons the start removes the entry screen first, either directly or before a prompt.
    /// Nothing is saved unless the engine reports success.
    /// </summary>
    private async Task ArrancarSesionInternaAsync(ModoCaptura modo)
    {
        // _arrancandoSesion covers the awaited camera check and guest prompts, and _sesionEnCurso
        // covers the running session. A second call made during either of them returns here
        // without effect.
        if (_sesionEnCurso is not null || _arrancandoSesion || _evento is null || _plantilla is null || _carpetas is null || _sesiones is null)
        {
            return;
        }

        if (ConfiguracionCaptura.RequierePro(modo) && !App.ModosPro)
        {
            RegistroEnDisco.Anotar("cabina", $"Modo {modo} pedido sin plan Pro: no se arranca la sesión.");
            MostrarAviso(Textos.T("Cab_ModoRequierePro", PintorDePantalla.EtiquetaDelModo(modo)));
            return;
        }

        if (modo == ModoCaptura.Sticker && !Media.Stickers.AyudanteDeStickers.Disponible)
        {
            RegistroEnDisco.Anotar("cabina", "Modo Sticker pedido sin el ayudante de stickers: no se arranca la sesión.");
            Alertas.Error(Textos.T("Cab_Sticker_SinAyudante"), Textos.T("Cab_Sticker_NoDisponible"));
            return;
        }

        // Los modos que graban clip necesitan FFmpeg.
        if (modo is not (ModoCaptura.Foto or ModoCaptura.Sticker or ModoCaptura.Caricatura or ModoCaptura.AiPhoto) && !Media.Ffmpeg.Disponible)
        {
            RegistroEnDisco.Anotar("cabina", $"Modo {modo} pedido sin FFmpeg: no se arranca la sesión.");
            Alertas.Error(Textos.T("Cab_SinFfmpegAlEmpezar"), Textos.T("Cab_NoSePudoGrabar"));
            return;
        }

        // The flag is raised before the first await and cleared in finally, so it cannot stay
        // stuck if the camera check throws. The stopwatch is restarted whenever the entry screen
        // is shown again after a prompt, and it is finally handed to QuitarLaEntradaDeSesionAsync.
        _arrancandoSesion = true;
        var entrada = System.Diagnostics.Stopwatch.StartNew();
        EnsenarLaEntradaDeSesion(modo);
        bool hay;
        try { hay = await HayCamaraAsync(); }
        finally { _arrancandoSesion = false; }
        if (!hay)
        {
            QuitarLaEntradaDeSesion();
            return;
        }
        // The event is captured locally so that, after each awaited prompt, ReferenceEquals can
        // tell whether _evento was replaced or cleared meanwhile; in that case the start is
        // dropped.
        var evento = _evento;
        // A mode-specific default template wins; otherwise the window's current template is used.
        var plantilla = DefaultTemplate(evento, modo) ?? _plantilla;

        // La caricatura pregunta el nombre y el mensaje del invitado solo si el evento lo pide.
        string? nombreDelInvitado = null;
        string? mensajeDelInvitado = null;
        if (modo == ModoCaptura.Caricatura && evento.Captura.Caricatura.PedirNombre)
        {
            // The entry screen is hidden while the dialog is up, and the flag is raised again so
            // other start requests are ignored until the guest answers.
            QuitarLaEntradaDeSesion();
            _arrancandoSesion = true;
            (string Nombre, string Mensaje)? datos;
            try { datos = await PedirElNombreAsync(); }
            finally { _arrancandoSesion = false; }
            // A null answer means the guest cancelled. The entry screen is already hidden at this
            // point, so returning is enough.
            if (datos is null || !ReferenceEquals(_evento, evento))
            {
                return;
            }
            (nombreDelInvitado, mensajeDelInvitado) = datos.Value;
            EnsenarLaEntradaDeSesion(modo);
            entrada.Restart();
        }

        var elegibles = GuestTemplateChoices(evento, modo, plantilla);
        // The picker only appears for two or more candidates. With zero or one candidate, the
        // template chosen above is kept.
        if (elegibles.Count > 1)
        {
            QuitarLaEntradaDeSesion();
            _arrancandoSesion = true;
            Plantilla? eleccion;
            try { eleccion = await AskTemplateAsync(elegibles); }
            finally { _arrancandoSesion = false; }
            if (eleccion is null || !ReferenceEquals(_evento, evento))
            {
                return;
            }
            plantilla = eleccion;
            EnsenarLaEntradaDeSesion(modo);
            entrada.Restart();
        }

        // Si el evento ofrece varios estilos de IA, el invitado elige uno; si solo hay uno, se usa ese.
        TorvoTec.Core.Modelo.AiStyleChoice? styleAi = null;
        var estilosDelInvitado = modo == ModoCaptura.AiPhoto
            ? evento.Efectos.AiEffect.GuestChoices
            : Array.Empty<TorvoTec.Core.Modelo.AiStyleChoice>();
        if (estilosDelInvitado.Count > 1)
        {
            QuitarLaEntradaDeSesion();
            _arrancandoSesion = true;
            (TorvoTec.Core.Modelo.AiStyleChoice? Estilo, bool Cancelada) eleccion;
            try { eleccion = await ElegirElEstiloDeIaAsync(modo, evento.Efectos.AiEffect); }
            finally { _arrancandoSesion = false; }
            // The chosen Estilo may itself be null, so only Cancelada aborts the start.
            if (eleccion.Cancelada || !ReferenceEquals(_evento, evento))
            {
                return;
            }
            styleAi = eleccion.Estilo;
            EnsenarLaEntradaDeSesion(modo);
            entrada.Restart();
        }
        else if (estilosDelInvitado.Count == 1)
        {
            styleAi = estilosDelInvitado[0];
        }

        // A non-null token source marks the session as running for the guard above. Its token
        // reaches the engine, and the finally block disposes it and clears it so the next start is
        // admitted.
        _sesionEnCurso = new CancellationTokenSource();
        try
        {
            var testigo = _sesionEnCurso.Token;
            // Clears what the previous session left on screen: thumbnails, countdown text, last
            // photo, review image and review bar. The pending shutter sound is cleared as well.
            MiniaturasCaptura.Items.Clear();
            _sonarAlDisparar = false;
            await AplicarElFlashDeLaCamaraAsync(evento.Captura, modo);

            TextoCuenta.Text = string.Empty;
            _ultimaFoto = null;
            MostrarRevision(null);
            PararBarraDeRevision();
            // Cada sesión arranca con la vista en vivo.
            _vistaCongelada = false;
            Mostrar(PantallaCaptura);
            // Live view is started before the entry screen is removed, so the capture screen is
            // not left empty.
            await _camara.IniciarVistaEnVivoAsync();
            await QuitarLaEntradaDeSesionAsync(entrada);

            // The session number feeds the actions, the log line and GuardarSesionDeClip.
            var numero = _sesiones.SiguienteNumero();
            // The previous session's actions stop listening for the pose before they are replaced.
            _acciones?.DejarDeEscucharLaPose();
            _acciones = new AccionesDeCabina(evento, plantilla, _camara, _carpetas, numero, App.Ajustes.Exportacion)
            {
                Modo = modo,
                NombreDelInvitado = nombreDelInvitado,
                MensajeDelInvitado = mensajeDelInvitado,
                AiStyle = styleAi,
            };
            _acciones.Problema += MostrarProblema;
            // Handlers use this local instead of _acciones, so they keep pointing at this
            // session's actions even after a later session replaces the field.
            var accionesDeLaSesion = _acciones;
            // Dispatcher.Invoke runs the UI work on the interface thread and blocks the raising
            // thread until that work finishes.
            _acciones.HojasSumadas += hojas => Dispatcher.Invoke(() => _sesiones?.SumarHojas(accionesDeLaSesion.NombreDeSesion, hojas));
            _acciones.GrabacionEmpezada += EnsenarLaGrabacion;
            _acciones.GrabacionTerminada += QuitarLaGrabacion;
            _acciones.FotoRecibida += () => Dispatcher.Invoke(() => MostrarElSplashDeLaFoto(evento.Textos.Procesando));
            _acciones.AvanceDeLaIa += paso => Dispatcher.Invoke(() => MostrarElSplash(true, paso));
            _acciones.AiEffectStarted += () => Dispatcher.Invoke(() =>
            {
                MostrarElSplash(true, Textos.T("Cab_Splash_Ia"));
                ShowAiMagicInSplash(true);
            });
            _acciones.TrackPrint = send => TrackAutomaticPrint(accionesDeLaSesion.NombreDeSesion, send);
            // The sheets already printed are read from _sesiones at the moment of the call, or
            // count as 0 when there is no session store.
            _acciones.MotivoParaNoImprimir = (hojas, deLaSesion) =>
                CalculoDeCopias.MotivoParaNoImprimir(evento.Impresion, hojas, deLaSesion, _sesiones?.HojasImpresas() ?? 0);
            _acciones.EscucharAlExportador();
            _acciones.EscucharLaPose();
            // The live chroma is started in every mode except AiPhoto.
            if (modo != ModoCaptura.AiPhoto)
            {
                ArrancarElCromaEnVivo(evento);
            }

            var motor = new MotorDeSesion(evento.Captura, _acciones, new RelojDelSistema()) { Modo = modo };
            _motor = motor;
            RegistroEnDisco.Anotar("cabina", $"Sesión {numero} del evento {evento.Id}, modo {modo}.");

            motor.AlFallarLaFoto = (indice, fallosSeguidos) =>
                Dispatcher.Invoke(() => AvisarQueLaFotoFallo(indice, fallosSeguidos));
            motor.Aviso += texto => Dispatcher.Invoke(() => MostrarAviso(texto));
            // These logging handlers run in addition to the UI handlers of the same events
            // subscribed further down; each subscription adds its own handler.
            motor.EstadoCambiado += estado => RegistroEnDisco.Anotar("cabina", $"Estado: {estado}");
            motor.FotoTomada += (indice, ruta) => RegistroEnDisco.Anotar("cabina", $"Foto {indice} guardada: {System.IO.Path.GetFileName(ruta)}");
            motor.FotoDescartada += indice => RegistroEnDisco.Anotar("cabina", $"Foto {indice} descartada por el invitado.");
            var sonidos = evento.Captura.Sonidos;

            // La pantalla y el sonido de la cuenta atrás.
            motor.CuentaAtras += queda => Dispatcher.Invoke(() =>
            {
                // Positive values show the number, and zero clears it. For a countdown of 3, 2, 1,
                // 0 the screen shows "3", "2", "1" and then nothing; a sound is played for 3, 2
                // and 1 if the event enables it.
                TextoCuenta.Text = queda > 0 ? queda.ToString() : string.Empty;
                AnimarLaCuenta(queda);
                if (queda > 0 && sonidos.CuentaAtras)
                {
                    _sonidos.CuentaAtras();
                }

                // On the last second in Foto or AiPhoto mode, the camera is called with 1000. The
                // returned task is not awaited, so the UI thread does not wait for it.
                if (queda == 1 && (modo == ModoCaptura.Foto || modo == ModoCaptura.AiPhoto))
                {
                    _camara.AdelantarDisparoAsync(1000);
                }
            });

            // Estos llegan desde el hilo de la cámara: cualquier toque a la pantalla va por el hilo
            // de la interfaz.
            motor.Destello += () => Dispatcher.Invoke(() =>
            {
                // This flag is consumed by AlDispararLaCamara, which plays the shutter sound once
                // and clears it. Gif and Boomerang never set it.
                _sonarAlDisparar = sonidos.Disparo && modo is not ModoCaptura.Gif and not ModoCaptura.Boomerang;
                if (ReglasDelFlash.DebeDestellarLaPantalla(
                    modo, evento.Pantallas.Captura.PantallaFlashBlanca, evento.Captura.Boomerang.FlashDePantalla))
                {
                    Destellar();
                }
            });
            // Y cada foto tomada deja su miniatura en el marco de al lado de la cámara.
            motor.FotoTomada += (indice, ruta) => Dispatcher.Invoke(() =>
            {
                // The path is kept so that the review states can show the last photo.
                _ultimaFoto = ruta;
                AnadirMiniatura(indice, ruta);
            });
            motor.FotoDescartada += indice => Dispatcher.Invoke(() =>
            {
                // A discarded photo empties its thumbnail slot and the review image.
                _ultimaFoto = null;
                VaciarMiniatura(indice);
                MostrarRevision(null);
            });

            motor.EstadoCambiado += estado => Dispatcher.Invoke(() =>
            {
                ActualizarAspa(estado);
                MostrarLaCuenta(estado == EstadoSesion.CuentaAtras);
                MostrarSayCheese(estado == EstadoSesion.Capturando && modo != ModoCaptura.Gif);
                // Here "or" combines patterns, so this reads as capturing while the mode is Foto
                // or Gif; Sticker, Caricatura and the other modes fall into the else branch.
                if (estado == EstadoSesion.Capturando && modo is ModoCaptura.Foto or ModoCaptura.Gif)
                {
                    MostrarElTrabajoDeLaFoto(evento.Textos.CapturandoParaElInvitado);
                }
                else
                {
                    CajaAvisoCaptura.Visibility = Visibility.Collapsed;
                }
                MostrarElSplash(estado == EstadoSesion.Procesando);
                if (estado == EstadoSesion.Procesando)
                {
                    // Live view is stopped without awaiting, because this handler runs
                    // synchronously inside Dispatcher.Invoke.
                    _ = PararLaVistaEnVivoAsync();
                }

                // The last photo stays visible through review, processing and sharing, and the
                // image is cleared in every other state.
                MostrarRevision(estado is EstadoSesion.Revisando or EstadoSesion.Procesando or EstadoSesion.Compartiendo ? _ultimaFoto : null);
                AprobarFoto.Visibility = estado == EstadoSesion.Revisando && motor.AwaitsApproval
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // Sin aprobación, la barra de revisión avanza durante los segundos de revisión.
                if (estado == EstadoSesion.Revisando && motor.SegundosDeRevision > 0 && !motor.AwaitsApproval)
                {
                    ArrancarBarraDeRevision(motor.SegundosDeRevision);
                }
                else
                {
                    PararBarraDeRevision();
                }

            });

            // The engine awaits this delegate when a photo needs the guest's approval.
            motor.WaitForApproval = WaitForPhotoApprovalAsync;

            // In Gif and Boomerang modes the count is logged as clips and no photo thumbnails are
            // created.
            var fotos = MotorDeSesion.FotosNecesarias(plantilla, evento.Captura, modo);
            RegistroEnDisco.Anotar("cabina", modo is ModoCaptura.Gif or ModoCaptura.Boomerang ? $"Modo {modo}: {fotos} clip(s)." : $"Modo {modo}: la plantilla «{plantilla.Nombre}» pide {fotos} foto(s).");
            CrearMiniaturas(modo is ModoCaptura.Gif or ModoCaptura.Boomerang ? 0 : fotos);
            bool correcta;
            try
            {
                correcta = await motor.EjecutarAsync(fotos, true, testigo);
            }
            catch (OperationCanceledException)
            {
                correcta = false;
            }
            catch (Exception ex)
            {
                MostrarProblema(Textos.T("Cab_SesionInterrumpida", ex.Message));
                correcta = false;
            }

            // Cleanup runs after both success and failure: the engine reference is dropped, and
            // the chroma and live view are stopped.
            _motor = null;
            MostrarSayCheese(false);
            PararElCromaEnVivo();
            await PararLaVistaEnVivoAsync();

            // A recorded clip comes first. If there is none, Gif mode falls back to the MP4 and
            // then the GIF path of the actions. For example, Gif mode with no engine clip and
            // RutaMp4 null takes RutaGif, while Foto mode with no clip gives null and moves on to
            // the photo result.
            var enElCarrete = motor.Clips.Count > 0 ? motor.Clips[0] : modo == ModoCaptura.Gif ? _acciones?.RutaMp4 ?? _acciones?.RutaGif : null;
            if (correcta && enElCarrete is not null)
            {
                GuardarSesionDeClip(numero, modo, enElCarrete);
                MostrarClip(enElCarrete);
            }
            else if (correcta && _acciones?.Resultado is { } resultado)
            {
                GuardarSesion(resultado);
                MostrarResultado(resultado);
                if (modo == ModoCaptura.Caricatura && _acciones?.TrazosDeLaCaricatura is { } trazos)
                {
                    DibujarLaCaricatura(trazos);
                }
            }
            else if (Raiz.Visibility == Visibility.Visible && !EstaBloqueada)
            {
                VolverAInicio();
            }

            _acciones?.DejarDeEscucharLaPose();
        }
        finally
        {
            // Runs even when the engine throws before the try/catch around it, so _sesionEnCurso
            // never stays set.
            _sesionEnCurso?.Dispose();
            _sesionEnCurso = null;
        }
    }

    /// <summary>
    /// El evento de esta cabina ha sido borrado desde otro equipo: no se recrea. Se deja
    /// constancia en el registro, se avisa al operador y se vuelve a la lista de eventos.
    /// </summary>
    private void AvisarDeEventoBorrado(Borrado borrado)
    {
        // Invoke takes an async lambda, so it returns to the caller once the lambda reaches its
        // first await; the rest of the lambda continues on the UI thread. Deletions of other
        // events are ignored by comparing the Id.
        Dispatcher.Invoke(async () =>
        {
            if (_evento is null || borrado.Id != _evento.Id)
            {
                return;
            }

            RegistroEnDisco.Anotar("cabina", $"El evento «{borrado.Nombre}» fue borrado en {borrado.Equipo} el {borrado.Cuando:dd/MM/yyyy HH:mm}; no se recrea.");
            // The date and the time are passed to the text as separate strings, and a blank line
            // separates them from the rest of the message.
            var accion = Textos.T("Cab_EventoBorrado", borrado.Nombre, borrado.Equipo, borrado.Cuando.ToString("dd/MM/yyyy"), borrado.Cuando.ToString("HH:mm")) + Environment.NewLine + Environment.NewLine + Textos.T("Cab_EventoBorradoResto");
            await ConfirmarAsync(Textos.T("Cab_EventoBorradoTitulo"), accion, Textos.T("Cab_Entendido"));
            MostrarEventos();
        });
    }

    private void AlAvisarLaImpresora(string incidencia)
    {
        // BeginInvoke does not block the caller. No extra alert is raised while a print alert is
        // already showing.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (Avisos.HayAlertaDeImpresion)
            {
                return;
            }
            Alertas.Aviso(Textos.T("Imp_IncidenciaWcm", IncidenciasDelWcm.Describir(incidencia)), Textos.T("Imp_Cabecera"));
        }));
    }

    private void AlProgresarLaImpresion(ProgresoDeImpresion progreso)
    {
        Dispatcher.BeginInvoke(new Action(() => Avisos.SeguirLaImpresion(progreso)));
    }

    private void AlDispararLaCamara()
    {
        // Plays the shutter sound at most once for each flash handler that set the flag, because
        // the flag is cleared before the sound is played.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_sonarAlDisparar)
            {
                return;
            }
            _sonarAlDisparar = false;
            _sonidos.Disparo();
        }));
    }

    private async Task AplicarElFlashDeLaCamaraAsync(ConfiguracionCaptura captura, ModoCaptura modo)
    {
        // Flash control only applies when the camera is a ServicioDeCamara; with any other camera
        // this does nothing.
        if (_camara is not ServicioDeCamara servicio)
        {
            return;
        }

        var estado = _estadoDeLaCamara;
        // A null order means nothing is to be sent. No command is sent either when the flash is
        // already in the wanted state.
        bool? orden = ReglasDelFlash.OrdenParaLaCamara(
            captura.PideFlashDeCamara(modo),
            estado is not null && estado.Conectada,
            estado is not null && estado.FlashControlable);
        if (orden is not { } encender || estado!.FlashActivo == encender)
        {
            return;
        }

        try
        {
            // A failure is only logged and the session goes on with the flash as it was.
            await servicio.AjustarAsync("flash", encender ? "1" : "0");
        }
        catch (Exception ex)
        {
            RegistroEnDisco.Anotar("cabina", "No se pudo dejar el flash de la cámara como pide el modo: " + ex.Message);
        }
    }

    private void MantenerLaCamaraElegida(EstadoDeCamara estado)
    {
        if (_camara is not ServicioDeCamara servicio)
        {
            return;
        }

        var guardada = App.Ajustes.Camara?.IdentificadorCamara;
        // An adoption only holds for the saved choice it replaced. If the operator saved another
        // camera since then, the adoption is dropped.
        if (_camaraAdoptada is { } adoptada && adoptada.Item1 != guardada)
        {
            _camaraAdoptada = null;
        }

        if (_camaraAdoptada is not null && guardada is not null && estado.Conectada
            && estado.Camaras.Any(c => EleccionDeCamara.EsLaElegida(c, guardada)))
        {
            RegistroEnDisco.Anotar("cabina", "La cámara elegida ha vuelto: se vuelve a ella.");
            _camaraAdoptada = null;
        }

        var elegida = _camaraAdoptada?.Item2 ?? guardada;
        var actual = estado.Conectada ? estado.Camaras.FirstOrDefault(c => c.Id == estado.Id) : null;
        if (elegida is not null && actual is not null && EleccionDeCamara.EsLaElegida(actual, elegida))
        {
            _elegidaVista = elegida;
        }

        var (accion, camara) = EleccionDeCamara.QueHacerConLaElegida(elegida, estado, _elegidaVista == elegida);
        switch (accion)
        {
            case AccionConLaElegida.Seleccionar:
                // Stops the same request from repeating for 15000 ms, measured with TickCount64.
                // If a request goes out at 100000 and a new state arrives at 110000, the
                // difference of 10000 skips it; a state at 116000 asks again.
                if (_ultimaCamaraPedida is { } pedida && pedida.Item1 == camara.Id && Environment.TickCount64 - pedida.Item2 < 15000L)
                {
                    return;
                }
                _ultimaCamaraPedida = (camara.Id, Environment.TickCount64);
                RegistroEnDisco.Anotar("cabina", "Se cambia a la cámara elegida en este equipo (" + camara.Nombre + ").");
                servicio.SeleccionarCamaraAsync(camara.Id);
                return;
            case AccionConLaElegida.Adoptar:
                _camaraAdoptada = (guardada, camara.Id);
                _elegidaVista = camara.Id;
                RegistroEnDisco.Anotar("cabina", "La cámara elegida se desconectó; se sigue con " + camara.Nombre + " hasta que se elija otra.");
                servicio.SeleccionarCamaraAsync(camara.Id);
                Alertas.Aviso(Textos.T("Cam_Respaldo", camara.Nombre), Textos.T("Cam_Respaldo_Titulo"));
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Saves the choice right away and clears any adoption. It also stamps _ultimaCamaraPedida so
    /// that MantenerLaCamaraElegida does not request the same camera again within 15000 ms.
    /// </summary>
    internal void ElegirCamara(string id)
    {
        var ajustes = App.Ajustes;
        ajustes.Camara ??= new ConfiguracionCamara();
        ajustes.Camara.IdentificadorCamara = id;
        App.GuardarAjustesAhora();
        if (_evento is not null)
        {
            ajustes.AplicarDispositivos(_evento);
        }

        _camaraAdoptada = null;
        _ultimaCamaraPedida = (id, Environment.TickCount64);
        RegistroEnDisco.Anotar("cabina", "El operador ha elegido otra cámara.");
        if (_camara is ServicioDeCamara servicio)
        {
            servicio.SeleccionarCamaraAsync(id);
        }
    }

    /// <summary>
    /// When the camera is not known to be connected, it asks the service for the state, or a
    /// refresh if a state already exists. It then waits 1200 ms and checks _estadoDeLaCamara again,
    /// so the start goes ahead only if that field shows a connected camera after the wait.
    /// </summary>
    private async Task<bool> HayCamaraAsync()
    {
        if (_estadoDeLaCamara?.Conectada ?? false)
        {
            return true;
        }

        RegistroEnDisco.Anotar("cabina", "Se ha pedido una sesión sin cámara conectada.");
        if (_camara is ServicioDeCamara servicio)
        {
            if (_estadoDeLaCamara is null)
            {
                await servicio.PedirEstadoAsync();
            }
            else
            {
                await servicio.RefrescarAsync();
            }
            await Task.Delay(1200);
            if (_estadoDeLaCamara?.Conectada ?? false)
            {
                return true;
            }
        }

        Alertas.Error(Textos.T("Cab_SinCamara") + " " + Textos.T("Cab_SinCamaraConsejo"), Textos.T("Cab_ConecteCamara"));
        return false;
    }

    /// <summary>
    /// Uses ranges of the WPF Key enumeration: letters, top-row digits, the numpad keys from
    /// NumPad0 through Divide, the Oem1 to Oem102 range, plus Space and ImeProcessed.
    /// </summary>
    private static bool EsTeclaDeTexto(System.Windows.Input.Key tecla) =>
        (tecla is >= System.Windows.Input.Key.A and <= System.Windows.Input.Key.Z)
        || (tecla is >= System.Windows.Input.Key.D0 and <= System.Windows.Input.Key.D9)
        || (tecla is >= System.Windows.Input.Key.NumPad0 and <= System.Windows.Input.Key.Divide)
        || (tecla is >= System.Windows.Input.Key.Oem1 and <= System.Windows.Input.Key.Oem102)
        || tecla is System.Windows.Input.Key.Space or System.Windows.Input.Key.ImeProcessed;
}
