/*
 * Shows saved templates as a grid of cards, either the user's own or the built-in set, and applies
 * the chosen one to the event's print template or to the AI Photo capture. Cargar rebuilds the
 * cards, AlBuscar filters them, and ActualizarElPie derives every footer button from which cards
 * are checked. Delete, duplicate, import and export act on the repository and then reload the
 * grid. In guest mode each card toggles on its own into _guestMarked, up to GuestTemplatePick.Max,
 * and Usar writes that list into the pick. The control never closes itself: Cerrado tells the host
 * whether anything changed, and DisenarSolicitado and EditarSolicitado hand work to the host.
 */
using System.Globalization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using TorvoTec.App.Idiomas;
using TorvoTec.App.VistaModelo;
using TorvoTec.App.Controles;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;
using TorvoTec.Storage;

namespace TorvoTec.App.Vistas;

public partial class SelectorDePlantilla : UserControl
{
	private readonly Evento _evento;
	private readonly RepositorioDePlantillas _plantillas;
	/// <summary>
	/// Set after a deletion, so that Cancel, Escape or a click outside still report true through
	/// Cerrado.
	/// </summary>
	private bool _huboCambios;
	/// <summary>
	/// Multi-select mode for bulk deletion, where each press flips one card instead of choosing a
	/// single one.
	/// </summary>
	private bool _enSeleccion;
	/// <summary>
	/// True while the own-templates tab is shown; decides whether Cargar lists the repository or
	/// the built-in set.
	/// </summary>
	private bool _mias;

	// Choosing AI PHOTO's template rather than the event's: this flag makes the Usar button write
	// Captura.AiPhoto instead of Evento.PlantillaActiva.
	private readonly bool _forAiPhoto;

	// Guest's own templates: the same grid, but the Usar button records up to 4 of the choices
	// instead of overwriting the preset.
	private readonly GuestTemplatePick? _guestPick;
	/// <summary>
	/// The capture's own default template: it stays disabled in the grid and is filtered out when
	/// AlUsar writes the list.
	/// </summary>
	private readonly string? _guestOwnId;
	/// <summary>
	/// Starts from the capture's existing guest choices, so editing the same capture again shows
	/// what was already written.
	/// </summary>
	private readonly List<string> _guestMarked = [];
	/// <summary>
	/// Last checked card that the search hid, kept so it can be checked again when it becomes
	/// visible.
	/// </summary>
	private Plantilla? _ocultaPorLaBusqueda;
	/// <summary>
	/// Recomputed on each read and resolved through DeArranque; the AI Photo case asks for the
	/// AiPhoto mode's default, otherwise it uses PlantillaActiva.
	/// </summary>
	private string EnUso => _plantillas.DeArranque((_forAiPhoto ? ExperienceTemplates.DefaultId(
		_evento, ModoCaptura.AiPhoto, _plantillas.Buscar)
		: _evento.PlantillaActiva)).Id;

	private bool Guest => _guestPick is not null;

	// `guestFor` dice sobre qué captura se edita; el Usar responde para ella y no rellena nada predeterminado,
	// y como varias pueden escribirse en una sesión, una captura que se edita otra vez retoma lo que ya escribió.
	public SelectorDePlantilla(Evento evento, RepositorioDePlantillas plantillas,
		bool forAiPhoto = false, ModoCaptura? guestFor = null)
	{
		InitializeComponent();
		_evento = evento;
		_plantillas = plantillas;
		_forAiPhoto = forAiPhoto;
		Subtitulo.Text = Textos.T(forAiPhoto ? "Vis_PlantillaDeFotoIa" : "Vis_PlantillaQueSeImprime", evento.Nombre);

		// Guest mode is only enabled when GuestPick returns a pick; otherwise the control stays an
		// ordinary selector.
		if (guestFor is { } id)
		{
			var pick = ExperienceTemplates.GuestPick(evento.Captura, id);
			if (pick is not null)
			{
				var own = plantillas.DeArranque(ExperienceTemplates.DefaultId(evento, id, plantillas.Buscar));
				_guestPick = pick;
				_guestOwnId = own.Id;
				_guestMarked.AddRange(ExperienceTemplates.GuestChoices(evento, id, plantillas.Buscar, own)
					.Select(p => p.Id));
				Titulo.Text = Textos.T("Pla_ParaElInvitado_Titulo");
				Subtitulo.Text = Textos.T("Pla_ParaElInvitado_Subtitulo", evento.Nombre);
			}
		}

		((Guest || !PlantillasPredeterminadas.Es(EnUso)) && plantillas.Listar().Count > 0
			? PestanaMias : PestanaPredeterminadas).IsChecked = true;

		// Focus goes to the search box once the control is shown, so typing filters straight away.
		Loaded += (_, _) => CampoBusqueda.Focus();
	}

