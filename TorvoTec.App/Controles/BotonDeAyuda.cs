using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Material.Icons;
using Material.Icons.WPF;
using TorvoTec.App.Idiomas;

namespace TorvoTec.App.Controles;

/// <summary>
/// El botón de la interrogación: abre un globo con el centro de ayuda y la guía de la pantalla que se
/// tiene delante. Solo hay un globo abierto a la vez, y Escape lo cierra antes que nada.
/// </summary>
public class BotonDeAyuda : Button
{
    private static BotonDeAyuda? _abierto;
    private readonly Popup _globo;

    /// <summary>Se pide el centro de ayuda.</summary>
    public event RoutedEventHandler? AyudaPedida;

    /// <summary>Se pide la guía de lo que hay en pantalla.</summary>
    public event RoutedEventHandler? GuiaPedida;

    public BotonDeAyuda()
    {
        Content = new MaterialIcon { Kind = MaterialIconKind.HelpCircleOutline, Width = 20, Height = 20 };
        SetResourceReference(StyleProperty, "BotonContorno");
        ToolTip = Textos.T("Cab_Ayuda");

        var opciones = new StackPanel { MinWidth = 200 };
        opciones.Children.Add(Opcion(MaterialIconKind.BookOpenVariant, "Cab_Ayuda_Centro", (s, e) => AyudaPedida?.Invoke(this, e)));
        opciones.Children.Add(Opcion(MaterialIconKind.GestureTap, "Cab_Ayuda_Guia", (s, e) => GuiaPedida?.Invoke(this, e)));
        var tarjeta = new Border { Padding = new Thickness(6), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = opciones };
        tarjeta.SetResourceReference(Border.BackgroundProperty, "PincelSuperficie");
        tarjeta.SetResourceReference(Border.BorderBrushProperty, "PincelBorde");
        _globo = new Popup
        {
            Child = tarjeta,
            PlacementTarget = this,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };
        _globo.Closed += (_, _) => { if (_abierto == this) _abierto = null; };
        Click += (_, _) =>
        {
            if (_globo.IsOpen) { Cerrar(); return; }
            CerrarLaAbierta();
            _globo.IsOpen = true;
            _abierto = this;
        };
    }

    /// <summary>Cierra el globo que hubiera abierto. Devuelve si había uno.</summary>
    public static bool CerrarLaAbierta()
    {
        if (_abierto is not { } abierto) return false;
        abierto.Cerrar();
        return true;
    }

    private void Cerrar()
    {
        _globo.IsOpen = false;
        if (_abierto == this) _abierto = null;
    }

    private Button Opcion(MaterialIconKind icono, string clave, RoutedEventHandler alPulsar)
    {
        var contenido = new StackPanel { Orientation = Orientation.Horizontal };
        contenido.Children.Add(new MaterialIcon { Kind = icono, Width = 18, Height = 18, Margin = new Thickness(0, 0, 10, 0) });
        contenido.Children.Add(new TextBlock { Text = Textos.T(clave), VerticalAlignment = VerticalAlignment.Center });
        var boton = new Button { Content = contenido, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 8, 10, 8) };
        boton.SetResourceReference(StyleProperty, "BotonSecundario");
        boton.Click += (s, e) => { Cerrar(); alPulsar(s, e); };
        return boton;
    }
}
