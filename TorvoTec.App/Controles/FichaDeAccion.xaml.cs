/*
 * Builds a Windows 11–style panel tile: a button with an icon box and caption, plus a small badge
 * that shows either a pending count or a camera battery level. Caption and help text are
 * dependency properties whose change callbacks push the value straight into the named XAML
 * elements. Grande, SinFondo and Principal restyle the button and icon box from application
 * resources, so those resource keys must exist. Pendientes and Bateria write to the same badge and
 * tooltip, so whichever runs last decides what is shown, and both build the tooltip from the
 * current Ayuda.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Material.Icons;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App.Controles;

/// <summary>Una ficha del panel tipo Windows 11: icono + rótulo, y debajo una fila de estado (pendientes / batería).</summary>
public partial class FichaDeAccion : UserControl
{
    public static readonly DependencyProperty RotuloProperty =
        DependencyProperty.Register(nameof(Rotulo), typeof(string), typeof(FichaDeAccion),
            new PropertyMetadata(string.Empty, (d, e) => ((FichaDeAccion)d).TextoRotulo.Text = (string)e.NewValue));

    /// <summary>
    /// Setting Ayuda replaces the whole tooltip, wiping any count or battery suffix until
    /// Pendientes or Bateria runs again.
    /// </summary>
    public static readonly DependencyProperty AyudaProperty =
        DependencyProperty.Register(nameof(Ayuda), typeof(string), typeof(FichaDeAccion),
            new PropertyMetadata(string.Empty, (d, e) =>
                ((FichaDeAccion)d).Boton.ToolTip = (string)e.NewValue));

    public FichaDeAccion() { InitializeComponent(); }

    public event RoutedEventHandler? Pulsado;

    /// <summary>
    /// When the icon has no kind, the getter returns a fixed fallback kind instead of null.
    /// </summary>
    public MaterialIconKind IconoDeLaFicha { get => Icono.Kind ?? (MaterialIconKind)3744; set => Icono.Kind = value; }

    /// <summary>La versión pequeña de la ficha oculta el rótulo.</summary>
    public bool Compacto
    {
        // Write-only: false makes the caption visible again.
        set => TextoRotulo.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>La acción importante (imprimir/descargar) usa el estilo grande del panel y un icono mayor.</summary>
    public bool Grande
    {
        set
        {
            // Either value also stretches the button, clears the box background and sets the
            // 48-pixel box and 34-pixel icon.
            Boton.Style = (Style)FindResource(value ? "AccionGrandeDelPanelDelOperador" : "AccionDelPanelDelOperador");
            Boton.HorizontalAlignment = HorizontalAlignment.Stretch;
            Boton.VerticalAlignment = VerticalAlignment.Stretch;
            Cuadro.Background = Brushes.Transparent;
            Cuadro.Width = Cuadro.Height = 48;
            Icono.Width = Icono.Height = 34;
        }
    }

    /// <summary>Cambia la ficha al estilo plano del panel, sin marco ni fondo.</summary>
    public bool SinFondo
    {
        set
        {
            if (value)
            {
                // False leaves whatever style is already set.
                Boton.Style = (Style)FindResource("AccionGrandeSinFondoDelPanel");
            }
        }
    }

    public string Rotulo { get => (string)GetValue(RotuloProperty); set => SetValue(RotuloProperty, value); }
    public string Ayuda { get => (string)GetValue(AyudaProperty); set => SetValue(AyudaProperty, value); }

    public bool Principal
    {
        get => _principal;
        set
        {
            _principal = value;
            if (value)
            {
                Cuadro.SetResourceReference(Border.BackgroundProperty, "PincelAcento");
                Icono.Foreground = Brushes.White;
            }
            else
            {
                Cuadro.SetResourceReference(Border.BackgroundProperty, "PincelSuperficieAlta");
                Icono.SetResourceReference(Control.ForegroundProperty, "PincelMarcaSobreOscuro");
            }
        }
    }

    private bool _principal;
    private static readonly Brush Azul = new SolidColorBrush(Color.FromRgb(0x2E, 0x6F, 0xB0));
    private static readonly Brush Ambar = new SolidColorBrush(Color.FromRgb(0xE0, 0xA3, 0x3A));

    /// <summary>Pendientes por enviar: muestra la insignia y matiza la ayuda del botón.</summary>
    public void Pendientes(int cuantos, string singular, string plural, string? problema = null)
    {
        // The badge style and its text are chosen from the count and from whether a problem text
        // was given.
        var (pinta, etiqueta) = Insignia.Decidir(cuantos, problema != null);
        CajaInsignia.Visibility = pinta == Insignia.Pinta.Oculta ? Visibility.Collapsed : Visibility.Visible;
        CajaInsignia.Background = pinta == Insignia.Pinta.Aviso ? Ambar : Azul;
        TextoInsignia.Text = etiqueta;
        TextoInsignia.Foreground = pinta == Insignia.Pinta.Aviso ? Brushes.Black : Brushes.White;
        // A count appends its wording and a warning appends the problem text; a hidden badge
        // leaves just Ayuda.
        Boton.ToolTip = pinta switch
        {
            Insignia.Pinta.Conteo => Ayuda + " — " + Insignia.Explicacion(cuantos, singular, plural),
            Insignia.Pinta.Aviso => Ayuda + " — " + problema,
            _ => Ayuda
        };
    }

    /// <summary>La cámara informa su carga: la insignia la muestra con un color según el nivel.</summary>
    public void Bateria(int carga)
    {
        // A negative charge means no reading, so the badge is hidden and the tooltip goes back to
        // Ayuda.
        if (carga < 0)
        {
            CajaInsignia.Visibility = Visibility.Collapsed;
            Boton.ToolTip = Ayuda;
            return;
        }
        CajaInsignia.Visibility = Visibility.Visible;
        // Below 20 is red, 20 to 39 amber, 40 and up green; for example, 35 gives amber with black
        // text.
        CajaInsignia.Background = carga < 20 ? new SolidColorBrush(Color.FromRgb(0xCC, 0x3B, 0x2B))
            : carga < 40 ? Ambar : new SolidColorBrush(Color.FromRgb(0x2E, 0x8B, 0x57));
        TextoInsignia.Text = $"{carga}";
        TextoInsignia.Foreground = carga is >= 20 and < 40 ? Brushes.Black : Brushes.White;
        Boton.ToolTip = Idiomas.Textos.T("Edi_Bateria_De_La_Camara", Ayuda, carga);
    }

    /// <summary>
    /// Passes the button click on as Pulsado, with the tile as sender.
    /// </summary>
    private void AlPulsar(object sender, RoutedEventArgs e) => Pulsado?.Invoke(this, e);
}
