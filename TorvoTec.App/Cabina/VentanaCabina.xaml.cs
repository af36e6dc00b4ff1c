using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorvoTec.App.Temas;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.App.Temas;
using TorvoTec.App.Vistas;
using TorvoTec.App.VistaModelo;
using TorvoTec.Core.Modelo;
using TorvoTec.Camera;
using TorvoTec.Core.Sesiones;
using TorvoTec.Printing;
using TorvoTec.Media;
using TorvoTec.RedLocal;
using TorvoTec.Storage;

namespace TorvoTec.App.Cabina;

/// <summary>Cabina: sesión → revisión → envío.</summary>
public partial class VentanaCabina : Window, IControlRemotoDeCabina
{
	/// <summary>
	/// La versión vigente de un evento: el abierto en esta cabina si es el
	/// mismo, y si no, el leído del repositorio.
	/// </summary>
	private EventoEnRed? ResolverEvento(string id)
	{
		if (_evento is { CarpetaDeDatos: { } carpeta } && _evento.Id == id)
		{
			return new EventoEnRed(
				_evento.Nombre, carpeta,
				_evento.Compartir.GaleriaWifi, _evento.Compartir.MandoMovil,
				_evento.Captura.LogoVigente);
		}

		lock (_cerrojoDeEventos)
		{
			// Una lectura reciente (menos de diez segundos) se reutiliza; si no,
			// se relee el repositorio. La caché queda como respaldo para cuando
			// el disco no se deja leer en ese instante.
			if (_eventosEnRed.TryGetValue(id, out var incompleto) && DateTime.UtcNow - _eventosLeidos < TimeSpan.FromSeconds(10))
				return incompleto;

			try
			{
				_eventosEnRed = _repositorio.Listar()
					.Where(e => e.CarpetaDeDatos is not null)
					.ToDictionary(
						// Modelo vigente, no el Compartir cacheado
						e => e.Id,
						e => new EventoEnRed(
							e.Nombre, e.CarpetaDeDatos!,
							e.Compartir.GaleriaWifi, e.Compartir.MandoMovil,
							e.Captura.LogoVigente),
						StringComparer.Ordinal);
				_eventosLeidos = DateTime.UtcNow;

				return _eventosEnRed.GetValueOrDefault(id);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				return _eventosEnRed.GetValueOrDefault(id);
			}
		}
	}

	// Las órdenes del mando leen la pantalla y mueven ventanas, así que se
	// ejecutan en el Dispatcher de esta ventana.
	Task<EstadoDeCabinaRemoto> IControlRemotoDeCabina.EstadoAsync()
		=> Dispatcher.InvokeAsync(EstadoParaElMando).Task;

	Task<ResultadoDeOrdenRemota> IControlRemotoDeCabina.EjecutarAsync(OrdenRemota orden)
		=> Dispatcher.InvokeAsync(() => Ejecutar(orden)).Task;

	private EstadoDeCabinaRemoto EstadoParaElMando()
	{
		if (_evento is null || Raiz.Visibility != Visibility.Visible)
			return EstadoDeCabinaRemoto.Inactiva;

		var superponiendo = Superposicion.Visibility == Visibility.Visible
			|| PantallaPin.Visibility == Visibility.Visible;
		var enConfiguracion = Configuracion.Visibility == Visibility.Visible && !superponiendo;
		var capturando = _sesionEnCurso is not null;
		var enInicio = PantallaInicio.Visibility == Visibility.Visible && !capturando;

		var etapa = superponiendo ? EtapaDeCabina.Ocupada :
					enConfiguracion ? EtapaDeCabina.Configuracion :
					capturando ? EtapaDeCabina.Captura :
					EtapaDeCabina.Inicio;

		var evento = _evento;
		return new EstadoDeCabinaRemoto(
			evento.Id, evento.Nombre, etapa,
			!capturando && !superponiendo && !enConfiguracion,
			capturando && !superponiendo && !enConfiguracion && (_motor is null || CanCancelSession(_motor.Estado)),
			!superponiendo && (enConfiguracion || (!enInicio && !capturando)),
			ModosDisponibles.Select(m => m.ToString()).ToList());
	}

