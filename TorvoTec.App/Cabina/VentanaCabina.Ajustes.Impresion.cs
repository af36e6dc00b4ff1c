using TorvoTec.App.Vistas;
using TorvoTec.Core.Modelo;
using TorvoTec.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	/// <summary>
	/// Los ajustes de impresión, que son del equipo y no del evento. La página ve
	/// la plantilla activa del evento abierto y las demás que pueden imprimirse.
	/// </summary>
	private UIElement CrearSeccionDeImpresion()
	{
		var ajustes = App.Ajustes;
		// It is created when missing, so the page always edits the same object that gets saved.
		ajustes.Impresion ??= new ConfiguracionImpresion();
		var plantillas = new RepositorioDePlantillas(App.CarpetaDeDatosEnUso);
		// Both lambdas read _evento on each call, so the page follows whatever event is open at
		// that moment.
		var pagina = new PaginaImpresion(ajustes.Impresion,
			plantilla: () => _evento != null ? plantillas.Buscar(_evento.PlantillaActiva) : null,
			otras: () => _evento != null
				? EventTemplatesThatPrint(_evento, plantillas)
				: Array.Empty<Plantilla>());
		// Al guardar, los ajustes se aplican también al evento abierto.
		pagina.GuardarElEvento += () =>
		{
			App.GuardarAjustesAhora();
			if (_evento != null) ajustes.AplicarDispositivos(_evento);
		};
		return pagina;
	}

	/// <summary>
	/// Las demás plantillas del evento que pueden imprimirse: la de partida de la
	/// foto de evolución y las que eligen los invitados, sin repetir ni la activa.
	/// </summary>
	private static IReadOnlyList<Plantilla> EventTemplatesThatPrint(
		Evento evento, RepositorioDePlantillas plantillas)
	{
		var idDeEvolucion = Core.Modelo.ExperienceTemplates.DefaultId(evento, ModoCaptura.AiPhoto, plantillas.Buscar);
		// A null id leaves a null entry that OfType drops.
		var elegidas = new[] { idDeEvolucion != null ? plantillas.Buscar(idDeEvolucion) : null };
		// Order is the evolution start, then photo choices, then AI choices; DistinctBy keeps the
		// first of each id.
		return elegidas.Concat(Core.Modelo.ExperienceTemplates.GuestChoices(evento, ModoCaptura.Foto, plantillas.Buscar))
			.Concat(Core.Modelo.ExperienceTemplates.GuestChoices(evento, ModoCaptura.AiPhoto, plantillas.Buscar))
			.OfType<Plantilla>()
			// La activa ya la da la otra consulta.
			.Where(p => p.Id != evento.PlantillaActiva)
			.DistinctBy(p => p.Id)
			.ToList();
	}
}
