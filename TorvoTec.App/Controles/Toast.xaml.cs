using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Material.Icons;

namespace TorvoTec.App.Controles;

/// <summary>
/// Una tarjetita de avisos suaves, tipo Material: un icono con su color, el
/// título y el mensaje, y una barra que se va vaciando hasta que se cierra sola.
///
/// Está pensado para los avisos que no necesitan una respuesta: no estorba y no
/// le roba el ratón a nadie.
/// </summary>
public partial class Toast : UserControl
{
    // Cuánto dura el aviso en pantalla antes de cerrarse solo.
    static readonly TimeSpan Duracion = TimeSpan.FromSeconds(10);

    AnimationClock? _reloj;
    bool _cerrado;
    readonly (TipoDeAviso Tipo, string Titulo, string Texto) _contenido;

    public Toast(TipoDeAviso tipo, string titulo, string texto)
    {
        InitializeComponent();
        // The title is stored as passed, possibly empty, not the translated one, so EsElMismo
        // compares what callers send.
        _contenido = (tipo, titulo, texto);
        Texto.Text = texto;
        Titulo.Text = string.IsNullOrWhiteSpace(titulo)
            ? Idiomas.Textos.T(tipo switch
            {
                TipoDeAviso.Exito => "Ale_Exito",
                TipoDeAviso.Aviso => "Ale_Aviso",
                TipoDeAviso.Error => "Ale_Error",
                _ => "Ale_Informacion",
            })
            : titulo;

        // El icono y su color, que se usa también para el borde, la barra de
        // tiempo y el título; la pastilla del icono lleva el mismo color, tenue.
        var (recurso, icono) = tipo switch
        {
            TipoDeAviso.Exito => ("PincelExito", MaterialIconKind.CheckCircleOutline),
            TipoDeAviso.Aviso => ("PincelAviso", MaterialIconKind.AlertOutline),
            TipoDeAviso.Error => ("PincelError", MaterialIconKind.AlertCircleOutline),
            _ => ("PincelInformacion", MaterialIconKind.InformationOutline),
        };
        // FindResource throws if the brush key is not in the resources.
        var color = (Brush)FindResource(recurso);
        Tarjeta.BorderBrush = color;
        BarraDeTiempo.Background = color;
        Icono.Foreground = color;
        Icono.Kind = icono;
        Titulo.Foreground = color;
        if (color is SolidColorBrush sc)
            PastillaDelIcono.Background = new SolidColorBrush(sc.Color) { Opacity = .16 };

        // The countdown starts only once the toast is on screen, not when it is built.
        Loaded += (_, _) => EmpezarCuentaAtras();
    }

    /// <summary>
    /// Si este es el mismo aviso: mismo tipo, título y texto.
    /// </summary>
    public bool EsElMismo(TipoDeAviso tipo, string titulo, string texto) =>
        _contenido == (tipo, titulo, texto);

    /// <summary>
    /// Se avisa cuando se cierra, sola o porque la cierran.
    /// </summary>
    public event EventHandler? Cerrado;

    // La barra se vacía durante la cuenta atrás; al acabar, se cierra.
    void EmpezarCuentaAtras()
    {
        var animacion = new DoubleAnimation(1, 0, Duracion)
        {
            FillBehavior = FillBehavior.HoldEnd,
        };
        // The clock is kept so the mouse and touch handlers can pause and resume this same
        // countdown.
        _reloj = animacion.CreateClock();
        _reloj.Completed += (_, _) => Cerrar();
        EscalaDeTiempo.ApplyAnimationClock(ScaleTransform.ScaleXProperty, _reloj);
    }

    // Mientras el ratón está encima, la cuenta atrás se para. Al quitarlo sigue
    // donde se quedó, no vuelve a empezar.
    void AlEntrarElRaton(object sender, System.Windows.Input.MouseEventArgs e) =>
        _reloj?.Controller?.Pause();

    void AlSalirElRaton(object sender, System.Windows.Input.MouseEventArgs e) =>
        _reloj?.Controller?.Resume();

    // Se pausa también al tocarla con el dedo.
    void AlTocar(object sender, System.Windows.Input.TouchEventArgs e) =>
        _reloj?.Controller?.Pause();

    void AlCerrar(object sender, RoutedEventArgs e) => Cerrar();

    /// <summary>
    /// Se cierra ya, sin esperar a la cuenta atrás.
    /// </summary>
    public void CerrarAhora() => Cerrar();

    void Cerrar()
    {
        // Cerrar can be reached from the countdown, the close button and CerrarAhora, so this
        // guard makes Cerrado fire only once.
        if (_cerrado) return;
        _cerrado = true;
        _reloj?.Controller?.Stop();
        Cerrado?.Invoke(this, EventArgs.Empty);
    }
}