	private ResultadoDeOrdenRemota Ejecutar(OrdenRemota orden)
	{
		// El estado es lo que decide qué permite cada botón, así el mando y la
		// pantalla aceptan las mismas órdenes.
		if (!EstadoParaElMando().Permite(orden))
			return ResultadoDeOrdenRemota.Fallo(TorvoTec.App.Idiomas.Textos.T("Red_OrdenNoDisponible"));

		RegistroEnDisco.Anotar("red-local", $"Orden desde el móvil: {orden}.");

		// Arrancar una sesión sale siempre del inicio.
		if (orden is OrdenRemota.EmpezarSesion or OrdenRemota.EmpezarFoto or OrdenRemota.EmpezarVideo or OrdenRemota.EmpezarGif or OrdenRemota.EmpezarBoomerang
			&& PantallaInicio.Visibility != Visibility.Visible)
		{
			VolverAInicio();
		}

		switch (orden)
		{
			case OrdenRemota.EmpezarSesion: _ = ArrancarSesionAsync(); break;
			case OrdenRemota.EmpezarFoto: _ = ArrancarSesionAsync(ModoCaptura.Foto); break;
			case OrdenRemota.EmpezarVideo: _ = ArrancarSesionAsync(ModoCaptura.Video); break;
			case OrdenRemota.EmpezarGif: _ = ArrancarSesionAsync(ModoCaptura.Gif); break;
			case OrdenRemota.EmpezarBoomerang: _ = ArrancarSesionAsync(ModoCaptura.Boomerang); break;

			case OrdenRemota.CancelarSesion:
				if (_motor is null || CanCancelSession(_motor.Estado))
				{
					_sesionEnCurso?.Cancel();
					VolverAInicio();
				}
				break;

			case OrdenRemota.VolverAlInicio:
				if (Configuracion.Visibility == Visibility.Visible) AlVolverDeLaConfiguracion();
				else VolverAInicio();
				break;
		}

		return ResultadoDeOrdenRemota.Exito;
	}


	/// <summary>
	/// Los contadores de los PINs fallidos y el bloqueo, restaurados desde los
	/// ajustes guardados.
	/// </summary>
	private static IntentosDelPin CrearLosIntentosDelPin()
	{
		var intentos = new IntentosDelPin();
		intentos.Restaurar(App.Ajustes.FallosDelPin, App.Ajustes.PinBloqueadoHasta);
		return intentos;
	}

	private readonly HashSet<string> _sinControladorAvisadas = new(StringComparer.OrdinalIgnoreCase);
	private readonly Lock _cerrojoDeEventos = new();
	private Dictionary<string, EventoEnRed> _eventosEnRed = new(StringComparer.Ordinal);
	private DateTime _eventosLeidos = DateTime.MinValue;
	private string _pin = string.Empty;
	private readonly IntentosDelPin _intentosDelPin = CrearLosIntentosDelPin();
	private readonly BloqueoDeTeclado _bloqueoDeTeclado = new();

	public bool GuiasAutomaticas { get; set; } = true;

	private DateTime _ultimaActividad = DateTime.Now;
	private int _cuentaMaxima = 3;
	private double _progresoDelBorde = 1d;

	private readonly PrintButtonState _printButton = new();

	private readonly Queue<(string Titulo, string Pregunta, string Aceptar, bool Peligro)> _avisosEnEspera = new();
	private readonly Sonidos _sonidos = new();

