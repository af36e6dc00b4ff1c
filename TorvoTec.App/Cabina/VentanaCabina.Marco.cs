using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.App.Vistas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;

namespace TorvoTec.App.Cabina;

/// <summary>
/// El marco de la ventana: el título, la pantalla completa del bloqueo y su vigilante, la ayuda y la
/// guía, la tarjeta de la impresora, la orientación de la pantalla y los avisos del plan y de las
/// versiones nuevas.
/// </summary>
public partial class VentanaCabina
{
    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint ventana, uint banderas);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO informacion);

    /// <summary>
    /// This is the Win32 MONITOR_DEFAULTTONEAREST flag. A window that straddles monitors or sits
    /// off every monitor still gets the nearest one instead of none.
    /// </summary>
    private const uint MonitorMasCercano = 2;

    /// <summary>Cómo estaba la ventana antes de bloquearla, para dejarla igual al salir.</summary>
    private (WindowState Estado, Rect Medidas)? _marcoAntesDelBloqueo;

    // ---------------------------------------------------------------- título

    /// <summary>Fija lo que dicen la barra y la ventana; se vuelve a pedir al cambiar el idioma.</summary>
    private void PonerTitulo(Func<(string Arriba, string Ventana)> titulo)
    {
        _titulo = titulo;
        PintarTitulo();
    }

    private void PintarTitulo()
    {
        if (_titulo is null) return;
        var (arriba, ventana) = _titulo();
        TituloDeLaBarra.Text = arriba;
        Title = ventana;
    }

    // ---------------------------------------------------------------- pantalla completa

    /// <summary>
    /// El modo fiesta: la ventana tapa su monitor entero, sin marco, por encima de todo y con el
    /// teclado del sistema cerrado. Al salir vuelve a como estaba.
    /// </summary>
    private void PonerPantallaCompleta(bool completa)
    {
        // A repeated call with the same value returns here. Going on would overwrite the saved
        // frame with the full-screen bounds.
        if (completa == _pantallaCompleta)
        {
            ActualizarBotonFlotante();
            return;
        }
        _pantallaCompleta = completa;

        if (completa)
        {
            // This must be captured before the state is forced to Normal below. RestoreBounds
            // holds the normal-size bounds even when the window is maximized.
            _marcoAntesDelBloqueo = (WindowState, RestoreBounds);
            _bloqueoDeTeclado.Activar();
            // Normal comes first so that the bounds set by TaparElMonitor are the visible size,
            // not only the restore size.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            TaparElMonitor();
        }
        else
        {
            _bloqueoDeTeclado.Desactivar();
            Topmost = false;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            if (_marcoAntesDelBloqueo is { } antes)
            {
                // RestoreBounds can be empty, for example before the window has been shown. Then
                // only the state is restored and the position is left as it is.
                if (!antes.Medidas.IsEmpty)
                {
                    Left = antes.Medidas.Left;
                    Top = antes.Medidas.Top;
                    Width = antes.Medidas.Width;
                    Height = antes.Medidas.Height;
                }
                // The state goes after the bounds, so a window that was maximized maximizes again
                // and keeps its old normal size underneath.
                WindowState = antes.Estado;
            }
            _marcoAntesDelBloqueo = null;
        }

        RegistroEnDisco.Anotar("cabina", completa ? "Cabina bloqueada a pantalla completa." : "Cabina desbloqueada.");
        ActualizarBotonFlotante();
    }

    /// <summary>Pone la ventana encima del monitor en el que está, entero, barra de tareas incluida.</summary>
    private void TaparElMonitor()
    {
        var ventana = new WindowInteropHelper(this).Handle;
        // Win32 requires cbSize to be set before GetMonitorInfo is called, or the call fails.
        var informacion = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // If there is no handle yet or the monitor query fails, maximizing is the fallback.
        if (ventana == nint.Zero || !GetMonitorInfo(MonitorFromWindow(ventana, MonitorMasCercano), ref informacion))
        {
            WindowState = WindowState.Maximized;
            return;
        }

        // El monitor viene en píxeles del dispositivo; la ventana se mide en unidades de WPF.
        var aUnidades = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
        // With no presentation source the identity matrix is used, so device pixels are taken as
        // units unchanged.
        var esquina = aUnidades.Transform(new Point(informacion.rcMonitor.left, informacion.rcMonitor.top));
        var lado = aUnidades.Transform(new Point(informacion.rcMonitor.right, informacion.rcMonitor.bottom));
        Left = esquina.X;
        Top = esquina.Y;
        // For example, at 150% scaling a 1920x1080 monitor maps to 1280x720 units.
        Width = lado.X - esquina.X;
        Height = lado.Y - esquina.Y;
    }

    /// <summary>
    /// Mientras la cabina está bloqueada: el teclado del PIN que nadie termina se cierra solo, y la
    /// ventana no se queda minimizada ni detrás de otra.
    /// </summary>
    private void ArrancarVigilanteDeBloqueo()
    {
        // Every check runs at most every 5 s, so the PIN pad closes up to 5 s after EsperaDelPin
        // has passed.
        _vigilanteDeBloqueo = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _vigilanteDeBloqueo.Tick += (_, _) =>
        {
            // The timer keeps running when unlocked; each tick just does nothing.
            if (!_pantallaCompleta) return;
            if (PantallaPin.Visibility == Visibility.Visible && DateTime.Now - _ultimaActividad > EsperaDelPin)
            {
                RegistroEnDisco.Anotar("cabina", "Nadie terminó de escribir el PIN: se cierra el teclado.");
                CerrarPin();
            }
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
                // Leaving the minimized state does not cover the monitor again by itself, so the
                // bounds are set again.
                TaparElMonitor();
            }
            // While PantallaTexto is visible, the window is not reactivated on every tick.
            if (!IsActive && PantallaTexto.Visibility != Visibility.Visible) Activate();
        };
        _vigilanteDeBloqueo.Start();
    }

    // ---------------------------------------------------------------- ayuda y guía

    /// <summary>Abre el centro de ayuda; desde él se puede lanzar la guía de lo que hay en pantalla.</summary>
    internal void AbrirAyuda()
    {
        var centro = new CentroDeAyuda(PasosDeLaGuia(out _).Count > 0);
        centro.Cerrado += CerrarCapaDeAyuda;
        centro.GuiaSolicitada += Ayuda;
        CapaDeAyuda.Content = centro;
        CapaDeAyuda.Visibility = Visibility.Visible;
    }

    private void AlPedirAyuda(object sender, RoutedEventArgs e) => AbrirAyuda();

    private void AlPedirLaGuia(object sender, RoutedEventArgs e) => Ayuda();

    private void CerrarCapaDeAyuda()
    {
        CapaDeAyuda.Content = null;
        CapaDeAyuda.Visibility = Visibility.Collapsed;
    }

    /// <summary>Cierra lo que flota por encima de las pantallas: la ayuda, los listados y los globos.</summary>
    private void CerrarPanelesFlotantes()
    {
        BotonDeAyuda.CerrarLaAbierta();
        if (CapaDeAyuda.Visibility == Visibility.Visible) CerrarCapaDeAyuda();
    }

    /// <summary>La guía de la pantalla que está delante, si tiene una.</summary>
    internal void LanzarGuia()
    {
        var pasos = PasosDeLaGuia(out var clave);
        if (pasos.Count == 0) return;
        // A guide opened by hand is also marked as seen, so it won't start on its own later. The
        // key is non-null because steps exist only when something is in front.
        ApuntarGuiaVista(clave!);
        var guia = new GuiaInteractiva(pasos);
        guia.Terminada += CerrarCapaDeAyuda;
        CapaDeAyuda.Content = guia;
        CapaDeAyuda.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// La primera vez que se abre en este equipo una pantalla con guía, la guía sale sola (si no se han
    /// apagado las guías automáticas). Se espera a que la pantalla esté pintada.
    /// </summary>
    private void GuiaSiEsLaPrimeraVez()
    {
        if (!GuiasAutomaticas) return;
        // At ContextIdle, pending layout and render work runs first. The conditions are checked
        // again at run time because they may have changed in the meantime.
        Dispatcher.BeginInvoke(() =>
        {
            if (CapaDeAyuda.Visibility == Visibility.Visible || CapaDeAcceso.Visibility == Visibility.Visible) return;
            if (PasosDeLaGuia(out var clave).Count == 0 || App.Ajustes.GuiasVistas.Contains(clave!)) return;
            LanzarGuia();
        }, DispatcherPriority.ContextIdle);
    }

    private static void ApuntarGuiaVista(string clave)
    {
        if (App.Ajustes.GuiasVistas.Contains(clave)) return;
        App.Ajustes.GuiasVistas.Add(clave);
        // This is saved at once, not on exit, so the guide is not offered again after an abrupt
        // shutdown.
        App.GuardarAjustesAhora();
    }

    /// <summary>Los pasos de la guía de lo que está más arriba, y con qué nombre se apunta como vista.</summary>
    private IReadOnlyList<PasoDeGuia> PasosDeLaGuia(out string? clave)
    {
        // The order sets precedence: overlay, then settings layer, then configuration, then the
        // events dialog.
        object? delante =
            Superposicion.Visibility == Visibility.Visible ? Superposicion.Content
            : CapaDeAjustes.Visibility == Visibility.Visible ? CapaDeAjustes.Content
            : Configuracion.Visibility == Visibility.Visible ? Configuracion
            : Eventos.Visibility == Visibility.Visible ? _vistaDeEventos.CapaDeDialogo.Content
            : null;
        IReadOnlyList<PasoDeGuia>? pasos = delante switch
        {
            EditorDePlantillas editor => editor.PasosDeLaGuia(),
            GaleriaDelEvento galeria => galeria.PasosDeLaGuia(),
            PanelDeAnaliticas analiticas => analiticas.PasosDeLaGuia(),
            PanelDeAjustesGenerales ajustes => ajustes.PasosDeLaGuia(),
            PanelDeConfiguracion configuracion => configuracion.PasosDeLaGuia(),
            _ => null,
        };
        // The key is the type name of what is in front, so each kind of panel is marked seen once
        // on this machine, whatever the event.
        clave = delante?.GetType().Name;
        return pasos ?? [];
    }

    // ---------------------------------------------------------------- panel del operador

    /// <summary>Pinta la tarjeta de la impresora del evento: primero como está configurada y, en cuanto
    /// se sabe, cómo responde.</summary>
    private async void ActualizarLaImpresoraDelPanel()
    {
        if (_evento is null) return;
        var impresion = _evento.Impresion;
        var principal = impresion.Principal;
        var segunda = impresion.UsoDeLaSecundaria != UsoDeLaSecundaria.NoUsar && impresion.Secundaria.Configurada
            ? impresion.Secundaria
            : null;

        static EstadoDeImpresora SegunLaConfiguracion(Impresora? impresora) =>
            impresora?.Configurada == true ? EstadoDeImpresora.Configurada : EstadoDeImpresora.SinConfigurar;
        // The configured state is painted at once, before the slower status queries finish.
        TarjetaImpresora.Mostrar(principal, SegunLaConfiguracion(principal), segunda, SegunLaConfiguracion(segunda));

        // The printers are asked one after the other, so the second query waits for the first.
        var estado = principal.Configurada ? await EstadoPara(principal) : EstadoDeImpresora.SinConfigurar;
        var estadoSegunda = segunda is null ? default : await EstadoPara(segunda);
        // Mientras se preguntaba pudo cambiar el evento: lo de otro evento no se pinta.
        if (!ReferenceEquals(_evento?.Impresion, impresion)) return;
        TarjetaImpresora.Mostrar(principal, estado, segunda, estadoSegunda);
    }

    private void AlVolverALosEventosDesdeElPanel(object sender, RoutedEventArgs e) => MostrarEventos();

    // ---------------------------------------------------------------- orientación y plan

    /// <summary>La orientación de la pantalla en la que se ve la cabina.</summary>
    private Orientacion CurrentScreenOrientation() =>
        ScreenOrientation.For(Raiz.ActualWidth > 0 ? Raiz.ActualWidth : ActualWidth,
            Raiz.ActualHeight > 0 ? Raiz.ActualHeight : ActualHeight);

    /// <summary>Si se gira la pantalla con el inicio delante, las pantallas generadas se giran con ella.</summary>
    private void FollowScreenOrientation()
    {
        // Orientation is only followed on the idle start screen, never during a session.
        if (_evento is null || _sesionEnCurso is not null || PantallaInicio.Visibility != Visibility.Visible) return;
        // The start screen is rebuilt only when Apply reports that it changed some screen.
        if (ScreenOrientation.Apply(_evento.Pantallas, CurrentScreenOrientation(), PintorDePantalla.EsGenerada))
            PrepararInicio();
    }

    /// <summary>
    /// El inicio se pinta con los modos del plan de ese momento; si el plan cambia sin que la cuenta
    /// avise (al revalidarse el acceso), el inicio se vuelve a pintar en cuanto está quieto.
    /// </summary>
    private void VigilarElPlanDelInicio()
    {
        // Calling this again does not start a second timer.
        if (_relojDelPlan is not null) return;
        _relojDelPlan = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _relojDelPlan.Tick += (_, _) =>
        {
            // The start screen is repainted only when the modes it was painted with differ from
            // App.ModosPro and it is idle and visible. Otherwise the check repeats 30 s later.
            if (_evento is null || _sesionEnCurso is not null || _planDelInicio == App.ModosPro
                || PantallaInicio.Visibility != Visibility.Visible || Raiz.Visibility != Visibility.Visible) return;
            RegistroEnDisco.Anotar("cabina", "El plan ha cambiado: se vuelve a pintar el inicio.");
            PrepararInicio();
        };
        _relojDelPlan.Start();
    }

    // ---------------------------------------------------------------- versiones nuevas

    /// <summary>Tras arrancar con una versión recién puesta, se dice cuál.</summary>
    internal void AvisarDeLaActualizacion(string version)
    {
        RegistroEnDisco.Anotar("app", "Arrancada la versión recién actualizada " + version + ".");
        Alertas.Exito(Textos.T("Cab_Actualizada", version));
    }

    /// <summary>
    /// Una cabina puede pasar días encendida: cada pocas horas se busca una versión nueva, que se
    /// descarga y queda para el próximo arranque; el operador se entera una vez por versión.
    /// </summary>
    private void VigilarActualizaciones()
    {
        // The first search happens 6 hours after this call, not immediately.
        _relojDeActualizaciones = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _relojDeActualizaciones.Tick += async (_, _) =>
        {
            // En plena sesión o con la cabina bloqueada no se molesta: ya se buscará en la siguiente vuelta.
            if (_sesionEnCurso is not null || _pantallaCompleta) return;
            var (resultado, version) = await Actualizaciones.BuscarAhoraAsync();
            // The operator is told only about a completed download of a version not announced
            // before in this run. The same version found later stays silent.
            if (resultado != Actualizaciones.ResultadoDeLaBusqueda.Descargada || version is null || version == _versionAvisada) return;
            _versionAvisada = version;
            Alertas.Informacion(Textos.T("Acerca_Actualizacion_Lista", version));
        };
        _relojDeActualizaciones.Start();
        // The plan and licence timers may not exist, hence the null checks.
        Closed += (_, _) => { _relojDeActualizaciones.Stop(); _relojDelPlan?.Stop(); _relojDeLaLicencia?.Stop(); };
    }
}