	/// <summary>
	/// Rebuilt by each Cargar call, in the same order as the Rejilla children; the handlers treat
	/// the first checked card as the chosen template.
	/// </summary>
	private readonly List<(Plantilla Plantilla, RadioButton Tarjeta)> _tarjetas = [];

	/// <summary>
	/// Carries true after Usar; the other ways of closing pass _huboCambios.
	/// </summary>
	public event Action<bool>? Cerrado;
	public event Action? DisenarSolicitado;
	public event Action<string>? EditarSolicitado;

	internal void MarkForGuestForTest(string id)
	{
		var t = _tarjetas.FirstOrDefault(t => t.Plantilla.Id == id);
		// Disabled cards are skipped, just as a user could not click them.
		if (t.Tarjeta is { IsEnabled: true }) AlternarParaElInvitado(t.Plantilla);
	}

	internal void DoneForTest() => AlUsar(this, new RoutedEventArgs());

	private void AlCambiarPestana(object sender, RoutedEventArgs e)
	{
		// Switching tabs leaves selection mode and reloads the cards from the other source.
		_mias = PestanaMias.IsChecked == true;
		_enSeleccion = false;
		Cargar();
	}

	/// <summary>
	/// marcar pre-checks a given id, as after duplicate or import; otherwise EnUso is checked. If
	/// neither id is in the list, no card is checked and the actions that need one stay disabled.
	/// </summary>
	private void Cargar(string? marcar = null)
	{
		Rejilla.Children.Clear();
		_tarjetas.Clear();
		var plantillas = _mias ? _plantillas.Listar() : PlantillasPredeterminadas.Todas;
		var seleccionada = marcar ?? EnUso;

		foreach (var plantilla in plantillas)
		{
			RadioButton tarjeta = new()
			{
				Style = (Style)FindResource("TarjetaDePlantilla"),
				IsChecked = plantilla.Id == seleccionada,
				Content = CrearContenido(plantilla),
				ToolTip = plantilla.Nombre
			};

			// Invitado: un grupo propio para cada una; en uno compartido, marcar una desmarcaba las demás.
			if (Guest) tarjeta.GroupName = plantilla.Id;
			// Mouse presses in guest mode are already consumed by the preview handler below; this
			// covers other activations of the card.
			tarjeta.Click += (_, _) => { if (Guest) AlternarParaElInvitado(plantilla); };
			tarjeta.Checked += (_, _) => { if (!Guest) ActualizarElPie(); };
			// Double-click applies the template at once, but not in selection or guest mode.
			tarjeta.MouseDoubleClick += (_, _) =>
			{
				if (_enSeleccion || Guest) return;

				tarjeta.IsChecked = true;
				AlUsar(this, new RoutedEventArgs());
			};
			tarjeta.PreviewMouseLeftButtonDown += (_, e) =>
			{
				if (Guest) { AlternarParaElInvitado(plantilla); e.Handled = true; return; }
				if (!_enSeleccion) return;

				// Selection mode flips only this card; the unique group names set on entering the
				// mode keep the other cards from being unchecked.
				tarjeta.IsChecked = tarjeta.IsChecked != true;
				ActualizarElPie();

				e.Handled = true;
			};

			_tarjetas.Add((plantilla, tarjeta));
			Rejilla.Children.Add(tarjeta);
		}

		ActualizarElPie();
		// Re-applies the current search text to the new cards; AlBuscar does not read its event
		// arguments.
		AlBuscar(this, null!);
	}