	public VentanaCabina(RepositorioDeEventos repositorio, IFuenteDeCamara? camara = null)
	{
		InitializeComponent();

		_repositorio = repositorio;
		_camara = camara ?? new ServicioDeCamara(Path.Combine(App.CarpetaDeDatosEnUso, "_pruebas"));
		_camara.FotogramaRecibido += AlRecibirFotograma;
		_camara.Registro += AlContarLaCamara;
		_camara.EstadoCambiado += AlCambiarElEstadoDeLaCamara;
		_camara.Disparado += AlDispararLaCamara;

		// Las incidencias del motor acaban en las alertas de la cabina.
		SeguimientoDeImpresion.Incidencia += AlAvisarLaImpresora;
		ImpresionDirecta.Progreso += AlProgresarLaImpresion;

		_vistaDeEventos = new VistaDeEventos(new GestorDeEventosVM(repositorio), repositorio);
		_vistaDeEventos.Lanzar += (e, p) => CargarEvento(e, p, bloquearSiCorresponde: true);
		_vistaDeEventos.DispositivoSolicitado += seccion => AbrirAjustesGenerales(seccion);
		_vistaDeEventos.Configurar += AlConfigurarDesdeEventos;
		// Equipar una plantilla sola, sin arrancar el evento
		_vistaDeEventos.DisenarPlantillas += evento => AbrirDisenoDesdeEventos(evento, null, true);
		// El diseño también desde el listado, sin pasar por Configuración
		_vistaDeEventos.DisenarDesdeElListado += (evento, id, nueva) => AbrirDisenoDesdeEventos(evento, id, nueva);
		Eventos.Content = _vistaDeEventos;

		Configuracion.VolverSolicitado += AlVolverDeLaConfiguracion;
		Configuracion.AjustesGeneralesSolicitado += () => AbrirAjustesGenerales("general");
		Configuracion.PlantillasSolicitado += evento => AbrirListadoDePlantillas(evento, _configuracionDesdeEventos, ModoCaptura.Foto, null, false);
		Configuracion.PlantillaDeExperienciaSolicitada +=
			(evento, modo, forGuest, done) => AbrirListadoDePlantillas(evento, _configuracionDesdeEventos, modo, done, forGuest);
		Configuracion.DisenarSolicitado += AlDisenarDesdeLaConfiguracion;
		Configuracion.EventoEliminado += AlEliminarseElEventoDeLaConfiguracion;
		Configuracion.VistaEnVivoSoltada += AlSoltarseLaVistaEnVivo;
		SizeChanged += (_, _) => { AjustarElPanelDelOperador(); FollowScreenOrientation(); };

		Closing += (_, _) =>
		{
			if (Configuracion.Visibility == Visibility.Visible) Configuracion.Guardar();
			GuardarElEditorAbierto();
		};

		TarjetaCamara.BuscarSolicitado += AlBuscarCamaraDesdeElPanel;
		TarjetaCamara.CamaraElegida += AlElegirCamaraDesdeElPanel;
		TarjetaCamara.Mostrar((_camara as ServicioDeCamara)?.UltimoEstado);
		_vistaDeEventos.MostrarEstadoDeCamara((_camara as ServicioDeCamara)?.UltimoEstado);

		Configuracion.PaginaAbierta += PintarEngranaje;
		CapaDeAjustes.IsVisibleChanged += (_, _) => PintarEngranaje();
		Raiz.IsVisibleChanged += (_, _) => { PintarEngranaje(); ActualizarElInicioSegunLaCamara(); };
		Eventos.IsVisibleChanged += (_, _) => { PintarEngranaje(); };
		Configuracion.IsVisibleChanged += (_, _) => PintarEngranaje();
		Configuracion.PaginaAbierta += PintarEngranaje;
		PreviewMouseDown += (_, e) => { _ultimaActividad = DateTime.Now; ApuntarLoQueSeToca(e.OriginalSource); };
		PreviewKeyDown += (_, e) =>
		{
			_ultimaActividad = DateTime.Now;
			if (!EsTeclaDeTexto(e.Key)) RegistroEnDisco.Anotar("toque", $"Tecla {e.Key}");
		};
		PreviewTouchDown += (_, e) => { _ultimaActividad = DateTime.Now; ApuntarLoQueSeToca(e.OriginalSource); };
		ArrancarVigilanteDeBloqueo();

		MostrarEventos();

		Loaded += async (_, _) => await _camara.IniciarAsync();
		VigilarActualizaciones();

		App.CuentaCambiada += PintarPerfil;
		App.CuentaCambiada += AlCambiarElPlan;
		// Los balances son de la cuenta: se releen cada vez que cambia.
		App.CuentaCambiada += ReadBalance;
		App.Cuenta.SnapCoinBalanceChanged += balance =>
		{
			PaintBalance(balance, balance is not null);
			if (_freeTrials > 0)
				_ = ReadFreeTrialsAsync();
		};
		// Al volver la red se relee el saldo.
		System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) =>
		{
			if (e.IsAvailable)
				Dispatcher.BeginInvoke(new Action(ReadBalance));
		};
		// El primer toque no espera a la vuelta de vigilancia
		PintarPerfil();
		ReadBalance();
		Tema.Cambiado += AlCambiarDeTema;
		// Los rótulos de la cabina siguen al idioma elegido
		Textos.AlCambiarElIdioma(this, PintarTitulo);
		Textos.AlCambiarElIdioma(this, PaintFreeTrials);
		// Cualquier cambio de contenido en estas capas vuelve a mirar si toca la guía.
		foreach (var capa in new[] { CapaDeAjustes, Superposicion, _vistaDeEventos.CapaDeDialogo })
			System.ComponentModel.DependencyPropertyDescriptor
				.FromProperty(ContentControl.ContentProperty, typeof(ContentControl))
				.AddValueChanged(capa, (_, _) => GuiaSiEsLaPrimeraVez());

