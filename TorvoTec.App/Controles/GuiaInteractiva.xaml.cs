using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using TorvoTec.App.Idiomas;

namespace TorvoTec.App.Controles;

/// <summary>
///     La visita guiada: un velo que atenúa toda la pantalla salvo lo que está
///     describiendo, con una tarjeta explicativa al lado. «Siguiente» avanza y
///     «Omitir» cierra por el camino.
///     Casi todo lo que recorre es código de pantallas diferentes, así que la
///     guía recibe por constructor los pasos ya resueltos — qué se describe y
///     con qué palabras — y aquí solo se encarga de enseñarlos.
/// </summary>
public partial class GuiaInteractiva : UserControl
{
    private const double Holgura = 8d;

    private IReadOnlyList<PasoDeGuia> _pasos;
    private int _indice;

    public event Action Terminada;

    public GuiaInteractiva(IReadOnlyList<PasoDeGuia> pasos)
    {
        InitializeComponent();
        // The first filter only drops targets that are hidden now. Size and position need layout,
        // so they are checked again once the guide is Loaded.
        _pasos = pasos.Where(p => p.Objetivo.IsVisible).ToList();
        Loaded += (_, _) =>
        {
            _pasos = _pasos.Where(p => SeVe(p.Objetivo)).ToList();
            Focus();                                    // para que el teclado la alcance al abrirse
            // With no step left, Terminada fires during Loaded and nothing is shown, so handlers
            // must be attached before the control loads.
            if (_pasos.Count == 0) { Terminada?.Invoke(); return; }
            Mostrar(0);
        };
    }

    // ---- lo que recorre -------------------------------------------------

    private bool SeVe(FrameworkElement objetivo)
    {
        if (!objetivo.IsVisible || !objetivo.IsEnabled || objetivo.ActualWidth < 1 || objetivo.ActualHeight < 1)
            return false;
        try
        {
            // Bounds are taken in this control's coordinates. A target that is only partly on
            // screen still counts as visible.
            var area = objetivo.TransformToVisual(this).TransformBounds(new Rect(objetivo.RenderSize));
            return area.IntersectsWith(new Rect(0, 0, ActualWidth, ActualHeight));
        }
        catch (InvalidOperationException) { return false; }   // ya no pertenece a la ventana
    }

    private void Mostrar(int indice)
    {
        _indice = indice;
        var paso = _pasos[indice];

        TextoPaso.Text = Textos.T("Edi_Paso_De", indice + 1, _pasos.Count);
        TituloPaso.Text = paso.Titulo;
        TextoDelPaso.Text = paso.Texto;
        BotonAnterior.Visibility = indice == 0 ? Visibility.Collapsed : Visibility.Visible;
        TextoSiguiente.Text = indice == _pasos.Count - 1 ? Textos.T("Edi_Entendido") : Textos.T("Ui_Siguiente");

        Puntos.Children.Clear();
        for (var i = 0; i < _pasos.Count; i++)
            Puntos.Children.Add(new Ellipse
            {
                Width = i == indice ? 18 : 6,
                Height = 6,
                Margin = new Thickness(0, 0, 5, 0),
                Fill = (Brush)FindResource(i == indice ? "PincelAcento" : "PincelBorde"),
            });

        Colocar();
        Tarjeta.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
    }

    /// <summary>
    ///     Recorta el velo a un hueco que deja ver el control y pone el foco sobre
    ///     él. La tarjeta va debajo si cabe; si no, encima; y si tampoco, al lado.
    /// </summary>
    private void Colocar()
    {
        // SizeChanged can call this before any step is shown, or when every step was filtered out.
        if (_pasos.Count == 0 || ActualWidth <= 0) return;
        var objetivo = _pasos[_indice].Objetivo;

        Rect area;
        try
        {
            area = objetivo.TransformToVisual(this).TransformBounds(new Rect(objetivo.RenderSize));
        }
        catch (InvalidOperationException)
        {
            // If the target has left the window, the step is skipped. On the last step this ends
            // the guide.
            AlSiguiente(this, new RoutedEventArgs());
            return;
        }
        // Pads the hole by 8 on each side, so a 100×30 button leaves a 116×46 gap.
        area.Inflate(Holgura, Holgura);

        // El velo es todo salvo el hueco: al rectángulo entero se le quita el del control.
        var toda = new Rect(0, 0, ActualWidth, ActualHeight);
        Velo.Data = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(toda),
            new RectangleGeometry(area, 14, 14));

        Foco.Width = area.Width;
        Foco.Height = area.Height;
        Canvas.SetLeft(Foco, area.Left);
        Canvas.SetTop(Foco, area.Top);

        // Measuring at the card's fixed width with unbounded height gives its real height before a
        // side is chosen.
        Tarjeta.Measure(new Size(Tarjeta.Width, double.PositiveInfinity));
        var alto = Tarjeta.DesiredSize.Height;

        var x = Math.Clamp(area.Left, 16, Math.Max(16, ActualWidth - Tarjeta.Width - 16));
        double y;
        // Keeps a 14 gap to the hole and 16 to the edges. With height 600, bottom 400 and card
        // 200, 614 ≥ 584, so below does not fit.
        if (area.Bottom + 14 + alto < ActualHeight - 16)
            y = area.Bottom + 14;
        else if (area.Top - 14 - alto > 16)
            y = area.Top - 14 - alto;
        else
        {
            y = Math.Clamp(area.Top, 16, Math.Max(16, ActualHeight - alto - 16));
            x = area.Left - Tarjeta.Width - 16 > 16
                ? area.Left - Tarjeta.Width - 16
                : Math.Min(area.Right + 16, ActualWidth - Tarjeta.Width - 16);
        }
        Canvas.SetLeft(Tarjeta, x);
        Canvas.SetTop(Tarjeta, y);
    }

    private void AlCambiarTamano(object sender, SizeChangedEventArgs e) => Colocar();

    private void AlPulsarElVelo(object sender, MouseButtonEventArgs e) => AlSiguiente(sender, e);

    private void AlSiguiente(object sender, RoutedEventArgs e)
    {
        // On the last step «Siguiente» closes the guide instead of advancing.
        if (_indice >= _pasos.Count - 1) Terminada?.Invoke();
        else Mostrar(_indice + 1);
    }

    private void AlAnterior(object sender, RoutedEventArgs e)
    {
        if (_indice > 0) Mostrar(_indice - 1);
    }

    private void AlOmitir(object sender, RoutedEventArgs e) => Terminada?.Invoke();

    private void AlPulsarTecla(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: Terminada?.Invoke(); break;
            case Key.Right:
            case Key.Enter: AlSiguiente(this, e); break;
            case Key.Left: AlAnterior(this, e); break;
            default: return;
        }
        e.Handled = true;   // las teclas que usa la guía no siguen subiendo
    }
}
