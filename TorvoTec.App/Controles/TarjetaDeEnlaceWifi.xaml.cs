using System.Windows;
using System.Windows.Controls;
using TorvoTec.Printing;

namespace TorvoTec.App.Controles;

/// <summary>
/// La tarjeta para mostrar un enlace y su código QR al lado, con un botón para
/// copiar el enlace.
/// </summary>
public partial class TarjetaDeEnlaceWifi : UserControl
{
    string? _enlace;

    public TarjetaDeEnlaceWifi()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Qué tipo de código QR se genera para el enlace.
    /// </summary>
    public TipoDeQr Tipo { get; set; }

    /// <summary>
    /// Muestra el enlace y su código QR. Lo que no viene se esconde.
    /// </summary>
    public void Mostrar(string? enlace, bool permitirCopiar = true)
    {
        BotonCopiar.Visibility = permitirCopiar
            ? Visibility.Visible
            : Visibility.Collapsed;

        _enlace = enlace;
        // Only a null link hides the card; an empty string still shows it.
        Visibility = enlace == null ? Visibility.Collapsed : Visibility.Visible;
        // The QR is built with the Tipo in force at this call. Changing Tipo later does not redraw
        // it until Mostrar runs again.
        Qr.Source = enlace == null ? null : ImagenDeQr.Crear(enlace, 10, Tipo);
    }

    private void AlCopiar(object sender, RoutedEventArgs e)
    {
        // With no link shown, the button does nothing.
        if (_enlace == null) return;
        try
        {
            System.Windows.Clipboard.SetText(_enlace);
            Alertas.Exito(Idiomas.Textos.T("Red_EnlaceCopiado"));
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // El portapapeles, ocupado por otra aplicación: se queda así.
        }
    }
}
