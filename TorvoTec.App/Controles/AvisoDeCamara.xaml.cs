/*
 * Shows a placeholder over the camera view, picking an icon and two localized texts from the
 * camera state and the view state, and hides itself once the feed is live. It only switches
 * between Hidden and Visible, so the space it takes in the layout never changes. Waiting states
 * swap the static icon for a spinner driven by a looping rotation animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Material.Icons;
using TorvoTec.Camera;
using TorvoTec.App.Idiomas;

namespace TorvoTec.App.Controles;

/// <summary>Cartel de "no hay cámara" / "arrancando". Reserva siempre su sitio para que el lienzo no salte.</summary>
public partial class AvisoDeCamara : UserControl
{
    public AvisoDeCamara() => InitializeComponent();

    public CornerRadius Esquinas { get => Capa.CornerRadius; set => Capa.CornerRadius = value; }

    /// <summary>Versión que se lee de lejos.</summary>
    public bool Grande
    {
        // Any ScaleTransform counts as large, whatever its factors.
        get => Contenido.LayoutTransform is ScaleTransform;
        // Using LayoutTransform rather than RenderTransform makes layout measure the doubled size,
        // so neighbours make room for it.
        set => Contenido.LayoutTransform = value ? new ScaleTransform(2, 2) : Transform.Identity;
    }

    /// <summary>Decide qué cartel corresponde según el estado de la cámara y de la vista.</summary>
    public void Mostrar(EstadoDeCamara estado, EstadoDeVista vista)
    {
        // A null state fails the property pattern and is treated as disconnected.
        bool conectada = estado is { Conectada: true };

        // For example, connected and starting gives the spinning video icon, disconnected and
        // searching gives the spinning camera icon, and disconnected otherwise gives the static
        // camera icon with the hint text.
        if (conectada && vista == EstadoDeVista.EnVivo)
        {
            // Hidden keeps the reserved slot; the spinner is stopped too so it does not keep
            // animating while invisible.
            Visibility = Visibility.Hidden;
            Girar(false);
            return;
        }

        (MaterialIconKind icono, string titulo, string detalle, bool girando) = conectada
            ? vista == EstadoDeVista.Arrancando
                ? (MaterialIconKind.VideoOutline, "Edi_Vista_Arrancando", "Edi_Vista_Arrancando_Texto", true)
                : (MaterialIconKind.VideoOffOutline, "Edi_Vista_Apagada", "Edi_Vista_Apagada_Texto", false)
            : EstadoDeCamara.SeEstaBuscando(estado)
                ? (MaterialIconKind.CameraOutline, "Hud_Camara_Buscando", "Hud_Camara_Buscando_Detalle", true)
                : (MaterialIconKind.CameraOutline, "Edi_Sin_Camara", "Hud_Camara_Pista", false);

        Icono.Kind = icono;
        // The tuple holds resource keys, which are only turned into text here.
        Titulo.Text = Textos.T(titulo);
        Detalle.Text = Textos.T(detalle);
        Girar(girando);
        Visibility = Visibility.Visible;
    }

    private void Girar(bool girando)
    {
        Icono.Visibility = girando ? Visibility.Collapsed : Visibility.Visible;
        Girador.Visibility = girando ? Visibility.Visible : Visibility.Collapsed;
        // Passing null removes the running animation, so the angle returns to its base value.
        Giro.BeginAnimation(RotateTransform.AngleProperty,
            girando ? new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever } : null);
    }
}