	private void ActualizarElPie()
	{
		if (Guest) { PintarLasDelInvitado(); return; }

		// In normal mode this is at most the single chosen card; in selection mode it is the
		// number marked for deletion.
		var marcadas = _tarjetas.Count(t => t.Tarjeta.IsChecked == true);

		// Selection mode swaps the action pill, Cancel and Usar for the bulk delete and exit
		// buttons.
		PastillaDeAcciones.Visibility = _enSeleccion ? Visibility.Collapsed : Visibility.Visible;
		BotonEliminarMarcadas.Visibility = _enSeleccion ? Visibility.Visible : Visibility.Collapsed;
		BotonSalirDeSeleccion.Visibility = _enSeleccion ? Visibility.Visible : Visibility.Collapsed;
		BotonCancelar.Visibility = _enSeleccion ? Visibility.Collapsed : Visibility.Visible;
		BotonUsar.Visibility = _enSeleccion ? Visibility.Collapsed : Visibility.Visible;
		// Multi-select is only offered on the own tab, and only when there are at least two cards.
		BotonSeleccionar.Visibility = _mias && !_enSeleccion && _tarjetas.Count > 1
			? Visibility.Visible : Visibility.Collapsed;

		// El texto lleva el número de plantillas marcadas para eliminar.
		TextoEliminarMarcadas.Text = Textos.T("Vis_EliminarPlantillas", marcadas);
		BotonEliminarMarcadas.IsEnabled = marcadas > 0;
		BotonUsar.IsEnabled = marcadas > 0;
		BotonDuplicar.IsEnabled = marcadas > 0;
		// Edit, delete and export are limited to own templates; for built-in ones the tooltip
		// below gives the reason.
		BotonEliminar.IsEnabled = BotonEditar.IsEnabled = BotonExportar.IsEnabled
			= _mias && marcadas > 0;

		var motivo = _mias ? null : Textos.T("Pla_PredeterminadaBloqueada");
		BotonEliminar.ToolTip = BotonEditar.ToolTip = BotonExportar.ToolTip = motivo;
		// Without this, WPF hides tooltips on disabled buttons and the reason would never show.
		ToolTipService.SetShowOnDisabled(BotonEliminar, true);
		ToolTipService.SetShowOnDisabled(BotonEditar, true);
		ToolTipService.SetShowOnDisabled(BotonExportar, true);

		// An empty own tab gets a different message from a search that matches nothing.
		TextoSinResultados.Text = Textos.T(
			_mias && _tarjetas.Count == 0 ? "Pla_MiasVacia" : "Ui_Ninguna_Plantilla_Coincide_Con_La_Busqueda");
	}

