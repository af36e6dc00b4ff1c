/*
 * The operator panel's lock button calls Bloquear with true.
 */
using System.Windows;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	private void AlBloquearDesdeElPanel(object sender, RoutedEventArgs e) => Bloquear(true);
}
