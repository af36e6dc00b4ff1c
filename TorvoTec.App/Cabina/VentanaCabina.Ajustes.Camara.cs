using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using System.Windows;
using System.Windows.Controls;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	/// <summary>
	/// Los ajustes de la cámara, que son del equipo y no del evento. Sin cámara
	/// disponible, solo un aviso.
	/// </summary>
	private UIElement CrearSeccionDeCamara()
	{
		// Without a ServicioDeCamara, null or otherwise, only the notice is shown.
		if (_camara is not ServicioDeCamara camara)
			return new TextBlock
			{
				Text = Textos.T("Edi_La_Camara_No_Esta_Disponible"),
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(0, HuecoDeArriba, 0, 0)
			};

		var ajustes = App.Ajustes;
		var pantalla = new PantallaCaptura
		{
			CapturaEnEspejo = ajustes.CapturaEnEspejo ?? false,
			RotacionVistaEnVivo = ajustes.RotacionDeLaCamara ?? 0
		};
		var panel = new PanelDeCamara(camara, pantalla, ElegirCamara, () =>
		{
			// Los ajustes de la cámara se apuntan en el equipo y no en el evento.
			ajustes.CapturaEnEspejo    = pantalla.CapturaEnEspejo;
			// These are written to the machine settings, not to the event.
			ajustes.RotacionDeLaCamara = pantalla.RotacionVistaEnVivo;
			App.GuardarAjustesAhora();
			// Con un evento abierto, se le aplican al momento.
			if (_evento != null) ajustes.AplicarDispositivos(_evento);
		});
		panel.VistaEnVivoSoltada += AlSoltarseLaVistaEnVivo;
		return panel;
	}
}
