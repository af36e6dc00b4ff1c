using TorvoTec.App.Vistas;
using System.Windows;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	/// <summary>Cuenta escribe en sus propios ajustes, no en el evento.</summary>
	private System.Func<UIElement> CrearSeccionDeCuenta => () => new PanelDeCuenta();
}
