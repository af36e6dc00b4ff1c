/*
 * Decides which floating controls show: the operator panel only on the visible start screen with
 * no sign-in, configuration or overlay in progress and outside full screen, while the lock button
 * shows there only in full screen.
 */
using System.Windows;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	/// <summary>Muestra el panel flotante solo cuando toca.</summary>
	private void ActualizarBotonFlotante()
	{
		var enCabina = Raiz.Visibility == Visibility.Visible
			&& PantallaInicio.Visibility == Visibility.Visible
			&& !_entrandoEnSesion
			&& Configuracion.Visibility != Visibility.Visible
			&& Superposicion.Visibility != Visibility.Visible;
		AjustarElPanelDelOperador();
		PanelDelOperador.Visibility = enCabina && !_pantallaCompleta ? Visibility.Visible : Visibility.Collapsed;
		// The Wi-Fi links tab shows only when the open event shares a Wi-Fi gallery.
		FichaEnlaces.Visibility = (_evento?.Compartir is { GaleriaWifi: true })
			? Visibility.Visible : Visibility.Collapsed;
		BarraDeTitulo.Visibility = _pantallaCompleta ? Visibility.Collapsed : Visibility.Visible;
		BotonCandado.Visibility = enCabina && _pantallaCompleta ? Visibility.Visible : Visibility.Collapsed;
		BotonCandado.Opacity = OpacidadDelCandado;
		PintarEngranaje();
	}
}