	// En modo invitado la casilla se gana o se pierde al pulsarla, sin esperar al "Listo"; al llegar al
	// máximo, las que no están marcadas se apagan con un aviso.
	private void PintarLasDelInvitado()
	{
		var lleno = _guestMarked.Count >= GuestTemplatePick.Max;

		foreach (var (plantilla, tarjeta) in _tarjetas)
		{
			var marcada = _guestMarked.Contains(plantilla.Id);
			tarjeta.IsChecked = marcada;

			// Checked in order: the capture's own template, then a template that is not usable,
			// then the cap for unmarked cards. With Max 4 and four marked, a fifth card is
			// disabled with the maximum notice, while the four marked cards stay enabled so they
			// can be unmarked.
			var porQue = plantilla.Id == _guestOwnId ? Textos.T("Cap_InvitadoPlantillas_LaPropia")
				: !ExperienceTemplates.Usable(plantilla) ? Textos.T("Pla_SinFotosParaUsar")
				: !marcada && lleno ? Textos.T("Cap_InvitadoPlantillas_Maximo", GuestTemplatePick.Max)
				: null;

			tarjeta.IsEnabled = porQue is null;
			tarjeta.ToolTip = porQue ?? plantilla.Nombre;
			ToolTipService.SetShowOnDisabled(tarjeta, true);
		}

		PastillaDeAcciones.Visibility = BotonEliminarMarcadas.Visibility
			= BotonSalirDeSeleccion.Visibility = BotonSeleccionar.Visibility = Visibility.Collapsed;
		BotonCancelar.Visibility = BotonUsar.Visibility = Visibility.Visible;
		// Done stays enabled even with nothing marked; in that case an empty list is written.
		BotonUsar.IsEnabled = true;
		TextoUsar.Text = Textos.T("Pla_Listo", _guestMarked.Count, GuestTemplatePick.Max);

		TextoSinResultados.Text = Textos.T(
			_mias && _tarjetas.Count == 0 ? "Pla_MiasVacia" : "Ui_Ninguna_Plantilla_Coincide_Con_La_Busqueda");
	}

	private void AlternarParaElInvitado(Plantilla plantilla)
	{
		// Remove returns false when the id is absent, so this one line toggles the mark.
		if (!_guestMarked.Remove(plantilla.Id)) _guestMarked.Add(plantilla.Id);
		PintarLasDelInvitado();
	}

	private void AlEntrarEnSeleccion(object sender, RoutedEventArgs e)
	{
		_enSeleccion = true;
		foreach (var (plantilla, tarjeta) in _tarjetas)
		{
			// A fresh group per card lets any number of cards be checked together.
			tarjeta.GroupName = Guid.NewGuid().ToString();
			tarjeta.IsChecked = false;
		}
		ActualizarElPie();
	}

	private void AlSalirDeSeleccion(object sender, RoutedEventArgs e)
	{
		_enSeleccion = false;
		foreach (var (plantilla, tarjeta) in _tarjetas)
		{
			tarjeta.IsChecked = false;
			tarjeta.GroupName = "Plantillas";
		}
		(_tarjetas.FirstOrDefault(t => t.Plantilla.Id == EnUso).Tarjeta ?? _tarjetas[0].Tarjeta).IsChecked = true;
		ActualizarElPie();
	}

	private async void AlEliminarMarcadas(object sender, RoutedEventArgs e)
	{
		var marcadas = _tarjetas.Where(t => t.Tarjeta.IsChecked == true).Select(t => t.Plantilla).ToList();
		if (marcadas.Count == 0) return;

		var pregunta = Textos.T("Vis_EliminarPlantillasPregunta", marcadas.Count);

		// Only the final confirmation is awaited; no deletion happens if it is declined.
		if (!await DialogoTexto.ConfirmarAsync(this, Textos.T("Edi_Eliminar_Plantilla"), pregunta, null, null, true)) return;

		try
		{
			// An I/O error stops the loop, so the templates after the failing one are not tried.
			// Unlike AlEliminar, the flow still goes on to reload.
			foreach (var p in marcadas) _plantillas.EliminarDelEvento(_evento, p);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Alertas.Error(ex.Message, Textos.T("Edi_Eliminar_Plantilla"));
		}

		_huboCambios = true;
		_enSeleccion = false;
		Cargar();
	}