		PintarBotonDeTema();

		App.AvisoSolicitado += (tipo, texto, titulo) => Dispatcher.Invoke(() => Avisos.Mostrar(tipo, texto, titulo));

		KeyDown += AlPulsarTecla;
		PreviewKeyDown += AlPulsarAtajoDeDepuracion;

		Closed += (_, _) =>
		{
			_vigilanteDeBloqueo?.Stop();
			// Sin esto la tecla de Windows de este proceso seguía parada tras cerrar
			_bloqueoDeTeclado.Dispose();
			SoltarLaMarcaDelEvento();
			_sonidos.Dispose();
			_camara.FotogramaRecibido -= AlRecibirFotograma;
			_camara.Registro -= AlContarLaCamara;
			_camara.EstadoCambiado -= AlCambiarElEstadoDeLaCamara;
			_camara.Disparado -= AlDispararLaCamara;
			SeguimientoDeImpresion.Incidencia -= AlAvisarLaImpresora;
			ImpresionDirecta.Progreso -= AlProgresarLaImpresion;
			// No puede colgar el cierre: si la cámara no se deja cerrar en doce
			// segundos se suelta ya y la app se va igual.
			try
			{
				Task.Run(async () => await _camara.DisposeAsync()).Wait(TimeSpan.FromSeconds(12));
			}
			catch (AggregateException e)
			{
				RegistroEnDisco.Anotar("app", "Cerrar la cámara al salir falló: " + e.InnerException?.Message);
			}
		};
	}

	/// <summary>
	/// Marca de que la cabina está usando ese evento. Se toma al abrirlo y se
	/// suelta al dejarlo.
	/// </summary>
	private void MarcarElEventoComoAbierto()
	{
		SoltarLaMarcaDelEvento();
		if (_evento?.CarpetaDeDatos is not { } carpeta)
			return;

		MarcaDeUso.Tomar(carpeta);

		// Mientras dura, se refresca la marca periódicamente.
		_relojDeLaMarca = new System.Windows.Threading.DispatcherTimer
		{
			Interval = MarcaDeUso.Refresco,
		};
		_relojDeLaMarca.Tick += (_, _) =>
		{
			if (_evento?.CarpetaDeDatos is { } c) MarcaDeUso.Tomar(c);
		};
		_relojDeLaMarca.Start();
	}

	private void SoltarLaMarcaDelEvento()
	{
		_relojDeLaMarca?.Stop();
		_relojDeLaMarca = null;

		if (_evento?.CarpetaDeDatos is { } carpeta)
			MarcaDeUso.Soltar(carpeta);
	}

	// ── eventos ────────────────────────────────────────────────────────────

	private void MostrarEventos()
	{
		_sesionEnCurso?.Cancel();
		PararCuentaAtrasFinal();
		PararElCromaEnVivo();
		SoltarLaMarcaDelEvento();
		// Nada de este evento queda con la cámara abierta.
		_camara.PararVistaEnVivoAsync();
		_vistaDeInicioPedida = false;

		if (_evento is not null) _repositorio.Guardar(_evento);
		CerrarSuperposicion();
		Configuracion.Visibility = Visibility.Collapsed;
		Raiz.Visibility = Visibility.Collapsed;
		Eventos.Visibility = Visibility.Visible;
		PonerPantallaCompleta(false);
		PonerTitulo(() => (Textos.T("Ui_Eventos"), "TorvoTec " + App.Version));
		GuiaSiEsLaPrimeraVez();
		_vistaDeEventos.Recargar();
		AplicarRedLocalAsync();
	}

	/// <param name="bloquearSiCorresponde">
	/// false cuando la entrada no es el operador eligiendo el evento: equipar una
	/// plantilla desde la lista reabre la cabina y no debe dejarla bloqueada.
	/// </param>
	public void CargarEvento(Evento evento, Plantilla plantilla, bool bloquearSiCorresponde = true)
	{
		_sesionEnCurso?.Cancel();
		PararCuentaAtrasFinal();
		SoltarLaMarcaDelEvento();
		_evento = evento;
		// Los textos del evento siguen al idioma de la interfaz.
		TorvoTec.Core.Modelo.IdiomasDeLaCabina.AlIdiomaDeLaInterfaz(evento.Textos, App.Ajustes.IdiomaDeLaInterfaz);
		PintorDePantalla.Textos = evento.Textos;
		_plantilla = plantilla;
		_carpetas = new EstructuraDeCarpetas(evento.CarpetaDeDatos);
		_carpetas.Crear();
		// Con registro de actividad
		_sesiones = new RepositorioDeSesiones(evento.CarpetaDeDatos,
			new RegistroDeActividad(_repositorio.CarpetaDeDatos), evento.Nombre);
		// Un evento borrado no se resucita desde una cabina abierta
		_repositorio.SeIntentoGuardarUnoBorrado -= AvisarDeEventoBorrado;
		_repositorio.SeIntentoGuardarUnoBorrado += AvisarDeEventoBorrado;

		MarcarElEventoComoAbierto();
		Configuracion.Cargar(evento, _repositorio, _camara as ServicioDeCamara);
		Eventos.Visibility = Visibility.Collapsed;
		Raiz.Visibility = Visibility.Visible;
		PonerTitulo(() => (evento.Nombre, "TorvoTec " + App.Version + " - " + Textos.T("Cab_Inicio")));
		PrepararInicio();
		Mostrar(PantallaInicio);

		if (bloquearSiCorresponde)
		{
			// Un evento preparado para GIF o modos de vídeo sin ffmpeg no podría
			// generarlos, así que se avisa al abrirlo.
			if (!Ffmpeg.Disponible
				&& (evento.Captura.DebeCrearGif(App.ModosPro)
					|| evento.Captura.ModosDisponibles(App.ModosPro)
						.Any(m => m != ModoCaptura.Foto)))
			{
				Alertas.Aviso(Textos.T("Cab_SinFfmpegAlAbrir"));
			}

			if (evento.Impresion.ImprimirAutomaticamente && !RepartoDeImpresion.HayImpresora(evento.Impresion))
				Alertas.Aviso(Textos.T("Cab_AutoImpresionSinImpresora"));

			if (App.Ajustes.Exportacion.SinCarpeta)
				Alertas.Aviso(Textos.T("Cab_ExportacionSinCarpeta"));
		}

		_redLocal?.RotarEnlacesDelEvento(evento.Id);

		// La red es del evento, así que se enciende al cargarlo.
		EncenderLaRedDelEventoAsync();

		// El flujo normal deja la cabina bloqueada si así está configurado.
		if (bloquearSiCorresponde && App.Ajustes.BloquearAlIniciarEvento) Bloquear(true);
		// Si no se bloquea, se actualiza el botón flotante.
		else ActualizarBotonFlotante();
	}

	private void AlConfigurarDesdeEventos(Evento evento, Plantilla plantilla)
	{
		CargarEvento(evento, plantilla, bloquearSiCorresponde: false);
		MostrarConfiguracion("captura");
		// Se guarda al cerrar en la flecha de volver
		_configuracionDesdeEventos = true;
	}

	private void AlVolverDeLaConfiguracion()
	{
		if (_configuracionDesdeEventos)
		{
			_configuracionDesdeEventos = false;
			Configuracion.Guardar();
			Configuracion.Visibility = Visibility.Collapsed;
			Configuracion.DescargarPagina();
			MostrarEventos();
			return;
		}

		OcultarConfiguracion();
	}

	/// <summary>Vuelve a leer la plantilla para coger los textos guardados hace nada.</summary>
	private void RecargarPlantilla()
	{
		if (_evento is null) return;
		_plantilla = new RepositorioDePlantillas(App.CarpetaDeDatosEnUso).Buscar(_evento.PlantillaActiva) ?? _plantilla;
	}

	internal void MostrarConfiguracion(string pagina = "captura")
	{
		if (_evento is null) return;

		CerrarPanelesFlotantes();
		if (Configuracion.Visibility != Visibility.Visible) _configuracionDesdeEventos = false;
		CerrarSuperposicion();
		Configuracion.Visibility = Visibility.Visible;
		Configuracion.IrA(pagina);
		ActualizarBotonFlotante();
		GuiaSiEsLaPrimeraVez();
	}

	private void OcultarConfiguracion()
	{
		Configuracion.Guardar();
		App.GuardarAjustesAhora();
		Configuracion.Visibility = Visibility.Collapsed;
		Configuracion.DescargarPagina();
		_vistaDeInicioPedida = false;
		RefrescarInicio();
		ActualizarBotonFlotante();
	}

	internal void CerrarMenu()
	{
		OcultarConfiguracion();
	}

	internal void RecargarEventos() => _vistaDeEventos.Recargar();
	internal void AbrirFichaDeMuestra() => _vistaDeEventos.AbrirEdicionDelElegido();
	internal void AbrirSelectorDeMuestra() => _vistaDeEventos.AbrirSelectorDelElegido();
	internal void AbrirAnaliticasDeMuestra() => _vistaDeEventos.AbrirAnaliticasDelElegido();
	internal void AbrirMetricasDeMuestra() => _vistaDeEventos.AbrirMetricas();
	internal void AbrirGaleriaDeMuestra() => _vistaDeEventos.AbrirGaleriaDelElegido();
	internal Task EjecutarSesionDeMuestraAsync() => ArrancarSesionAsync();
	internal Task EjecutarSesionDeMuestraAsync(ModoCaptura modo)
	{
		_approveOnItsOwn = true;
		return ArrancarSesionAsync(modo);
	}
	internal void MostrarEventosDeMuestra() => MostrarEventos();

	internal void DesbloquearDeMuestra() => Desbloquear();
	internal void CerrarAjustesGeneralesDeMuestra() => _ajustesGenerales?.Cerrar();

	internal bool AccesoALaVista => CapaDeAcceso.Visibility == Visibility.Visible;
	internal bool EventosALaVista => Eventos.Visibility == Visibility.Visible;

	internal int EventosEnLaLista => _vistaDeEventos.CuantosEventos;
	internal void VolverAlInicioDeMuestra() => VolverAInicio();
	internal void MostrarElAccesoDeMuestra() => AplicarElAcceso();
}
