using TorvoTec.App.Vistas;
using System.Windows;
using System.Windows.Input;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	/// <summary>
	/// Ctrl+Mayús+D abre o cierra la consola de depuración, si está disponible y
	/// no se está a pantalla completa.
	/// </summary>
	private void AlPulsarAtajoDeDepuracion(object sender, System.Windows.Input.KeyEventArgs e)
	{
		if (e.Key != Key.D
			|| Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift))
			return;

		if (!ConsolaDeDepuracion.Disponible || _pantallaCompleta) return;

		// The key is marked handled only when the shortcut acts; with the console unavailable or
		// in full screen it passes on.
		e.Handled = true;
		if (CapaDeAyuda.Content is ConsolaDeDepuracion)
			CerrarCapaDeAyuda();
		else
		{
			var consola = new ConsolaDeDepuracion();
			consola.Cerrada += CerrarCapaDeAyuda;
			CapaDeAyuda.Content = consola;
			CapaDeAyuda.Visibility = Visibility.Visible;
		}
	}
}
