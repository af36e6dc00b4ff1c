using TorvoTec.App.Vistas;
using TorvoTec.RedLocal;
using System.Linq;
using System.Windows.Controls;
namespace TorvoTec.App.Cabina;

/// <summary>
/// La ventana de la cabina — el único sitio donde se decide qué pantalla está en uso.
/// </summary>
public partial class VentanaCabina : IControlRemotoDeCabina
{
	/// <summary>Muestra el acceso con el registro de cuenta abierto.</summary>
	internal void ShowSampleSignUp()
	{
		AplicarElAcceso();
		// The account panel exists only after AplicarElAcceso fills the access content, and
		// sign-up waits for it to load.
		if (ContenidoDeAcceso.Content is	ScrollViewer { Content: Panel paneles }			&& paneles.Children.OfType<PanelDeCuenta>().FirstOrDefault() is { } panel)
			panel.Loaded += (_, _) => panel.ShowSignUp();
	}

	/// <summary>Abre la galería con la muestra.</summary>
	internal void MostrarGaleriaDeMuestra() => MostrarGaleria();
}