	private UIElement CrearContenido(Plantilla plantilla)
	{
		var contenido = new Grid();
		// Two rows: the thumbnail takes the remaining height and the caption sizes to its content.
		contenido.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		contenido.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		var rutaMiniatura = VistaPreviaDePlantilla.Obtener(
			plantilla, _plantillas.CarpetaDe(plantilla), 300);

		var imagen = new Image
		{
			Source = new RutaAImagen().Convert(rutaMiniatura, typeof(System.Windows.Media.ImageSource),
				null!, CultureInfo.CurrentCulture) as System.Windows.Media.ImageSource,
			Stretch = System.Windows.Media.Stretch.Uniform,
			Margin = new Thickness(0, 0, 0, 8)
		};
		contenido.Children.Add(imagen);

		var pie = new StackPanel();

		var titulo = new DockPanel();
		// Built-in templates get a lock icon in front of the name, with the same reason text used
		// by the footer.
		if (PlantillasPredeterminadas.Es(plantilla.Id))
		{
			var candado = new Material.Icons.WPF.MaterialIcon
			{
				Kind = Material.Icons.MaterialIconKind.Lock,
				Width = 14, Height = 14, Margin = new Thickness(0, 0, 4, 0),
				ToolTip = Textos.T("Pla_PredeterminadaBloqueada"),
			};
			candado.SetResourceReference(Control.ForegroundProperty, "PincelTextoTenue");
			titulo.Children.Add(candado);
		}
		pie.Children.Add(titulo);
		titulo.Children.Add(new TextBlock
		{
			Text = plantilla.Nombre, FontWeight = FontWeights.SemiBold,
			FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = plantilla.Nombre
		});

		var medida = FormatosDePapel.Etiqueta(FormatosDePapel.De(plantilla));
		// A single-photo template uses its own singular text; every other count, including zero,
		// uses the plural one.
		var detalle = plantilla.NumeroDeFotos == 1
			? Textos.T("Vis_MedidaYUnaFoto", medida)
			: Textos.T("Vis_MedidaYFotos", medida, plantilla.NumeroDeFotos);
		pie.Children.Add(new TextBlock { Text = detalle, Style = (Style)FindResource("TextoPequeno") });

		Grid.SetRow(pie, 1);
		contenido.Children.Add(pie);

		return contenido;
	}

	private void AlBuscar(object sender, TextChangedEventArgs e)
	{
		var consulta = CampoBusqueda.Text.Trim();
		PistaBusqueda.Visibility = consulta.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

		var visibles = 0;
		foreach (var (plantilla, tarjeta) in _tarjetas)
		{
			// Matching ignores case under the current culture, so "boda" matches "Mi Boda Ana"; an
			// empty or all-space query shows every card.
			var coincide = consulta.Length == 0 || plantilla.Nombre.Contains(consulta, StringComparison.CurrentCultureIgnoreCase);
			tarjeta.Visibility = coincide ? Visibility.Visible : Visibility.Collapsed;

			// Una marcada que se oculta deja de estarlo: si no, el borrar y el usar actuarían sobre una
			// plantilla que no se ve. Se recuerda para marcarla otra vez cuando vuelva a verse.
			if (!Guest && !coincide && tarjeta.IsChecked == true)
			{
				_ocultaPorLaBusqueda = plantilla;
				tarjeta.IsChecked = false;
			}

			if (coincide) visibles++;
		}

		// Solo por reaparecer, y solo si nada desde entonces marcó otra.
		if (_ocultaPorLaBusqueda is { } recordada && !_tarjetas.Any(t => t.Tarjeta.IsChecked == true)
			&& _tarjetas.FirstOrDefault(t => t.Plantilla == recordada).Tarjeta is { Visibility: Visibility.Visible } reaparecida)
		{
			reaparecida.IsChecked = true;
			_ocultaPorLaBusqueda = null;
		}

		SinResultados.Visibility = visibles == 0 ? Visibility.Visible : Visibility.Collapsed;
		ActualizarElPie();
	}

