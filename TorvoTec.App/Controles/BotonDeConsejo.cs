using System.Windows;
using System.Windows.Controls;
using Material.Icons;
using Material.Icons.WPF;

namespace TorvoTec.App.Controles;

/// <summary>Un botoncito de información: su consejo sale al pasar por encima y al pulsarlo.</summary>
public class BotonDeConsejo : Button
{
    private readonly ToolTip _consejo = new() { MaxWidth = 320 };
    private readonly TextBlock _texto = new() { TextWrapping = TextWrapping.Wrap };

    public BotonDeConsejo()
    {
        var icono = new MaterialIcon { Kind = MaterialIconKind.InformationOutline, Width = 18, Height = 18 };
        icono.SetResourceReference(ForegroundProperty, "PincelTextoTenue");
        Content = icono;
        Background = System.Windows.Media.Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(2);
        Cursor = System.Windows.Input.Cursors.Hand;
        _consejo.Content = _texto;
        ToolTip = _consejo;
        ToolTipService.SetShowOnDisabled(this, true);
        Click += (_, _) =>
        {
            _consejo.PlacementTarget = this;
            _consejo.IsOpen = !_consejo.IsOpen;
        };
    }

    /// <summary>El texto del consejo.</summary>
    public string Texto
    {
        get => _texto.Text;
        set => _texto.Text = value;
    }
}
