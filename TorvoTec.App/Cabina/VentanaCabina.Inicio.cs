namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	/// <summary>Recarga la plantilla y vuelve a preparar la pantalla de inicio.</summary>
	public void RefrescarInicio()
	{
		// Without an event there is no template to load.
		if (_evento == null) return;
		RecargarPlantilla();
		PrepararInicio();
	}
}
