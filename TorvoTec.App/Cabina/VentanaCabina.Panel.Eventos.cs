using TorvoTec.App.Vistas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Storage;
using System;
using System.Windows;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	// El listado de plantillas puede abrirse desde el panel del operador o desde
	// Eventos. Al cerrar con cambios siempre se guarda el evento; solo desde el
	// panel del operador se recarga además la cabina.

	private void AlAbrirPlantillasDesdeElPanel(object sender, RoutedEventArgs e) => AbrirListadoDePlantillas();

	internal void AbrirListadoDePlantillas()
	{
		if (_evento is { } evento)
			AbrirListadoDePlantillas(evento, desdeEventos: false);
	}

	/// <summary>
	/// Abre el listado de plantillas en la capa de ayuda. Al cerrar con cambios
	/// guarda el evento y, si no se abrió desde Eventos, recarga la cabina.
	///
	/// forGuest = el listado se abre para lo que eligen los invitados en ese modo.
	/// </summary>
	private void AbrirListadoDePlantillas(
		TorvoTec.Core.Modelo.Evento evento, bool desdeEventos,
		ModoCaptura modo = ModoCaptura.Foto, Action alCerrar = null,
		bool forGuest = false)
	{
		var repositorio = new RepositorioDePlantillas(App.CarpetaDeDatosEnUso);
		// The AI-evolution variant is used only for the operator's own listing in AiPhoto mode,
		// never for guests.
		var evolucion = !forGuest && modo == ModoCaptura.AiPhoto;
		var selector = new SelectorDePlantilla(
			evento, repositorio, forAiPhoto: evolucion, forGuest ? modo : null);
		selector.Cerrado += cambio =>
		{
			// The layer always closes and alCerrar always runs. Saving happens only when something
			// changed.
			CerrarCapaDeAyuda();
			alCerrar?.Invoke();
			if (!cambio) return;
			_repositorio.Guardar(evento);
			if (!desdeEventos) { RecargarPlantilla(); RefrescarInicio(); }
		};
		// The selector leaves the help layer before the designer opens.
		selector.DisenarSolicitado += () => { CerrarCapaDeAyuda(); AbrirElDisenador(evento, desdeEventos, null, nueva: true); };
		selector.EditarSolicitado += id => { CerrarCapaDeAyuda(); AbrirElDisenador(evento, desdeEventos, id, false); };
		CapaDeAyuda.Content = selector;
		CapaDeAyuda.Visibility = Visibility.Visible;
	}

	/// <summary>
	/// Abre el diseñador de plantillas en la pantalla que toque, en la plantilla
	/// pedida o en una nueva.
	/// </summary>
	private void AbrirElDisenador(TorvoTec.Core.Modelo.Evento evento, bool desdeEventos, string idDePlantilla, bool nueva)
	{
		// Even when opened from Eventos, the print-design path is used if the configuration is
		// showing.
		if (desdeEventos && Configuracion.Visibility != Visibility.Visible)
			AbrirDisenoDesdeEventos(evento, idDePlantilla, nueva);
		else
			AbrirDisenoDeImpresion(idDePlantilla, nueva);
	}

	/// <summary>La configuración pide diseñar una plantilla nueva.</summary>
	private void AlDisenarDesdeLaConfiguracion(TorvoTec.Core.Modelo.Evento evento)
		=> AbrirElDisenador(evento, _configuracionDesdeEventos, null, nueva: true);

	/// <summary>Se ha eliminado un evento: la cabina se queda sin él y vuelve a la lista.</summary>
	private void AlEliminarseElEventoDeLaConfiguracion(TorvoTec.Core.Modelo.Evento eliminado)
	{
		// The current event is dropped only if it is the deleted one. The configuration closes in
		// every case.
		if (_evento?.Id == eliminado.Id)
			_evento = null;
		_configuracionDesdeEventos = false;
		Configuracion.Visibility = Visibility.Collapsed;
		Configuracion.DescargarPagina();
		MostrarEventos();
	}

	private void AlConfigurarElEventoDesdeElPanel(object sender, RoutedEventArgs e)
		=> MostrarConfiguracion("captura");

	private void AlAbrirLaGaleriaDesdeElPanel(object sender, RoutedEventArgs e)
	{
		if (_evento == null) return;
		var galeria = new GaleriaDelEvento(_evento);
		galeria.Cerrado += CerrarSuperposicion;
		MostrarSuperposicion(galeria);
	}

	private void AlAbrirLosEnlacesWifi(object sender, RoutedEventArgs e)
	{
		if (_evento == null) return;
		var panel = new PanelDeEnlacesWifi(() => _redLocal, _evento);
		panel.Cerrado += CerrarSuperposicion;
		MostrarSuperposicion(panel);
	}

	private async void AlBuscarCamaraDesdeElPanel()
	{
		if (_camara is ServicioDeCamara servicio)
			await servicio.RefrescarAsync();
	}

	private void AlElegirCamaraDesdeElPanel(string id) => ElegirCamara(id);

	// Compacto cuando el panel y los dos selectores no caben juntos.
	private void AjustarElPanelDelOperador()
	{
		// Below AnchoParaElPanelCompleto everything is compact, and the card minimum widths drop
		// to 0 so the cards can shrink.
		var compacto = ActualWidth < AnchoParaElPanelCompleto;
		foreach (var f in new[] { FichaInicio, FichaPlantillas, FichaGaleria, FichaConfigurar, FichaEnlaces, FichaBloquear })
			f.Compacto = compacto;
		TarjetaCamara.Compacto = compacto;
		TarjetaImpresora.Compacto = compacto;
		TarjetaCamara.MinWidth = compacto ? 0 : 220;
		TarjetaImpresora.MinWidth = compacto ? 0 : 200;
	}
}
