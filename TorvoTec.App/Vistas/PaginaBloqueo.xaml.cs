using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App.Vistas;

/// <summary>
/// La pantalla 🔒 Bloqueo: el bloqueo al iniciar el evento y el PIN de seguridad.
/// </summary>
public partial class PaginaBloqueo : UserControl
{
    private readonly AjustesAplicacion _ajustes;

    /// <remarks>
    /// Arranca en <c>true</c> y se suelta al terminar de mostrar el estado: mientras se carga no hay nada
    /// que guardar todavía.
    /// </remarks>
    private bool _cargando = true;

    public PaginaBloqueo(AjustesAplicacion ajustes)
    {
        InitializeComponent();
        _ajustes = ajustes;
        InterruptorPantallaCompleta.IsChecked = ajustes.BloquearAlIniciarEvento;
        MostrarEstado(recienCambiado: false);
        // Setting IsChecked above can raise AlCambiar, so the flag is cleared only after loading;
        // otherwise that load would write the same value back into the settings.
        _cargando = false;
    }

    /// <summary>Dibuja si el PIN es el de fábrica —con el de fábrica, escrito a la vista— y, si acaba de
    /// cambiarse, confirma que ha valido.</summary>
    private void MostrarEstado(bool recienCambiado)
    {
        var defabrica = SeguridadDelPin.EsElDeFabrica(_ajustes.PinDeSeguridad);

        string titulo;
        string estado;
        if (defabrica)
        {
            titulo = Textos.T("Bloq_Pin_Fabrica_Titulo");
            estado = Textos.T("Bloq_Pin_Fabrica_Texto", "1234");
        }
        else if (recienCambiado)
        {
            titulo = Textos.T("Bloq_Pin_Cambiado_Titulo");
            estado = Textos.T("Bloq_Pin_Cambiado_Texto");
        }
        else
        {
            titulo = Textos.T("Bloq_Pin_Propio_Titulo");
            estado = Textos.T("Bloq_Pin_Propio_Texto");
        }

        TituloDelPin.Text = titulo;
        EstadoDelPin.Text = estado;

        // Naranja y advertido mientras el PIN es el de fábrica.
        IconoDelPin.Kind = defabrica ? Material.Icons.MaterialIconKind.Alert : Material.Icons.MaterialIconKind.ShieldCheck;
        IconoDelPin.SetResourceReference(Control.ForegroundProperty, defabrica ? "PincelAviso" : recienCambiado ? "PincelExito" : "PincelTextoTenue");
        CartelDelPin.SetResourceReference(Border.BorderBrushProperty, defabrica ? "PincelAviso" : recienCambiado ? "PincelExito" : "PincelBorde");
        CartelDelPin.SetResourceReference(Border.BackgroundProperty, defabrica ? "PincelAvisoSuave" : "PincelSuperficieAlta");
        TituloDelPin.SetResourceReference(TextBlock.ForegroundProperty, defabrica ? "PincelAviso" : "PincelTexto");
    }

    private void AlCambiar(object sender, System.EventArgs e)
    {
        if (_cargando)
        {
            return;
        }

        // An indeterminate check box counts as off.
        _ajustes.BloquearAlIniciarEvento = InterruptorPantallaCompleta.IsChecked ?? false;
    }

    // ---------------------------------------------------------------- el PIN

    /// <summary>Solo dígitos ASCII mientras se escribe.</summary>
    private void AlTeclearPin(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }

    /// <summary>También al pegar: <c>３</c> es un dígito para <c>char.IsDigit</c>, pero no un dígito ASCII.</summary>
    private void AlPegarPin(object sender, DataObjectPastingEventArgs e)
    {
        // Pasted text is checked after Trim, so surrounding spaces pass through here. AlGuardarPin
        // trims again before validating. Whitespace-only text also passes, because All is true on
        // an empty sequence.
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string texto
            || !texto.Trim().All(char.IsAsciiDigit))
        {
            e.CancelCommand();
        }
    }

    private void AlEscribirPin(object sender, RoutedEventArgs e)
    {
        // Trimmed, so a field holding only spaces does not enable the save button.
        var largo = CampoPin.Password.Trim().Length;
        BotonGuardarPin.IsEnabled = largo > 0;

        // El aviso desaparece en cuanto se corrige, en vez de quedarse pegado.
        AvisoPin.Visibility = Visibility.Collapsed;
    }

    private void AlPulsarEnPin(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        // Marked handled so the Enter key is not processed again after the save.
        e.Handled = true;
        AlGuardarPin(sender, e);
    }

    private void AlGuardarPin(object sender, RoutedEventArgs e)
    {
        var pin = CampoPin.Password.Trim();

        // Se comprueba *antes* de guardar.
        if (!SeguridadDelPin.EsValido(pin))
        {
            AvisoPin.Visibility = Visibility.Visible;
            CampoPin.Focus();
            return;
        }

        // Only the protected form of the PIN is stored, and it is saved at once rather than left
        // for a later save.
        _ajustes.PinDeSeguridad = SeguridadDelPin.Proteger(pin);
        App.GuardarAjustesAhora();

        // The typed PIN is cleared so its plain text does not stay in the field after saving.
        CampoPin.Clear();
        MostrarEstado(recienCambiado: true);
    }
}