	private void AlUsar(object sender, RoutedEventArgs e)
	{
		if (Guest)
		{
			// The capture's own template is left out of the list written to the pick.
			_guestPick!.TemplateIds = _guestMarked.Where(id => id != _guestOwnId).ToList();
			Cerrado?.Invoke(true);
			return;
		}

		var elegida = _tarjetas.FirstOrDefault(t => t.Tarjeta.IsChecked == true).Plantilla;
		if (elegida is null) return;

		// A template with no photo slots cannot be used for capture, so it is refused with a
		// notice.
		if (elegida.NumeroDeFotos == 0)
		{
			Alertas.Aviso(Textos.T("Pla_SinFotosParaUsar"));
			return;
		}

		if (_forAiPhoto)
		{
			// Solo se guarda si difiere de la plantilla del evento.
			_evento.Captura.AiPhoto.TemplateId = elegida.Id == _evento.PlantillaActiva ? null : elegida.Id;
		}
		else
		{
			_evento.PlantillaActiva = elegida.Id;
		}

		// Keeps the event's template list free of duplicates.
		if (!_evento.Plantillas.Contains(elegida.Id)) _evento.Plantillas.Add(elegida.Id);

		Cerrado?.Invoke(true);
	}

	private async void AlEliminar(object sender, RoutedEventArgs e)
	{
		var elegida = _tarjetas.FirstOrDefault(t => t.Tarjeta.IsChecked == true).Plantilla;
		if (elegida is null) return;

		var pregunta = Textos.T("Edi_Eliminar_Plantilla_Pregunta", elegida.Nombre);

		if (!await DialogoTexto.ConfirmarAsync(this, Textos.T("Edi_Eliminar_Plantilla"), pregunta, null, null, true)) return;

		try
		{
			_plantillas.EliminarDelEvento(_evento, elegida);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Alertas.Error(ex.Message, Textos.T("Edi_Eliminar_Plantilla"));
			// On failure the grid is not reloaded and _huboCambios stays as it was.
			return;
		}

		_huboCambios = true;
		Cargar();
	}

	private void AlDisenar(object sender, RoutedEventArgs e) => DisenarSolicitado?.Invoke();

	private void AlDuplicar(object sender, RoutedEventArgs e)
	{
		var elegida = _tarjetas.FirstOrDefault(t => t.Tarjeta.IsChecked == true).Plantilla;
		if (elegida is null) return;

		Plantilla copia;

		try
		{
			// Built-in templates can be duplicated too; the copy goes to the own repository with a
			// copy suffix.
			copia = _plantillas.Duplicar(elegida, elegida.Nombre + " (" + Textos.T("Pla_Sufijo_Copia") + ")");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Alertas.Error(ex.Message, Textos.T("Ui_Duplicar"));
			return;
		}

		_mias = true;
		// Checking the tab may fire AlCambiarPestana, which reloads with the template in use
		// checked. Cargar(copia.Id) must run after it so the copy ends up selected.
		PestanaMias.IsChecked = true;
		Cargar(copia.Id);
	}

	private async void AlImportar(object sender, RoutedEventArgs e)
	{
		OpenFileDialog dialog = new()
		{
			Title = Textos.T("Pla_Importar"),
			Filter = Textos.T("Vis_FiltroZip")
		};

		// Cancelling the file dialog leaves everything unchanged.
		if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

		ResultadoDeConversion resultado;

		try
		{
			// Si otra de las mías ya usa el nombre, la importada pasa a uno libre y se guarda así.
			resultado = await Task.Run(() =>
			{
				var conAvisos = _plantillas.ImportarConAvisos(dialog.FileName);
				// The imported template's own id is excluded, so it does not clash with its own
				// name.
				var libre = FreeName(conAvisos.Plantilla.Nombre, conAvisos.Plantilla.Id);

				if (libre != conAvisos.Plantilla.Nombre)
				{
					conAvisos.Plantilla.Nombre = libre;
					_plantillas.Guardar(conAvisos.Plantilla);
				}

				return conAvisos;
			});
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
			or System.Text.Json.JsonException or System.Xml.XmlException or ArgumentException)
		{
			// Any of the listed read or parse errors ends the import with a single error message.
			Alertas.Error(Textos.T("Pla_NoSeImporto", ex.Message), Textos.T("Pla_Importar"));
			return;
		}

		var importada = resultado.Plantilla;
		var nombre = importada.Nombre;
		var avisos = resultado.Avisos;

		if (avisos.Count > 0)
		{
			// Warnings from the conversion are joined into one notice and do not block the import.
			Alertas.Aviso(Textos.T("Pla_ImportadaConAvisos", nombre, string.Join(" ", avisos)), Textos.T("Pla_Importar"));
		}
		else
		{
			Alertas.Exito(Textos.T("Pla_Importada", nombre), Textos.T("Pla_Importar"));
		}

		_mias = true;
		PestanaMias.IsChecked = true;
		Cargar(importada.Id);
	}

