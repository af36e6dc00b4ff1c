using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TorvoTec.App.Controles;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Printing;
using TorvoTec.RedLocal;
using static TorvoTec.App.Idiomas.Textos;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina : Window, IControlRemotoDeCabina
{
    /// <summary>
    /// Hace latir la llamada mientras está a la vista y la detiene cuando se oculta.
    /// </summary>
    void HacerLatirLaLlamada(Grid llamada, ScaleTransform escala, FrameworkElement halo)
    {
        // Every visibility change runs this. Showing restarts the endless animations, and hiding
        // removes them, so nothing runs while the call is hidden.
        void Animar()
        {
            if (!llamada.IsVisible)
            {
                // Passing null removes the animation and returns the property to its base value.
                escala.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                escala.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                halo.BeginAnimation(UIElement.OpacityProperty, null);
                return;
            }

            TimeSpan duracion = TimeSpan.FromSeconds(SegundosPorPaso);
            CubicEase suavizado = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The same animation drives both axes, so X and Y stay in step. Each cycle of
            // SegundosPorPaso seconds grows the scale from 1 to 1.45 while the halo fades from
            // 0.35 to 0.
            DoubleAnimation crecer = new DoubleAnimation(1, 1.45, duracion) { EasingFunction = suavizado, RepeatBehavior = RepeatBehavior.Forever };
            escala.BeginAnimation(ScaleTransform.ScaleXProperty, crecer);
            escala.BeginAnimation(ScaleTransform.ScaleYProperty, crecer);
            halo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.35, 0, duracion) { EasingFunction = suavizado, RepeatBehavior = RepeatBehavior.Forever });
        }

        // Animation begins only on a visibility change. Hooking the handler does not start it by
        // itself.
        llamada.IsVisibleChanged += (_, _) => Animar();
    }

    /// <summary>
    /// Lo que hace un botón de la cabina al pulsarlo, según su acción.
    /// </summary>
    MouseButtonEventHandler AlPulsarElBotonDeCabina(CapaBotonDeCabina boton) => (_, e) =>
    {
        e.Handled = true;

        switch (boton.Accion)
        {
            case "listo":
                AlTerminar(this, new RoutedEventArgs());
                return;
            case "repetir":
                AlBorrarYRepetir(this, new RoutedEventArgs());
                return;
            case "alternar":
                AlternarGif();
                return;
            // Any other action, including null, cancels the session.
            default:
                AlCancelarSesion(this, new RoutedEventArgs());
                return;
        }
    };

    /// <summary>
    /// Lo que hace un botón de compartir al pulsarlo, según su canal.
    /// </summary>
    MouseButtonEventHandler AlPulsarElBotonDeCompartir(CapaBotonDeCompartir boton) => (_, e) =>
    {
        e.Handled = true;

        if (boton.Canal == "imprimir")
            AlImprimir(this, new RoutedEventArgs());
        else if (boton.Canal == "qr")
            AlMostrarQr();
    };

    /// <summary>
    /// Fija el estado de la cámara y lo muestra, en el hilo de la interfaz.
    /// </summary>
    /// <param name="estado"> El nuevo estado de la cámara. </param>
    public void AlCambiarElEstadoDeLaCamara(EstadoDeCamara estado)
    {
        // Invoke runs this on the UI thread and waits until it finishes.
        Dispatcher.Invoke(() =>
        {
            // This is read before the state is overwritten, because only a change from connected
            // to disconnected can cancel. A first, null state counts as not connected.
            bool estabaConectada = _estadoDeLaCamara?.Conectada ?? false;

            _estadoDeLaCamara = estado;
            TarjetaCamara.Mostrar(estado);
            _vistaDeEventos.MostrarEstadoDeCamara(estado);
            MantenerLaCamaraElegida(estado);
            ActualizarElInicioSegunLaCamara();

            if (estabaConectada && !estado.Conectada)
            {
                RegistroEnDisco.Anotar("cabina", "La cámara se ha desconectado.");
                MotorDeSesion? motor = _motor;

                // Mientras la IA dibuja, la sesión ya no necesita la cámara.
                if (motor is not null && !SessionCancelRules.CameraLossCancels(motor.Estado, _acciones?.UsesAi ?? false))
                {
                    RegistroEnDisco.Anotar("cabina", "La cámara se ha desconectado mientras la IA dibuja: la sesión sigue.");
                    return;
                }

                // A local copy, so the check and the Cancel call act on the same source.
                CancellationTokenSource? sesion = _sesionEnCurso;
                // Only a live session that is not yet cancelled is cancelled, so the alert shows
                // once per session.
                if (sesion is { IsCancellationRequested: false })
                {
                    RegistroEnDisco.Anotar("cabina", "La cámara se ha desconectado durante la sesión: se cancela.");
                    Alertas.Error(T("Cab_SinCamara") + " " + T("Cab_SinCamaraConsejo"), T("Cab_ConecteCamara"));
                    sesion.Cancel();
                }
            }
        });
    }

    /// <summary>
    /// Sigue la impresión de una sesión; si no hay resultado, la da por no impresa.
    /// </summary>
    Func<Task<ResultadoDeEnvio>> SeguirLaImpresion(string session, Func<Action<string>, Task<ResultadoDeEnvio>> send) =>
        async () => await TrackPrintAsync(session, false, async step => await send(step)) ?? new ResultadoDeEnvio(false, 0, T("Cab_NoImprime"));

    /// <summary>
    /// Reconoce la sesión con el identificador dado.
    /// </summary>
    static Func<Sesion, bool> EsLaSesion(string session) => s => s.Id == session;

    /// <summary>
    /// Hace lo pulsado y vuelve a poner en marcha el reloj del nombre.
    /// </summary>
    RoutedEventHandler AlPulsarYReiniciar(Action alPulsar) => (_, _) =>
    {
        alPulsar();
        ReiniciarElRelojDelNombre();
    };

    /// <summary>
    /// Arranca el servidor de la red local, lo sigue en los cambios de red y lo
    /// cierra con la ventana.
    /// </summary>
    internal async void ArrancarLaRedLocal()
    {
        _redLocal = new ServidorDeRedLocal(ResolverEvento, this, null, null, texto => RegistroEnDisco.Anotar("red-local", texto));
        NetworkChange.NetworkAddressChanged += AlCambiarLaRed;

        // The handler is removed on close so the static NetworkChange event stops referencing this
        // window.
        Closed += async (_, _) =>
        {
            NetworkChange.NetworkAddressChanged -= AlCambiarLaRed;
            _relojDeLaRed?.Stop();

            if (_redLocal is { } red)
                await red.DisposeAsync();
        };

        string? aviso = await AplicarRedLocalAsync();

        if (aviso is not null)
            Alertas.Aviso(aviso, T("Red_Entrada"));
    }

    /// <summary>
    /// Pregunta al invitado el estilo de IA cuando hay varios para elegir.
    /// </summary>
    /// <returns> El estilo elegido y si el invitado ha renunciado a elegir. </returns>
    async Task<(AiStyleChoice? Estilo, bool Cancelado)> ElegirElEstiloDeIaAsync(ModoCaptura modo, AiEffect effect)
    {
        // Only AI photo asks. With no choices there is no style, and a single choice is taken
        // without asking.
        if (modo != ModoCaptura.AiPhoto)
            return (null, false);

        IReadOnlyList<AiStyleChoice> opciones = effect.GuestChoices;

        if (opciones.Count == 0)
            return (null, false);

        if (opciones.Count == 1)
            return (opciones[0], false);

        AiStyleChoice? elegido = await AskAiStyleAsync(opciones);
        // A null answer from the dialog means the guest gave up.
        return (elegido, elegido is null);
    }

    /// <summary>
    /// Field order and types follow the Win32 MONITORINFO layout. Reordering them changes what gets
    /// marshalled.
    /// </summary>
    struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}

/// <summary>
/// Reloj del hilo de la interfaz que repite una acción hasta que esta pide parar.
/// </summary>
public sealed class DispatcherTimerLigero
{
    readonly DispatcherTimer _reloj;

    public DispatcherTimerLigero(TimeSpan intervalo, Func<bool> accion)
    {
        _reloj = new DispatcherTimer { Interval = intervalo };
        _reloj.Tick += (_, _) =>
        {
            // The action returns true to stop. Ticking starts at construction, and the first tick
            // comes one interval later.
            if (accion())
                Parar();
        };
        _reloj.Start();
    }

    public void Parar() => _reloj.Stop();
}

