using System.Windows;
using System.Windows.Controls;
using TorvoTec.App.Idiomas;
using TorvoTec.App.Vistas;
using TorvoTec.Camera;
using TorvoTec.Storage;

namespace TorvoTec.App.Cabina;

/// <summary>
/// La puerta de la cuenta: sin sesión no se ve nada de la aplicación, y los eventos que se ven son los
/// de la cuenta con la que se ha entrado.
/// </summary>
public partial class VentanaCabina
{
    /// <summary>Mientras se restaura la sesión guardada, la cabina queda tapada con una espera.</summary>
    private void TaparHastaSaberQuienEntra()
    {
        // With a session already active there is nothing to wait for, so the cover is left as it
        // is.
        if (App.Cuenta.EstaIniciada) return;
        var espera = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        espera.Children.Add(new ProgressBar { Width = 160, Height = 6, IsIndeterminate = true });
        espera.Children.Add(new TextBlock
        {
            Text = Textos.T("Cab_Acceso_Comprobando"),
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        ContenidoDeAcceso.Content = espera;
        CapaDeAcceso.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Pone la aplicación a la medida de la cuenta: con sesión, sus eventos y sin tapa; sin ella, se
    /// cierra el evento que hubiera abierto y se tapa todo con el panel de entrar.
    /// </summary>
    private void AplicarElAcceso()
    {
        // Account changes may arrive off the UI thread, and this touches controls, so it reposts
        // itself to the dispatcher and returns.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(AplicarElAcceso);
            return;
        }

        var cuenta = App.IdDeLaCuenta();
        // Only a switch between two accounts counts as a change; the first sign-in, with no
        // previous account, does not.
        var cambioDeCuenta = RepositorioDeEventos.CuentaActual is { } anterior && anterior != cuenta;
        // Lo abierto es de la cuenta de antes: se cierra mientras aún se puede guardar con ella.
        if (cuenta is null || cambioDeCuenta)
        {
            CerrarCapasDelOperador();
            if (_evento is not null)
            {
                Configuracion.Visibility = Visibility.Collapsed;
                MostrarEventos();
                _evento = null;
            }
        }
        // The repository switches account only after the open event has been closed.
        RepositorioDeEventos.CuentaActual = cuenta;

        if (cuenta is not null)
        {
            var tapada = CapaDeAcceso.Visibility == Visibility.Visible;
            CapaDeAcceso.Visibility = Visibility.Collapsed;
            ContenidoDeAcceso.Content = null;
            // Events are reloaded only when leaving the cover or changing account, so repeated
            // calls with the same session don't reload.
            if (tapada || cambioDeCuenta)
            {
                RegistroEnDisco.Anotar("cuenta", "Sesión abierta: se muestran los eventos de la cuenta.");
                _vistaDeEventos.Recargar();
                GuiaSiEsLaPrimeraVez();
            }
            return;
        }

        // Sin sesión: el panel de entrar, salvo que ya esté puesto (no se pierde lo que se escribía).
        if (CapaDeAcceso.Visibility == Visibility.Visible
            && ContenidoDeAcceso.Content is ScrollViewer { Content: Panel { Children.Count: > 0 } }) return;
        var paneles = new StackPanel();
        paneles.Children.Add(new PanelDeCuenta());
        ContenidoDeAcceso.Content = new ScrollViewer
        {
            Content = paneles,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 720,
        };
        CapaDeAcceso.Visibility = Visibility.Visible;
        // The list is reloaded once the repository account is null, so it follows the signed-out
        // state.
        _vistaDeEventos.Recargar();
    }

    /// <summary>Las fotos de IA que aún salen gratis, junto al saldo.</summary>
    private void PaintFreeTrials()
    {
        // The free trials are shown only with a session and a count above zero.
        var hay = App.Cuenta.EstaIniciada && _freeTrials > 0;
        TextoPruebasGratis.Visibility = hay ? Visibility.Visible : Visibility.Collapsed;
        TextoPruebasGratis.Text = hay ? Textos.T("Cab_PruebasGratis", _freeTrials) : string.Empty;
        BalanceButton.ToolTip = _balanceRead ? Textos.T("Cab_SaldoDeMonedas") : Textos.T("Cab_SaldoSinLeer");
    }
}