	private async void AlExportar(object sender, RoutedEventArgs e)
	{
		var marcada = _tarjetas.FirstOrDefault(t => t.Tarjeta.IsChecked == true).Plantilla;
		// Built-in templates cannot be exported, even though the disabled button already prevents
		// it.
		if (marcada is null || PlantillasPredeterminadas.Es(marcada.Id)) return;

		SaveFileDialog dialog = new()
		{
			Title = Textos.T("Pla_Exportar"),
			Filter = Textos.T("Vis_FiltroZip"),
			FileName = RepositorioDeEventos.NombreDeCarpetaSeguro(marcada.Nombre) + ".zip"
		};

		if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

		var path = dialog.FileName;

		try
		{
			await Task.Run(() =>
			{
				var vista = VistaPreviaDePlantilla.Obtener(
					marcada, _plantillas.CarpetaDe(marcada), 600);
				// The preview image is only included when its file exists; otherwise the export
				// goes ahead without it.
				_plantillas.Exportar(marcada, path,
					vista is not null && File.Exists(vista) ? File.ReadAllBytes(vista) : null);
			});

			Alertas.Exito(Textos.T("Pla_Exportada", path), Textos.T("Pla_Exportar"));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			Alertas.Error(Textos.T("Vis_NoSePudoExportar", ex.Message), Textos.T("Pla_Exportar"));
		}
	}

	// Primer nombre libre entre las demás plantillas propias: "(2)", luego "(3)" y así.
	private string FreeName(string name, string ownId)
	{
		// The comparison ignores case, so "boda" counts as taking "Boda". Example: with "Boda" and
		// "Boda (2)" taken, the loop returns "Boda (3)". The loop always ends because the set is
		// finite.
		var taken = _plantillas.Listar().Where(p => p.Id != ownId).Select(p => p.Nombre)
			.ToHashSet(StringComparer.CurrentCultureIgnoreCase);

		if (!taken.Contains(name)) return name;

		for (var n = 2; ; n++)
			if (!taken.Contains($"{name} ({n})")) return $"{name} ({n})";
	}

	private void AlEditar(object sender, RoutedEventArgs e)
	{
		var elegida = _tarjetas.FirstOrDefault(t => t.Tarjeta.IsChecked == true).Plantilla;
		// Editing is handed to the host by id; nothing changes here.
		if (elegida is not null) EditarSolicitado?.Invoke(elegida.Id);
	}

	private void AlCancelar(object sender, RoutedEventArgs e) => Cerrado?.Invoke(_huboCambios);

	private void AlPulsarFuera(object sender, MouseButtonEventArgs e) => Cerrado?.Invoke(_huboCambios);

	/// <summary>
	/// Marks the press as handled so it stops bubbling further up the tree.
	/// </summary>
	private void AlPulsarTarjeta(object sender, MouseButtonEventArgs e) => e.Handled = true;

	private void AlPulsarTecla(object sender, KeyEventArgs e)
	{
		// Escape closes the control the same way Cancel does.
		if (e.Key != Key.Escape) return;

		e.Handled = true;
		Cerrado?.Invoke(_huboCambios);
	}
}
