using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace TorvoTec.App.Controles;

/// <summary>
///     Un deslizador de números enteros con su valor escrito al lado (y la unidad), y un título encima
///     si se le da. <see cref="ValorCambiado"/> salta con cada cambio, también los hechos desde el código.
/// </summary>
public class DeslizadorConValor : UserControl
{
    private readonly TextBlock _titulo = new() { Margin = new Thickness(0, 0, 0, 4), Visibility = Visibility.Collapsed };
    private readonly Slider _deslizador = new()
    {
        Minimum = 0, Maximum = 100, TickFrequency = 1, IsSnapToTickEnabled = true,
        SmallChange = 1, LargeChange = 1, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock _valor = new() { MinWidth = 56, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
    private string _unidad = string.Empty;

    public event EventHandler? ValorCambiado;

    public DeslizadorConValor()
    {
        _titulo.SetResourceReference(TextBlock.StyleProperty, "RotuloDeCampo");
        _valor.SetResourceReference(TextBlock.ForegroundProperty, "PincelTextoTenue");
        var fila = new DockPanel();
        DockPanel.SetDock(_valor, Dock.Right);
        fila.Children.Add(_valor);
        fila.Children.Add(_deslizador);
        var pila = new StackPanel();
        pila.Children.Add(_titulo);
        pila.Children.Add(fila);
        Content = pila;
        _deslizador.ValueChanged += (_, _) =>
        {
            Escribir();
            ValorCambiado?.Invoke(this, EventArgs.Empty);
        };
        Escribir();
    }

    public string Titulo
    {
        get => _titulo.Text;
        set
        {
            _titulo.Text = value;
            _titulo.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public string Unidad
    {
        get => _unidad;
        set { _unidad = value ?? string.Empty; Escribir(); }
    }

    public double Minimo { get => _deslizador.Minimum; set => _deslizador.Minimum = value; }

    public double Maximo { get => _deslizador.Maximum; set => _deslizador.Maximum = value; }

    /// <summary>El valor, dentro de [<see cref="Minimo"/>, <see cref="Maximo"/>].</summary>
    public double Valor { get => _deslizador.Value; set => _deslizador.Value = value; }

    private void Escribir() =>
        _valor.Text = _deslizador.Value.ToString("0", CultureInfo.CurrentCulture)
            + (_unidad.Length == 0 ? string.Empty : (_unidad == "%" ? "" : " ") + _unidad);
}
