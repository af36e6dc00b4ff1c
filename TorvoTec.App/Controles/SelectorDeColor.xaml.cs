using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Color = TorvoTec.Core.Modelo.ColorDeDiseno;

namespace TorvoTec.App.Controles;

/// <summary>
/// Campo de color con su muestra. Al pulsar la muestra se despliega la Paleta de colores.
/// El campo de texto admite escribir el código y confirmarlo con Intro o al salir de él.
///
/// Cómo es la paleta, de arriba abajo: el cuadro de saturación y brillo, la barra de tono,
/// la barra de opacidad, la muestra con los campos Hex y Opacidad y, al final, los colores
/// predefinidos del Diseño.
/// </summary>
public partial class SelectorDeColor : UserControl
{
    /// <summary>El código del color en hexadecimal.</summary>
    public static readonly DependencyProperty ValorProperty =
        DependencyProperty.Register(nameof(Valor), typeof(string), typeof(SelectorDeColor),
            new FrameworkPropertyMetadata("#FFFFFF", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SelectorDeColor)d).Refrescar()));

    // Los colores predefinidos del Diseño.
    private static readonly string[] Predefinidos =
    {
        "#000000", "#FFFFFF", "#7F7F7F", "#C3C3C3", // negro, blanco y sus grises
        "#880015", "#B97A57", "#ED1C24", "#FFAEC9", // burdeos y rojos
        "#FF7F27", "#FFC90E", "#FFF200", "#EFE4B0", // anaranjados y amarillos
        "#22B14C", "#B5E61D", "#00A2E8", "#99D9EA", // verdes y azules
        "#3F48CC", "#7092BE", "#A349A4", "#C8BFE7", // violetas y añiles
        "#0778BB", "#E0344A", "#4FBF6A",            // azul, rojo y verde
        "#2B1B17", "#F4F1EA", "#1E1E1E", "#363636", // chocolate, crema y oscuros
        "#8E8E8E", "#D4AF37", "#C0C0C0", "#8B5A2B", // grises, dorado, plata y bronce
        "#00000000"                                 // transparente
    };

    /// <summary>
    /// The preset swatches are built in code. The closing Refrescar makes the field, the swatch and
    /// the palette match the initial Valor.
    /// </summary>
    public SelectorDeColor()
    {
        InitializeComponent();
        foreach (string color in Predefinidos)
        {
            // The outer border carries the checkered resource and the inner one carries the
            // colour, so a transparent preset still shows as squares.
            var punto = new Border
            {
                Width = 24, Height = 24, Margin = new Thickness(2),
                CornerRadius = new CornerRadius(3),
                // Dentro la tela de cuadros, encima el color: un predefinido transparente se sigue viendo.
                Background = (Brush)FindResource("Cuadricula"),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(72, 74, 75)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, ToolTip = color,
                Child = new Border { CornerRadius = new CornerRadius(2), Background = Pincel(color) }
            };
            // A preset goes through Aplicar, just like a typed code, so it is read, normalised and
            // announced the same way.
            punto.MouseLeftButtonUp += (_, _) => { Paleta.IsOpen = false; Aplicar(color); };
            Colores.Children.Add(punto);
        }
        // Marks are placed in pixels of each area. Before layout the sizes are 0 and every mark
        // sits at the origin, so they are placed again whenever an area is resized.
        Cuadro.SizeChanged += (_, _) => ColocarMarcas();
        BarraDeTono.SizeChanged += (_, _) => ColocarMarcas();
        BarraDeAlfa.SizeChanged += (_, _) => ColocarMarcas();
        Refrescar();
    }

    public string Valor
    {
        get => (string)GetValue(ValorProperty);
        set => SetValue(ValorProperty, value);
    }

    /// <summary>Avisa cada vez que se fija un color desde el propio control.</summary>
    public event Action<string>? ValorCambiado;

    // El color de la Paleta en HSV. El tono se conserva cuando el color llega sin
    // saturación o sin brillo, para no perderlo al volver.
    private double _tono, _saturacion, _brillo = 1;
    // La opacidad de la Paleta, de 0 a 1.
    private double _alfa = 1;
    // El baile de pintar los mandos según el texto no debe repetirse a sí mismo.
    private bool _sincronizando;

    private void AlAbrirPaleta(object sender, MouseButtonEventArgs e) => AbrirPaleta();

    /// <summary>Despliega la paleta.</summary>
    public void AbrirPaleta() => Paleta.IsOpen = true;

    /// <summary>Cierra la paleta y entrega su contenido para colocarlo en otro sitio.</summary>
    internal UIElement SacarPaletaParaMuestra()
    {
        // The content is handed over closed. An element can have only one parent, so the Popup
        // must release its child before the caller can place it elsewhere.
        Paleta.IsOpen = false;
        UIElement paleta = (UIElement)Paleta.Child;
        Paleta.Child = null;
        // The palette is painted here because AlAbrirsePaleta will not run for content that has
        // left the Popup.
        PintarPaleta();
        return paleta;
    }

    /// <summary>Al abrirse, la paleta se pinta con el color actual.</summary>
    private void AlAbrirsePaleta(object? sender, EventArgs e) => PintarPaleta();

    /// <summary>El color que está saliendo de la Paleta, con sus cuatro mandos.</summary>
    private Color ColorActual => Color.DeHsv(_tono, _saturacion, _brillo, (byte)Math.Round(_alfa * 255.0));

    /// <summary>Pinta la paleta, sus marcas y sus campos con el color actual, sin aplicarlo.</summary>
    private void PintarPaleta()
    {
        // puro is the colour at full opacity and feeds the alpha bar gradient. del_tono is the hue
        // at full saturation and brightness and feeds the square's background.
        Color pintado = ColorActual, puro = Color.DeHsv(_tono, _saturacion, _brillo, 255), del_tono = Color.DeHsv(_tono, 1, 1, 255);
        // While the fields are being written, the flag tells the text handlers that the change is
        // not the user typing.
        _sincronizando = true;
        FondoDeTono.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(del_tono.R, del_tono.G, del_tono.B));
        AlfaInicio.Color = System.Windows.Media.Color.FromArgb(0, puro.R, puro.G, puro.B);
        AlfaFin.Color = System.Windows.Media.Color.FromRgb(puro.R, puro.G, puro.B);
        ColorDeLaPaleta.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(pintado.A, pintado.R, pintado.G, pintado.B));
        // The hex field is not overwritten while the user is typing in it.
        if (!CampoHex.IsKeyboardFocused) CampoHex.Text = pintado.Hex;
        // For example, an _alfa of 0.5 shows "50 %".
        TextoOpacidad.Text = $"{Math.Round(_alfa * 100.0)} %";
        _sincronizando = false;
        ColocarMarcas();
    }

    private void ColocarMarcas()
    {
        // Brightness runs upwards: 1 is at the top edge. On a 200×100 square, saturation 0.5 and
        // brightness 0.25 give the point (100, 75).
        Colocar(MarcaDelCuadro, _saturacion * Cuadro.ActualWidth, (1 - _brillo) * Cuadro.ActualHeight);
        // Hue maps 0–360 onto the bar width. Hue 180 on a 300-pixel bar gives x 150.
        Colocar(MarcaDeTono, _tono / 360.0 * BarraDeTono.ActualWidth, BarraDeTono.ActualHeight / 2);
        Colocar(MarcaDeAlfa, _alfa * BarraDeAlfa.ActualWidth, BarraDeAlfa.ActualHeight / 2);
    }

    private static void Colocar(FrameworkElement marca, double x, double y)
    {
        // The mark is centred on its point, so half its size is subtracted.
        Canvas.SetLeft(marca, x - marca.Width / 2);
        Canvas.SetTop(marca, y - marca.Height / 2);
    }

    // Al pulsar se captura el ratón y se elige el punto; mientras no se suelte, cada
    // movimiento elige también fuera de la zona, con el punto encajado en el borde.
    private void AlPulsarCuadro(object sender, MouseButtonEventArgs e) => Empezar(Cuadro, e, ElegirEnCuadro);
    private void AlPulsarTono(object sender, MouseButtonEventArgs e) => Empezar(BarraDeTono, e, ElegirTono);
    private void AlPulsarAlfa(object sender, MouseButtonEventArgs e) => Empezar(BarraDeAlfa, e, ElegirAlfa);

    private void AlMoverEnCuadro(object sender, MouseEventArgs e)
    {
        if (Cuadro.IsMouseCaptured) ElegirEnCuadro(e.GetPosition(Cuadro));
    }

    private void AlMoverEnTono(object sender, MouseEventArgs e)
    {
        if (BarraDeTono.IsMouseCaptured) ElegirTono(e.GetPosition(BarraDeTono));
    }

    private void AlMoverEnAlfa(object sender, MouseEventArgs e)
    {
        if (BarraDeAlfa.IsMouseCaptured) ElegirAlfa(e.GetPosition(BarraDeAlfa));
    }

    private static void Empezar(FrameworkElement zona, MouseButtonEventArgs e, Action<Point> elegir)
    {
        // Capture makes moves outside the area keep arriving. The move handlers act only while
        // this capture is held.
        zona.CaptureMouse();
        elegir(e.GetPosition(zona));
        // Handled stops the press from bubbling further up the tree.
        e.Handled = true;
    }

    private void AlSoltar(object sender, MouseButtonEventArgs e) => ((UIElement)sender).ReleaseMouseCapture();

    private void ElegirEnCuadro(Point punto)
    {
        // Math.Max(1, …) avoids dividing by zero before layout. The clamp pins a pointer outside
        // the area to the edge: x 250 on a 200-pixel square gives saturation 1.
        _saturacion = Math.Clamp(punto.X / Math.Max(1, Cuadro.ActualWidth), 0, 1);
        _brillo = 1 - Math.Clamp(punto.Y / Math.Max(1, Cuadro.ActualHeight), 0, 1);
        AplicarDeLaPaleta();
    }

    private void ElegirTono(Point punto)
    {
        // Hue is stored in degrees, 0 to 360, both ends included.
        _tono = Math.Clamp(punto.X / Math.Max(1, BarraDeTono.ActualWidth), 0, 1) * 360;
        // Un color sin saturación o sin brillo los recupera al elegir tono, para que el tono se vea.
        if (_saturacion <= 0) _saturacion = 1;
        if (_brillo <= 0) _brillo = 1;
        AplicarDeLaPaleta();
    }

    private void ElegirAlfa(Point punto)
    {
        // The same clamp as the square: left edge is fully transparent, right edge is opaque.
        _alfa = Math.Clamp(punto.X / Math.Max(1, BarraDeAlfa.ActualWidth), 0, 1);
        AplicarDeLaPaleta();
    }

    /// <summary>Pinta la paleta y fija su color como Valor.</summary>
    private void AplicarDeLaPaleta()
    {
        PintarPaleta();
        // Fijar does nothing if the hex equals the current Valor, so dragging across the same
        // colour raises no event.
        Fijar(ColorActual.Hex);
    }

    private void AlEscribirHex(object sender, TextChangedEventArgs e)
    {
        // Only keystrokes count. Writes made by PintarPaleta, or made while the field is
        // unfocused, are ignored.
        if (_sincronizando || !CampoHex.IsKeyboardFocused) return;
        int digitos = CampoHex.Text.Trim().TrimStart('#').Length;
        // Partial codes are left alone until they have 6 or 8 digits. Intro or leaving the field
        // performs the full read.
        if (digitos != 6 && digitos != 8) return;
        if (!Color.TryLeer(CampoHex.Text, out Color color)) return;
        Fijar(color.Hex);
        // Refrescar reloads HSV and alpha from the new Valor, so the square and bars follow the
        // typed code.
        Refrescar();
    }

    private void AlSalirDelHex(object sender, KeyboardFocusChangedEventArgs e) => ConfirmarHex();

    private void AlTeclearHex(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) ConfirmarHex();
    }

    private void ConfirmarHex()
    {
        if (Color.TryLeer(CampoHex.Text, out Color color)) { Fijar(color.Hex); Refrescar(); }
        // The field is always rewritten with Valor. A bad code reverts, and a good one shows in
        // its normalised form.
        CampoHex.Text = Valor;
    }

    /// <summary>Al perder el foco aplica lo escrito: un código que no vale vuelve al último bueno.</summary>
    private void AlSalirDelCampo(object sender, RoutedEventArgs e) => Aplicar(Campo.Text);

    private void AlTeclear(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) Aplicar(Campo.Text);
    }

    private void Aplicar(string? texto)
    {
        // Unreadable or null text puts back the last valid Valor and changes nothing.
        if (!Color.TryLeer(texto, out Color color)) { Campo.Text = Valor; return; }
        Fijar(color.Hex);
        Refrescar();
    }

    /// <summary>Fija el color en Valor, el campo y la muestra, y avisa del cambio.</summary>
    private void Fijar(string hex)
    {
        // The comparison ignores case, so "#ffffff" and "#FFFFFF" are the same colour and no event
        // fires.
        if (string.Equals(hex, Valor, StringComparison.OrdinalIgnoreCase)) return;
        // Setting Valor runs Refrescar through the property callback. With the flag set, that call
        // only updates the field and swatch, so the palette's HSV is not recomputed from the hex.
        // This keeps the hue dragged on a grey.
        _sincronizando = true;
        Valor = hex;
        _sincronizando = false;
        Campo.Text = hex;
        ColorDeMuestra.Background = Pincel(hex);
        // The event is raised only for changes made inside the control. Setting Valor from outside
        // goes through Refrescar and does not raise it.
        ValorCambiado?.Invoke(hex);
    }

    /// <summary>El pincel del color escrito; transparente si el código no se puede leer.</summary>
    private static Brush Pincel(string? texto)
    {
        // An unreadable code paints transparent rather than failing.
        if (!Color.TryLeer(texto, out Color color)) return Brushes.Transparent;
        return new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
    }

    private void Refrescar()
    {
        Campo.Text = Valor;
        ColorDeMuestra.Background = Pincel(Valor);
        // The field and swatch always follow Valor. The HSV state is reloaded only for changes
        // that come from outside.
        if (_sincronizando || !Color.TryLeer(Valor, out Color color)) return;
        var (tono, saturacion, brillo) = color.AHsv();
        // A grey or black colour gives back a meaningless hue, so the previous hue is kept.
        if (saturacion > 0 && brillo > 0) _tono = tono;
        _saturacion = saturacion;
        _brillo = brillo;
        // For example, A 128 gives an _alfa of about 0.502.
        _alfa = color.A / 255.0;
        PintarPaleta();
    }
}
