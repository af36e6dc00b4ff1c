using System.Windows;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	/// <summary>Muestra una pantalla a pantalla completa por encima de la cabina.</summary>
	private void MostrarSuperposicion(UIElement contenido)
	{
		// Settings are saved and their page unloaded before the overlay covers them.
		Configuracion.Guardar();
		Configuracion.Visibility = Visibility.Collapsed;
		Configuracion.DescargarPagina();
		Superposicion.Content = contenido;
		Superposicion.Visibility = Visibility.Visible;
		ActualizarBotonFlotante();
	}

	/// <summary>Si la capa de arriba es el diseñador, guarda su trabajo y su evento.</summary>
	private void GuardarElEditorAbierto()
	{
		if (Superposicion.Content is not EditorDePlantillas editor) return;
		editor.GuardarAlSalir();
		// El evento de paso de la biblioteca de plantillas no se guarda.
		if (editor.Evento.Id != "plantillas")
			_repositorio.Guardar(editor.Evento);
	}

	/// <summary>La capa de arriba del todo guarda lo suyo antes de irse.</summary>
	private void CerrarSuperposicion()
	{
		// The editor's work is saved before its content is dropped from the overlay.
		GuardarElEditorAbierto();
		Superposicion.Content = null;
		Superposicion.Visibility = Visibility.Collapsed;
		ActualizarBotonFlotante();
	}
}
