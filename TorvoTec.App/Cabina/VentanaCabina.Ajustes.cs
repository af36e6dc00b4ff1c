/*
 * Opens the general settings from the gear button, keeping at most one settings panel open and
 * hiding the gear while either settings layer or a shown event is on screen. The panel gets
 * builders for its account, camera and print sections; on close it empties the settings layer,
 * forgets the panel, restores the earlier title and refreshes the start screen.
 */
using TorvoTec.App.Idiomas;
using TorvoTec.App.Vistas;
using System.Windows;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	private void AlPulsarEngranaje(object sender, RoutedEventArgs e)
	{
		// EnConfiguracion is true while the event configuration or the settings layer is visible,
		// so a second click does nothing.
		if (EnConfiguracion) return;
		AbrirAjustesGenerales();
	}

	// El engranaje solo se ve cuando no hay configuración abierta ni evento en pantalla.

	private bool EnConfiguracion => Configuracion.Visibility == Visibility.Visible || CapaDeAjustes.Visibility == Visibility.Visible;

	private void PintarEngranaje()
	{
		BotonAjustes.Visibility = EnConfiguracion || HayEventoEnPantalla ? Visibility.Collapsed : Visibility.Visible;
	}

	private bool HayEventoEnPantalla => _evento != null && Raiz.Visibility == Visibility.Visible;

	/// <summary>
	/// Abre los ajustes generales. Si ya están abiertos, lleva a la sección pedida.
	/// </summary>
	internal void AbrirAjustesGenerales(string seccion = "general")
	{
		CerrarPanelesFlotantes();

		// A repeat call only moves the open panel to the requested section.
		if (_ajustesGenerales != null)
		{
			_ajustesGenerales.IrA(seccion);
			return;
		}

		var tituloAnterior = _titulo;
		var panel = new PanelDeAjustesGenerales
		{
			CrearCuenta   = CrearSeccionDeCuenta,
			CrearCamara   = CrearSeccionDeCamara,
			CrearImpresion = CrearSeccionDeImpresion
		};
		panel.IrA(seccion);

		panel.Cerrado += () =>
		{
			CapaDeAjustes.Content = null;
			CapaDeAjustes.Visibility = Visibility.Collapsed;
			_ajustesGenerales = null;
			if (tituloAnterior != null) PonerTitulo(tituloAnterior);
			RefrescarInicio();
		};

		_ajustesGenerales = panel;

		CapaDeAjustes.Content = panel;
		CapaDeAjustes.Visibility = Visibility.Visible;

		PonerTitulo(() => (Textos.T("Cab_Configuracion"), "TorvoTec " + App.Version + " - " + Textos.T("Cab_Configuracion")));
	}
}
