using TorvoTec.App.Idiomas;
using TorvoTec.Storage;
using System.Windows;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	/// <summary>
	/// Abre el diseñador de plantillas sobre el evento de la cabina. Al cerrar guarda
	/// el evento y recarga la plantilla; si se abrió desde la configuración, vuelve a
	/// la misma página, y si no, a la pantalla de inicio.
	/// </summary>
	internal void AbrirDisenoDeImpresion(string idDePlantilla = null, bool nueva = false)
	{
		if (_evento == null) return;
		CerrarPanelesFlotantes();
		// Taken before MostrarSuperposicion collapses the settings, which would lose the current
		// page.
		var paginaDeRetorno = Configuracion.Visibility == Visibility.Visible ? Configuracion.PaginaActual : null;
		// Restored after MostrarConfiguracion so the return keeps where the settings were opened
		// from.
		var desdeEventos = _configuracionDesdeEventos;
		var editor = new EditorDePlantillas(_evento, new RepositorioDePlantillas(App.CarpetaDeDatosEnUso), idDePlantilla, nueva);
		editor.Cerrado += () =>
		{
			_repositorio.Guardar(_evento);
			CerrarSuperposicion();
			RecargarPlantilla();
			if (paginaDeRetorno == null) RefrescarInicio();
			else { MostrarConfiguracion(paginaDeRetorno); _configuracionDesdeEventos = desdeEventos; }
		};
		MostrarSuperposicion(editor);
	}

	/// <summary>
	/// Abre el diseñador desde la biblioteca de Eventos. Al cerrar guarda el evento
	/// elegido, si lo hay, y vuelve a la lista de eventos.
	/// </summary>
	private void AbrirDisenoDesdeEventos(
		TorvoTec.Core.Modelo.Evento elegido, string idDePlantilla = null, bool nueva = false)
	{
		// Sin evento elegido, el editor trabaja sobre uno de paso para la biblioteca.
		var prestado = elegido ?? new TorvoTec.Core.Modelo.Evento { Id = "plantillas", Nombre = Textos.T("Cab_Plantillas") };
		var editor = new EditorDePlantillas(prestado, new RepositorioDePlantillas(App.CarpetaDeDatosEnUso), idDePlantilla, nueva);
		editor.Cerrado += () =>
		{
			if (elegido != null) _repositorio.Guardar(elegido);
			CerrarSuperposicion();
			PonerTitulo(() => (Textos.T("Ui_Eventos"), "TorvoTec " + App.Version));
			_vistaDeEventos.Recargar();
		};
		// Unlike AbrirDisenoDeImpresion, the settings are not saved or unloaded and the floating
		// button is not updated.
		Superposicion.Content = editor;
		Superposicion.Visibility = Visibility.Visible;
		PonerTitulo(() => (Textos.T("Ui_Disenar_Plantillas"), "TorvoTec " + App.Version + " - " + Textos.T("Cab_Plantillas")));
	}
}
