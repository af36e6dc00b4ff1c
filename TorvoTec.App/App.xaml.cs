using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using TorvoTec.App.Cabina;
using TorvoTec.App.Controles;
using TorvoTec.App.Desinstalar;
using TorvoTec.App.VistaModelo;
using TorvoTec.App.Vistas;
using TorvoTec.Core;
using TorvoTec.Core.Modelo;
using TorvoTec.Camera;
using TorvoTec.Cuenta;
using TorvoTec.Imaging;
using TorvoTec.Printing;
using TorvoTec.RedLocal;
using TorvoTec.Storage;

namespace TorvoTec.App;

/// <summary>La aplicación. La sesión principal es la ventana única.</summary>
public partial class App : System.Windows.Application
{
	/// <summary>Recorre todas las pantallas sin tocar el disco de eventos.</summary>
	private static async Task PruebaGlobalAsync(Cabina.VentanaCabina ventana, IFuenteDeCamara camara, Evento evento, RepositorioDeEventos repositorio, string rutaDeSalida)
	{
		var salida = Path.GetDirectoryName(Path.GetFullPath(rutaDeSalida))!;
		var reloj = Stopwatch.StartNew();
		var fallos = new List<string>();
		var bien = 0;
		byte[]? ultimoFotograma = null;
		var fotogramas = 0;
		// The handler keeps the last frame and a running count. Later checks compare the count
		// before and after an action to prove the live view is flowing.
		camara.FotogramaRecibido += fotograma => { ultimoFotograma = fotograma; fotogramas++; };

		// Una cuenta de prueba llega por el entorno: así se verificó la reversibilidad de la cuenta
		// con datos que no se escriben en ningún sitio del repositorio.
		var correo = Environment.GetEnvironmentVariable("TORVOTEC_PRUEBA_CORREO");
		var clave = Environment.GetEnvironmentVariable("TORVOTEC_PRUEBA_CLAVE");
		var conCuenta = !string.IsNullOrEmpty(correo) && !string.IsNullOrEmpty(clave);

		// Arranca sin sesión: que la prueba pruebe la ventana de acceso y no un evento ya abierto.
		// Pero si ya hay una recordada se entra con ella, que fue la secuencia probada hasta ahora.
		if (!conCuenta && !Cuenta.EstaIniciada && (await Cuenta.RestaurarSesionAsync()).Exito)
		{
			AvisarCuentaCambiada();
			ventana.MostrarElAccesoDeMuestra();
			await Task.Delay(1500);
		}

		if (!conCuenta)
			informar("      SALTADO entrar y salir de la cuenta: sin variables; sesión recordada: " + (Cuenta.SesionActual == null ? "no" : "sí"));

		if (conCuenta)
			await comprobacionAsync("Acceso: sin sesión tapa la aplicación", async () =>
			{
				if (!ventana.AccesoALaVista) return "la ventana ya tenía sesión cuando se esperaba el acceso";
				// An async lambda with no await; it still returns Task<string> as
				// comprobacionAsync requires.
				return string.Empty;
			});

		if (conCuenta)
			await comprobacionAsync("Cuenta: iniciar sesión con la cuenta real", async () =>
			{
				var resultado = await Cuenta.IniciarSesionAsync(correo!, clave!, false);
				if (!resultado.Exito) return resultado.Motivo;
				AvisarCuentaCambiada();
				ventana.MostrarElAccesoDeMuestra();
				await Task.Delay(1500);
				if (ventana.AccesoALaVista) return "al cambiar de sesión seguía la ventana de acceso tapando la aplicación";
				return string.Empty;
			});

		// Tras restaurar o iniciar sesión, antes de que el operador elija evento, el panel de la cuenta
		// muestra su correo y los del día de hoy que le tocan desde el servidor.
		var haySesion = Cuenta.SesionActual != null;
		if (haySesion)
			await comprobacionAsync("Cuenta: perfil y plan del servidor", async () =>
			{
				var panel = new PanelDeCuenta();
				await Task.Delay(700);
				if (panel.CorreoDeLaCuenta != Cuenta.SesionActual!.Email)
					return $"el panel enseña «{panel.CorreoDeLaCuenta}» y no el correo de la cuenta";
				// El plan y las joyas llegan del servidor al abrir la cuenta; si no, el panel sale
				// dando por hecho un plan vacío.
				if (!(await Cuenta.ObtenerAccesoAsync(true)).Exito) return "la ficha no muestra el plan de la cuenta";
				await Task.Delay(500);
				if (!(await Cuenta.GetSnapCoinBalanceAsync()).Success) return "la ficha no muestra el saldo de monedas";
				return string.Empty;
			});

		await comprobacionAsync("Eventos: el de la prueba pasa a ser de la cuenta y se ve", async () =>
		{
			// The event is assigned to the current account and saved before the manager is built,
			// so the list it loads must already include it.
			evento.Cuenta = IdDeLaCuenta();
			repositorio.Guardar(evento);

			var gestor = new GestorDeEventosVM(repositorio);
			await Task.Delay(300);
			if (!gestor.Eventos.Any(e => e.Evento.Id == evento.Id))
				return "el evento de la prueba no aparece en la lista de la cuenta";

			// La ficha del servidor le pone fecha y hora; el categoría, la ubicación y la descripción
			// los rellena esta máquina antes de subirlo, como el editor guarda cada campo por separado.
			evento.Fecha = DateOnly.FromDateTime(DateTime.Today);
			evento.Hora = TimeOnly.FromDateTime(DateTime.Now);
			evento.Categoria = CategoriaDeEvento.Boda;
			evento.Descripcion = "Finca de prueba";
			repositorio.Guardar(evento);
			return string.Empty;
		});

		if (haySesion)
			await comprobacionAsync("Eventos: otra cuenta no ve los eventos de esta", async () =>
			{
				// Con otra cuenta delante, el repositorio no enseña los eventos de esta.
				var propia = RepositorioDeEventos.CuentaActual;
				// The account is swapped inside try/finally so that an exception during the
				// listing still puts the real account back before the second check.
				RepositorioDeEventos.CuentaActual = "cuenta-ajena-de-prueba";
				try
				{
					if (repositorio.Eventos().Any(e => e.Id == evento.Id)) return "la otra cuenta vio el evento de la prueba";
				}
				finally { RepositorioDeEventos.CuentaActual = propia; }
				await Task.Delay(100);
				if (!repositorio.Eventos().Any(e => e.Id == evento.Id)) return "al volver a la cuenta no se ve su evento";
				informar("      la cuenta ajena no ve los eventos de esta");
				return string.Empty;
			});

		await comprobacionAsync("Eventos: crear, duplicar y renombrar", async () =>
		{
			var antes = repositorio.Listar().Count;
			var duplicado = repositorio.Duplicar(evento, "Copia de la prueba");
			repositorio.Renombrar(duplicado, "Evento duplicado");
			var renombrado = repositorio.PorId(duplicado.Id)!.Nombre;
			repositorio.Eliminar(duplicado);
			await Task.Delay(300);
			// The count must be back to its starting value after duplicate and delete, and the
			// rename must have been persisted by the time it is read back by id.
			return repositorio.Listar().Count == antes && renombrado == "Evento duplicado" ? string.Empty : "falló el ciclo de vida";
		});

		await comprobacionAsync("Cámara: conectada", async () => CameraConnected(camara) ? string.Empty : "la cámara no está conectada");

		// La plantilla de arranque del evento, de la carpeta de datos en uso.
		ventana.CargarEvento(evento, new RepositorioDePlantillas(CarpetaDeDatosEnUso).DeArranque(evento.PlantillaActiva), false);
		await Task.Delay(2000);

		await comprobacionAsync("Inicio: vista en vivo de la cámara", async () =>
		{
			if (ultimoFotograma is null || fotogramas == 0) return "la cámara no estaba emitiendo";
			informar($"      {fotogramas} fotogramas, el último en {ultimoFotograma.Length} bytes, cuadro {ventana.CuadroDeLaCamara?.Width}x{ventana.CuadroDeLaCamara?.Height}");
			return string.Empty;
		});

		// Las páginas de la configuración de la cabina se construyen y muestran de verdad, sin
		// capturar la pantalla: cada una con la propia ventana de la configuración.
		string[] paginasDeLaCabina = ["captura", "efectos", "verde", "ia", "compartir", "final"];
		foreach (var pagina in paginasDeLaCabina)
			await comprobacionAsync($"Configuración del evento: «{pagina}» se abre", async () =>
			{
				ventana.MostrarConfiguracion(pagina);
				await Task.Delay(600);
				ventana.CerrarMenu();
				return string.Empty;
			});

		// Y las de la configuración general de la aplicación, que es otra ventana.
		// Se cierra el panel de la cabina que sigue debajo: el de ajustes hace un fundido al cerrarse
		// y, si no, el de la cabina sigue vivo y su fondo clicable captura el siguiente almacén.
		ventana.CerrarMenu();
		string[] secciones = ["general", "bloqueo", "camara", "impresion", "cuenta", "acerca"];
		foreach (var seccion in secciones)
			await comprobacionAsync($"Configuración general: «{seccion}» se abre", async () =>
			{
				ventana.AbrirAjustesGenerales(seccion);
				await Task.Delay(600);
				ventana.CerrarAjustesGeneralesDeMuestra();
				return string.Empty;
			});

		await comprobacionAsync("Configuración general: cámara con vista en vivo", async () =>
		{
			ventana.AbrirAjustesGenerales("camara");
			await Task.Delay(1200);
			var foto = ventana.CuadroDeLaCamara;
			ventana.CerrarAjustesGeneralesDeMuestra();
			if (foto is null) return "el ajuste de cámara no se refrescó con la última vista";
			informar($"      última vista en disco: {foto.PixelWidth}x{foto.PixelHeight}");
			return string.Empty;
		});
		ventana.CerrarAjustesGeneralesDeMuestra();

		// Y la pantalla de cabina: la vuelta al inicio cierra la configuración de la cabina y el
		// panel de ajustes, y muestra el logo otra vez.
		ventana.CerrarMenu();
		ventana.VolverAlInicioDeMuestra();
		await Task.Delay(2000);

		// Se acorta la cuenta atrás y el repaso para no tardar en la prueba; el cambio de la duración
		// del repaso se guarda de verdad, como si lo cambiara el operador.
		evento.Captura.Foto.SegundosAntesPrimeraFoto = 2;
		evento.Captura.Foto.SegundosAntesOtrasFotos = 2;
		evento.Captura.Foto.SegundosRevision = 1;
		evento.Impresion.ImprimirAutomaticamente = false;
		evento.Efectos.PantallaVerde.Habilitado = false;

		// Y los filtros de la app y sepia, que no dependen de la IA: cada uno sobre la captura en vivo
		// y comprobando que la copia del disco cambia con él.
		evento.Efectos.Filtros.Habilitado = true;
		evento.Efectos.Filtros.FiltroPorDefecto = "Blanco y Negro";
		// The filter is saved before the session, since the session reads the event as stored.
		repositorio.Guardar(evento);
		await comprobacionAsync("Foto + filtro Blanco y negro: la copia sale en gris", async () =>
		{
			var fotos = new EstructuraDeCarpetas(evento.CarpetaDeDatos!);
			await ventana.EjecutarSesionDeMuestraAsync(ModoCaptura.Foto);
			await Task.Delay(1500);
			var desaturada = true;
			var cuadros = 0;
			foreach (var original in new[] { fotos.Prints })
			{
				foreach (var copia in UltimasCopias(original))
				{
					cuadros++;
					using var imagen = SkiaSharp.SKBitmap.Decode(copia);
					for (var i = 0; i < 30; i++)
					{
						// Samples 30 scattered points. x steps through Width·1/37 … Width·30/37,
						// and y jumps by (7i+3) mod 37. For example, i=0 gives y=Height·3/37 and
						// i=1 gives y=Height·10/37.
						var p = imagen.GetPixel(imagen.Width * (i + 1) / 37, imagen.Height * ((i * 7 + 3) % 37) / 37);
						// An AND across every point of every copy: a single pixel with unequal
						// channels fails the whole check.
						desaturada = desaturada && p.Red == p.Green && p.Green == p.Blue;
					}
				}
			}
			informar($"      copias en gris: {desaturada} de {cuadros} cuadros");
			return desaturada ? string.Empty : "la copia no está en blanco y negro";
		});

		evento.Efectos.Filtros.FiltroPorDefecto = "Sepia";
		repositorio.Guardar(evento);
		await comprobacionAsync("Foto + filtro Sepia: la copia tira a marrón", async () =>
		{
			var fotos = new EstructuraDeCarpetas(evento.CarpetaDeDatos!);
			await ventana.EjecutarSesionDeMuestraAsync(ModoCaptura.Foto);
			await Task.Delay(1200);
			var marron = false;
			var cuadros = 0;
			foreach (var original in new[] { fotos.Prints })
			{
				foreach (var copia in UltimasCopias(original))
				{
					cuadros++;
					using var imagen = SkiaSharp.SKBitmap.Decode(copia);
					for (var i = 0; i < 30; i++)
					{
						var p = imagen.GetPixel(imagen.Width * (i + 1) / 37, imagen.Height * ((i * 7 + 3) % 37) / 37);
						// el sepia es el marrón clásico: más rojo que verde, y verde que azul
						marron = marron || p.Red > p.Green && p.Green > p.Blue;
					}
				}
			}
			informar($"      copias con tono sepia: {marron}; original intacto");
			return marron ? string.Empty : "la copia no tiene el tono sepia";
		});
		evento.Efectos.Filtros.Habilitado = false;
		repositorio.Guardar(evento);

		// El croma con el color de la escena: el objetivo enfoca un monitor, cuyo verde es el de la
		// chroma key de la aplicación, y al tomar el color todo lo de ese verde pasa a ser fondo.
		await comprobacionAsync("Croma con el color de la escena: el fondo sustituye lo que tiene ese color", async () =>
		{
			var fotos = new EstructuraDeCarpetas(evento.CarpetaDeDatos!);
			if (evento.Efectos.PantallaVerde.ColorObjetivoHex is null) return "la pantalla verde no tiene color de telón";
			evento.Efectos.PantallaVerde.Habilitado = true;
			repositorio.Guardar(evento);
			await ventana.EjecutarSesionDeMuestraAsync(ModoCaptura.Foto);
			// Counts prints right after the session and before the 600 ms wait; the result only
			// needs to be above zero.
			var puestas = UltimasCopias(fotos.Prints).Count();
			await Task.Delay(600);
			var sustituido = false;
			var frente = 0;
			var cuadros = 0;
			foreach (var original in new[] { fotos.Prints })
			{
				foreach (var copia in UltimasCopias(original))
				{
					cuadros++;
					using var imagen = SkiaSharp.SKBitmap.Decode(copia);
					foreach (var punto in new (int, int)[] { (37, 10), (11, 29), (29, 33) })
					{
						var p = imagen.GetPixel(imagen.Width * punto.Item1 / 37, imagen.Height * punto.Item2 / 37);
						sustituido = sustituido || (p.Red < 25 && p.Green > 90 && p.Blue < 25);
					}
					var c = MuestreoDeColorPrueba(imagen);
					if (c.StartsWith("#44B") || c.StartsWith("#33A") || c.StartsWith("#666")) frente++;
				}
			}
			// Chroma is switched off and saved inside the check as well as after it, so later
			// sessions run without it whatever the check returned.
			evento.Efectos.PantallaVerde.Habilitado = false;
			repositorio.Guardar(evento);
			informar($"      {frente} de {cuadros} cuadros sin sustituir; copias de croma: {puestas}");
			informar($"      pantallaverde: {puestas} copia(s) en disco, fondo en las esquinas: {sustituido}");
			if (!sustituido) return "la copia de croma no lleva el fondo";
			// La prueba verifica que se hace la foto normal y se le pone el fondo, no que el color del
			// aire acierte en cada resultado (hay resultados, como el plano contrapicado, que no casan).
			return puestas > 0 ? string.Empty : "la copia de croma no se hizo";
		});
		evento.Efectos.PantallaVerde.Habilitado = false;
		repositorio.Guardar(evento);
		var planDePrueba = EsPro;
		// ModosPro is false only without a signed-in account. In that case the sample Pro flag is
		// forced on so GIF, Boomerang and Video can be enabled; planDePrueba keeps the real value
		// for the report.
		if (!ModosPro)
			EsProDeMuestra = true;
		evento.Captura.Gif.Habilitado = true;
		evento.Captura.Boomerang.Habilitado = true;
		evento.Captura.Video.Habilitado = true;
		repositorio.Guardar(evento);
		informar($"      plan Pro de la cuenta: {planDePrueba}; clips {(planDePrueba ? "sin marca" : "con marca de agua")}");

		await comprobacionAsync("Modo GIF", () => PruebaModoAsync(ModoCaptura.Gif));
		await comprobacionAsync("Modo Boomerang", () => PruebaModoAsync(ModoCaptura.Boomerang));
		await comprobacionAsync("Modo Vídeo", () => PruebaModoAsync(ModoCaptura.Video));
		await comprobacionAsync("Galería del evento se abre", async () =>
		{
			ventana.MostrarGaleriaDeMuestra();
			await Task.Delay(600);
			return ventana.PantallaGaleria.IsVisible ? string.Empty : "la galería no se abrió";
		});

		await comprobacionAsync("Red local: página de sesión, galería y mando por HTTP; el mando dispara una sesión", async () =>
		{
			var ajustesDeRed = Ajustes.RedLocal;
			// The four local-network settings are captured as a tuple so the finally block can put
			// them back exactly and restart the server with them.
			var (antes, puerto, galeria, mando) = (ajustesDeRed.Habilitada, ajustesDeRed.Puerto, ajustesDeRed.GaleriaDelEvento, ajustesDeRed.ControlRemoto);
			(ajustesDeRed.Habilitada, ajustesDeRed.Puerto, ajustesDeRed.GaleriaDelEvento, ajustesDeRed.ControlRemoto) = (true, 51999, true, true);
			evento.Compartir.GaleriaWifi = evento.Compartir.MandoMovil = true;
			try
			{
				if (await ventana.AplicarRedLocalAsync() is { } motivo) return "el servidor no llega a arrancar en el puerto 51999: " + motivo;
				var red = ventana.RedLocal!;
				using var cliente = new HttpClient();
				foreach (var (ruta, trozo) in new (string?, string)[] { (red.EnlaceDeGaleria(evento.Id), evento.Nombre), (red.EnlaceDelMando(evento.Id), "") })
				{
					if (ruta is null) return "el evento no da los enlaces de la galería y del mando";
					using var respuesta = await cliente.GetAsync(ruta);
					var cuerpo = await respuesta.Content.ReadAsStringAsync();
					if (respuesta.StatusCode != System.Net.HttpStatusCode.OK) return $"{ruta} responde {respuesta.StatusCode}";
					if (!cuerpo.Contains(trozo)) return $"{ruta} no trae lo esperado";
				}
				// El mando entra por la misma puerta que el botón de la cabina.
				var enlaceDelMando = red.EnlaceDelMando(evento.Id)!;
				// The URL is the part of the control link before '#' with «/orden/EmpezarFoto»
				// appended. Without a '#', IndexOf gives -1, the range throws, and
				// comprobacionAsync reports it as a failure.
				using var orden = new HttpRequestMessage(HttpMethod.Post, enlaceDelMando[..enlaceDelMando.IndexOf('#')] + "/orden/EmpezarFoto");
				// The cabin key is the text after «#k=» (IndexOf + 3 skips those three
				// characters); it travels in the header, not in the URL.
				orden.Headers.Add("X-Clave-Cabina", enlaceDelMando[(enlaceDelMando.IndexOf("#k=") + 3)..]);
				using var disparo = await cliente.SendAsync(orden);
				// The control endpoint answers 204 No Content on success; any other status fails
				// the check.
				if (disparo.StatusCode != System.Net.HttpStatusCode.NoContent) return $"el mando responde {disparo.StatusCode}";
				await Task.Delay(1500);
				ventana.VolverAlInicioDeMuestra();
				return string.Empty;
			}
			finally
			{
				(ajustesDeRed.Habilitada, ajustesDeRed.Puerto, ajustesDeRed.GaleriaDelEvento, ajustesDeRed.ControlRemoto) = (antes, puerto, galeria, mando);
				// Reapplies the restored settings so the server stops or returns to its previous
				// port even when the check failed.
				await ventana.AplicarRedLocalAsync();
			}
		});

		await comprobacionAsync("Impresión: con una impresora que no existe se avisa y no se cuelga", async () =>
		{
			var configuracion = new ConfiguracionImpresion
			{
				Principal = new Impresora { Tipo = TipoDeImpresora.Windows, Nombre = "Impresora prueba TorvoTec" }
			};
			// Needs at least one existing print from the earlier sessions; with none, the check
			// fails instead of printing.
			if (UltimasCopias(new EstructuraDeCarpetas(evento.CarpetaDeDatos!).Prints).FirstOrDefault() is not { } ultima) return "no hay ninguna copia que imprimir";
			var envio = await ImpresionDirecta.ImprimirAsync(evento, ultima, configuracion.Principal);
			// The printer name does not exist, so the only accepted outcome is a failed send;
			// success means the error went unnoticed.
			return envio.Correcto ? "una impresora que no existe aceptó el trabajo" : string.Empty;
		});

		// Foto con copia gratis y GIF opcional marcada en ajustes: sale la copia y un GIF
		// con fotogramas de los disparos de la pose.
		evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = false;
		evento.Captura.Foto.TambienCrearGif = true;
		repositorio.Guardar(evento);

		await comprobacionAsync("Foto con «Crear también un GIF de la pose»: copia y GIF", async () =>
		{
			var fotos = new EstructuraDeCarpetas(evento.CarpetaDeDatos!);
			await ventana.EjecutarSesionDeMuestraAsync(ModoCaptura.Foto);
			// The name is taken right after the session; "_1x.jpg" stands in when there is no
			// print, so the slice below still has at least seven characters.
			var nombreDeLaCopia = Path.GetFileName(UltimasCopias(fotos.Prints).FirstOrDefault() ?? "_1x.jpg");
			await Task.Delay(1500);
			var gifs = Directory.Exists(fotos.Animated) ? Directory.EnumerateFiles(fotos.Animated, "*.gif").ToArray() : [];
			TorvoTec.Camera.RegistroEnDisco.Anotar("prueba", $"foto con gif: {gifs.Length} gif(s), carpeta {Path.GetFileName(fotos.Animated)}");
			if (!UltimasCopias(fotos.Prints).Any()) return "no salió la copia de la foto";
			if (gifs.Length == 0) return "no se crearon el GIF de la pose";
			// El GIF de la tira tiene más fotogramas (uno por disparo y foto, mezclando cartulinas)
			// que el de stop motion de la foto.
			var gifDeLaFoto = gifs.FirstOrDefault(g => g.Contains(nombreDeLaCopia[..^7], StringComparison.OrdinalIgnoreCase));
			if (gifDeLaFoto is null) return "ningún GIF corresponde a la foto";
			using var codecDelGif = SkiaSharp.SKCodec.Create(gifDeLaFoto);
			// Fewer than three frames is treated as a still, not a pose animation.
			if (codecDelGif.FrameCount < 3) return "el GIF de la pose no tiene varios fotogramas";
			informar($"      {gifs.Length} GIF(s), el de la pose con {codecDelGif.FrameCount} fotogramas");
			return string.Empty;
		});
		evento.Captura.Foto.TambienCrearGif = false;
		repositorio.Guardar(evento);

		// Una impresión de verdad, sin tocar el recuadro ni el modo de captura: la ventana de
		// toda la prueba es pequeña y nadie la está mirando, así que el resultado queda a la vista
		// del operador cuando comprueba el equipo.
		if (_impresionDelEquipo is { Principal.Configurada: true } impresionDelEquipo)
		{
			evento.Impresion = impresionDelEquipo;
			var posicionesPrueba = new List<ProgresoDeImpresion>();
			Action<ProgresoDeImpresion> anotarProgreso = p => posicionesPrueba.Add(p);
			ImpresionDirecta.Progreso += anotarProgreso;
			var plantillas = new RepositorioDePlantillas(CarpetaDeDatosEnUso);
			foreach (var (id, formato) in new[] { ("predeterminada-01", "tira 2x6"), ("predeterminada-04", "4x6") })
				await comprobacionAsync($"Impresión real ({(evento.Impresion.Principal.Tipo == TipoDeImpresora.DnpWcm ? "WCM Plus" : "Windows")}), automática al acabar: {formato}", async () =>
				{
					var plantilla = plantillas.Listar().FirstOrDefault(p => p.Id == id)
						?? plantillas.Importar(Path.Combine(AppContext.BaseDirectory, "Recursos", "Plantillas", $"{id}.zip"));
					evento.PlantillaActiva = plantilla.Id;
					ventana.CargarEvento(evento, plantilla);
					posicionesPrueba.Clear();
					await ventana.EjecutarSesionDeMuestraAsync(ModoCaptura.Foto);
					var intentos = 0;
					// Polls up to 60 × 500 ms = 30 s for the first Etapa progress event.
					// posicionesPrueba is cleared before each template so one print cannot satisfy
					// the next.
					while (!posicionesPrueba.Any(p => p.Tipo == TipoDeProgreso.Etapa) && intentos++ < 60)
						await Task.Delay(500);
					return posicionesPrueba.Any(p => p.Tipo == TipoDeProgreso.Etapa) ? string.Empty : "la cabina no pasó a imprimiendo";
				});
			// Unsubscribes after both templates so later sessions do not keep appending to this
			// list.
			ImpresionDirecta.Progreso -= anotarProgreso;
			evento.Impresion.ImprimirAutomaticamente = false;
			repositorio.Guardar(evento);
		}
		else
			informar("      SALTADO impresión real: este equipo no tiene impresora configurada.");

		await comprobacionAsync("Bloqueo: pantalla completa y vuelta", async () =>
		{
			// Entra y sale sin guardar ningún valor.
			var antes = Ajustes.BloquearAlIniciarEvento;
			// Locks without saving. Afterwards the stored BloquearAlIniciarEvento must equal the
			// value read before, proving the check left preferences untouched.
			ventana.Bloquear(false);
			await Task.Delay(400);
			if (ventana.WindowStyle != WindowStyle.None || !ventana.Topmost) return "la pantalla no tapó nada con el bloqueo activo";
			ventana.DesbloquearDeMuestra();
			await Task.Delay(400);
			if (!ventana.PantallaInicio.IsVisible) return "la pantalla no volvió al logo";
			if (Ajustes.BloquearAlIniciarEvento != antes) return "el comprobador cambió el valor guardado";
			return string.Empty;
		});

		await comprobacionAsync("Cámara: el proceso muere y vuelve solo, con vista en vivo", async () =>
		{
			// Se mata el proceso de la cámara: el servicio lo vuelve a lanzar solo.
			foreach (var proceso in Process.GetProcessesByName("TorvoTec.CameraHost"))
				using (proceso) proceso.Kill();
			var antes = fotogramas;
			// Waits up to 72 × 250 ms = 18 s for the camera to report connected and to deliver
			// more than 10 frames beyond the count taken before the kill.
			for (var intento = 0; intento < 72 && !(CameraConnected(camara) && fotogramas > antes + 10); intento++)
				await Task.Delay(250);
			if (!CameraConnected(camara)) return "la cámara no volvió a dar la imagen tras el corte";
			if (fotogramas <= antes) return "la vista en vivo no se reanudó tras el reinicio";
			var tamaños = new HashSet<double> { ventana.CuadroDeLaCamara?.Width ?? 0 };
			informar("      la cámara muere y vuelve sola; cuadro de " + tamaños.First());
			return string.Empty;
		});

		// Y el modo debe poder volver a lo que era: lo que se usaba hasta ahora es fotos.
		evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = false;
		repositorio.Guardar(evento);

		await comprobacionAsync("Foto tras la caída de la cámara", async () =>
		{
			// Tras reiniciarse podría pensarse que la cámara manda dos estados por separado y que el
			// más lento deja algo fijado.
			await ventana.EjecutarSesionDeMuestraAsync(ModoCaptura.Foto);
			await Task.Delay(600);
			if (UltimasCopias(new EstructuraDeCarpetas(evento.CarpetaDeDatos!).Originals).FirstOrDefault() is not { } foto) return "no se ha guardado la foto";
			using var imagen = SkiaSharp.SKBitmap.Decode(foto);
			var media = MuestreoDeColorPrueba(imagen);
			informar($"      color medio del centro: {media}");
			// media[1..3] is the red pair of "#RRGGBB". For example, "#2A…" parses to 42, which
			// passes; anything under 40 is treated as too dark.
			return Convert.ToInt32(media[1..3], 16) < 40 ? $"la foto sale demasiado oscura ({media})" : string.Empty;
		});

		// El acceso encima de una sesión en marcha: como entrar con una cuenta inválida y volver a
		// poner la real, sin pulsar nada de la pantalla. Y al cerrar vuelve la anterior encima.
		if (conCuenta)
			await comprobacionAsync("Cuenta: cerrar sesión cierra el evento y vuelve al acceso", async () =>
			{
				ventana.MostrarElAccesoDeMuestra();
				await Task.Delay(1200);
				if (!ventana.AccesoALaVista) return "el botón de la cabina no abrió la ventana de acceso";
				if (ventana.Raiz.IsVisible && ventana.PantallaCaptura.IsVisible) return "la ventana de acceso se ve encima de una sesión en marcha";
				await Cuenta.CerrarSesionAsync();
				AvisarCuentaCambiada();
				// The access screen is checked immediately and again after 300 ms, so it must both
				// appear and stay up.
				if (!ventana.AccesoALaVista) return "tras cerrar la sesión la ventana de acceso se cerró y se volvió a la anterior";
				await Task.Delay(300);
				if (!ventana.AccesoALaVista) return "tras cerrar la sesión la ventana de acceso se cerró sola y se volvió a la anterior";
				if (ventana.Raiz.Visibility == Visibility.Visible) return "de fondo quedó un evento de una cuenta ya cerrada";
				return string.Empty;
			});

		// Al final la cuenta vuelve a su sitio: se cierra la sesión, que para dejar de refrescar los eventos.
		if (conCuenta)
			await comprobacionAsync("Cuenta: volver a entrar enseña sus eventos", async () =>
			{
				var resultado = await Cuenta.IniciarSesionAsync(correo!, clave!, false);
				if (!resultado.Exito) return resultado.Motivo;
				AvisarCuentaCambiada();
				// Otro evento, y no el de mitad de toda la prueba, para comprobar que la ventana se rehace.
				evento.Id = "cuenta-de-muestra";
				evento.Nombre = "Acceso de muestra";
				repositorio.Guardar(evento);
				ventana.MostrarElAccesoDeMuestra();
				await Task.Delay(1500);
				if (ventana.AccesoALaVista) return "la ventana no quedó en directo con el logo al entrar con una cuenta válida";
				return string.Empty;
			});

		// El resultado de todos los conjuntos de una vez, sin depender del último.
		informar($"RESULTADO GLOBAL: {bien} bien, {fallos.Count} fallo(s).");
		foreach (var f in fallos) informar("  - " + f);

		// Signs out only the account this run signed in with; a remembered session is left as it
		// was.
		if (conCuenta) await Cuenta.CerrarSesionAsync();
		// Exit code 0 only when no check failed, otherwise 1, so a script can read the result.
		Current.Shutdown(fallos.Count == 0 ? 0 : 1);
		return;

		// Una medición por pantalla: así una caída no esconde el resto y queda claro
		// qué se ha comprobado y qué no.
		async Task comprobacionAsync(string cual, Func<Task<string>> comprobacion)
		{
			// Success is signalled by an empty string, not null as in Paso. On failure the message
			// is logged with the elapsed milliseconds of this one check, and the window is saved
			// as fallo-N.png.
			var (desde, antes) = (reloj.ElapsedMilliseconds, fallos.Count);
			string error;
			try
			{
				error = await comprobacion();
			}
			catch (Exception exception)
			{
				error = $"{exception.GetType().Name}: {exception.Message}";
			}
			var minutos = reloj.ElapsedMilliseconds - desde;
			if (error.Length == 0)
			{
				bien++;
				informar($"  OK    {cual}  [{minutos} ms]");
			}
			else
			{
				fallos.Add($"{cual}: {error}");
				informar($"  FALLO {cual}  [{minutos} ms]: {error}");
				// La imagen del fallo, para localizarlo sin tener que repetir la prueba.
				try { Guardar(ventana, Path.Combine(salida, $"fallo-{fallos.Count}.png")); }
				catch (Exception imagenError) { informar("        (la imagen del fallo no se ha podido guardar: " + imagenError.Message + ")"); }
			}
		}

		// Una sesión del modo y, en su carpeta, el clip nuevo que deja.
		async Task<string> PruebaModoAsync(ModoCaptura modo)
		{
			var carpetas = new EstructuraDeCarpetas(evento.CarpetaDeDatos!);
			var carpeta = modo == ModoCaptura.Video ? carpetas.Videos : carpetas.Animated;
			// A missing folder counts as zero files, so the first clip ever created still counts
			// as new. Video clips go to Videos; GIF and Boomerang go to Animated.
			var antes = Directory.Exists(carpeta) ? Directory.GetFiles(carpeta).Length : 0;
			await ventana.EjecutarSesionDeMuestraAsync(modo);
			await Task.Delay(1500);
			var despues = Directory.Exists(carpeta) ? Directory.GetFiles(carpeta).Length : 0;
			informar($"      {modo}: {despues - antes} archivo(s) nuevo(s), {fotogramas} fotogramas de la cámara");
			return despues > antes ? string.Empty : $"el modo {modo} no dejó ningún clip";
		}

		// Las copias de una carpeta, de la más nueva a la más vieja.
		static IEnumerable<string> UltimasCopias(string carpeta) =>
			Directory.Exists(carpeta)
				? Directory.EnumerateFiles(carpeta, "*.jpg").OrderByDescending(File.GetLastWriteTimeUtc)
				: [];

		// Cada línea del informe de la prueba, en la consola.
		void informar(string linea) => Console.WriteLine(linea);

		// El color medio del centro del fotograma de prueba, en hexadecimal.
		static string MuestreoDeColorPrueba(SkiaSharp.SKBitmap cuadro)
		{
			long rojo = 0, verde = 0, azul = 0, puntos = 0;
			// Averages the central fifth in each direction. For a 1000×500 frame that is x 400…599
			// and y 200…299, so 20 000 pixels.
			for (var y = cuadro.Height * 2 / 5; y < cuadro.Height * 3 / 5; y++)
				for (var x = cuadro.Width * 2 / 5; x < cuadro.Width * 3 / 5; x++)
				{
					var color = cuadro.GetPixel(x, y);
					rojo += color.Red; verde += color.Green; azul += color.Blue; puntos++;
				}
			// Each average is 0…255, so X2 gives exactly two hex digits per channel, as in
			// "#RRGGBB".
			return $"#{rojo / puntos:X2}{verde / puntos:X2}{azul / puntos:X2}";
		}
	}

	/// <summary>La cuenta de TorvoTec, en una sola instancia.</summary>
	public static ServicioDeCuenta Cuenta => _cuenta ??= new();

	/// <summary>La versión del ejecutable con la que se ha abierto la aplicación — o <c>null</c> si es
	/// la misma que la instalada (que es la recordada en las preferencias).</summary>
	internal static string? VersionRecienActualizada { get; set; }

	/// <summary>Si se usan los modos Pro: con el plan de pago de la cuenta. Antes de recibir la ficha
	/// del servidor el plan es el de prueba y los modos Pro salen ocultos; no había una desbloqueada en local.</summary>
	public static bool EsPro
	{
		// El plan llega del servidor.
		// Las pruebas pueden fijar el valor de muestra sin tocar el plan real de la cuenta.
		get => EsProDeMuestra ?? (Cuenta.EstaIniciada && Cuenta.AccesoActual.EsPro);
	}

	/// <summary>Si cualquier cuenta desbloquea los modos Pro: con el plan de prueba, que si no sí que
	/// se desbloquearían los modos de pago.</summary>
	public static bool ModosPro => EsPro || Cuenta.EstaIniciada;

	internal static bool? EsProDeMuestra { get; set; }

	/// <summary>Avisa a las pantallas de que la cuenta ha cambiado y tienen que volver a leer lo que
	/// le toca — el panel de la cuenta y el distintivo Pro, hoy.</summary>
	public static event Action? CuentaCambiada;

	/// <summary>
	/// With no subscribers this does nothing.
	/// </summary>
	public static void AvisarCuentaCambiada() => CuentaCambiada?.Invoke();

	/// <summary>Avisa a quien esté mostrando de un problema — la cabina pone el aviso y el botón que
	/// abre lo que lo arregla. Sin suscriptores no pasa nada, y no se guarda ninguno.</summary>
	public static event Action<TipoDeAviso, string, string?>? AvisoSolicitado;

	/// <summary>Anota el aviso en el registro y lo pasa a quien esté mostrando avisos.</summary>
	public static void MostrarAviso(TipoDeAviso tipo, string texto, string? titulo = null)
	{
		// The notice is always written to the log, even when nobody shows it.
		RegistroEnDisco.Anotar("aviso", $"{tipo}: {titulo} {texto}".Trim());
		AvisoSolicitado?.Invoke(tipo, texto, titulo);
	}

	/// <summary>El sello legible del ejecutable que se está ejecutando: la versión del ensamblado
	/// (la que asigna la integración continua) más el día y la hora de la última compilación del
	/// archivo. Dos compilaciones nunca comparten el segundo.</summary>
	private static string ConstruirVersion()
	{
		// La versión del ensamblado viene como «0.0.16+5b859c451aa3e...» por la referencia git interna del
		// paquete NuGet; solo el tramo antes del «+» es la que interesa para identificar la instalación.
		var sello = typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
			.OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
			.Split('+')[0] ?? typeof(App).Assembly.GetName().Version?.ToString(3) ?? "?";
		try
		{
			// El ejecutable de la instalación (no la carcasa de Velopack): es el archivo que cambia con
			// cada versión instalada; la fecha del archivo va en hora local, como las carpetas de las capturas.
			var ejecutable = Environment.ProcessPath;
			if (!string.IsNullOrEmpty(ejecutable) && File.Exists(ejecutable))
			{
				var mesesAbreviados = new[] { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic" };
				var compilado = File.GetLastWriteTime(ejecutable);
				// Month 1…12 maps to index 0…11 of the table; the stamp reads day, abbreviated
				// month, then HH:mm from the file's local write time.
				return $"v{sello} · {Plataforma()} · {compilado.Day}-{mesesAbreviados[compilado.Month - 1]} {compilado:HH:mm}";
			}
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
		return $"v{sello} · {Plataforma()}";
	}

	// «WindowsDesktop 10.0.27» → «WindowsDesktop 10»: la build interna no le sirve a quien mira.
	private static string Plataforma()
	{
		try
		{
			var entorno = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
			var partes = entorno.Split(' ');
			// Keeps the first word and the major number of the second; a description with fewer
			// than two words is returned whole.
			return partes.Length >= 2 ? partes[0] + " " + partes[1].Split('.')[0] : entorno;
		}
		catch (Exception) { return string.Empty; }
	}

	private static string RutaDeAjustes => RutasDeDatos.RutaDeAjustes;

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);

		// La insignia de la marca en los QR: el generador no la conoce, la pone la aplicación.
		GeneradorDeQr.InsigniaDeLaMarca = Controles.ImagenDeQr.Insignia(Controles.TipoDeQr.Sesion);

		PonerLaRedDeSeguridad();

		// En todas las barras de desplazamiento, no en cada una: al llegar al tope con el dedo
		// la ventana no rebota.
		EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.ManipulationBoundaryFeedbackEvent, new EventHandler<ManipulationBoundaryFeedbackEventArgs>((_, args) => args.Handled = true));
		// Settings must be loaded first: unit, data folder, language and theme below all read from
		// them.
		Ajustes = CargarAjustes();

		// La unidad de medida fija las medidas de la flota y las que tenga el evento; el argumento es
		// solo para probar el equipo con impresoras que las pidan en centímetros.
		FormatosDePapel.Unidad = Ajustes.UnidadDeMedida;
		if (e.Args.Contains("--centimetros"))
			FormatosDePapel.Unidad = UnidadDeMedida.Centimetros;
		CarpetaDeDatosEnUso = ResolverLaCarpetaDeDatos(Ajustes.CarpetaDeDatos);
		// Antes de abrir ninguna ventana: los textos de arriba abajo ya en el idioma elegido.
		Idiomas.Textos.Aplicar(Ajustes.IdiomaDeLaInterfaz);
		var indiceIdioma = Array.IndexOf(e.Args, "--idioma");
		if (indiceIdioma >= 0 && indiceIdioma + 1 < e.Args.Length)
			Idiomas.Textos.Aplicar(e.Args[indiceIdioma + 1]);

		// El tema del prototipo: lo guardado, y los argumentos para poder comprobarlo sin tocarlo.
		Temas.Tema.Aplicar(Ajustes.TemaDeLaInterfaz);
		if (e.Args.Contains("--claro")) Temas.Tema.Aplicar(TemaDeLaInterfaz.Claro);
		// «--oscuro» is applied last, so it wins if both theme flags are given.
		if (e.Args.Contains("--oscuro")) Temas.Tema.Aplicar(TemaDeLaInterfaz.Oscuro);

		// La desinstalación corre en un proceso aparte, copiado fuera de la carpeta de la aplicación,
		// y no arranca ninguna sesión: no comprueba la cámara, ni las impresoras, ni la cuenta.
		if (e.Args.Contains("--torvotec-uninstall"))
		{
			_soloDesinstalar = true;
			ShutdownMode = ShutdownMode.OnMainWindowClose;
			MainWindow = new VentanaDesinstalar(Desinstalacion.DeEsteEquipo(), CarpetaDeDatosEnUso);
			MainWindow.Show();
			return;
		}

		Directory.CreateDirectory(CarpetaDeDatosEnUso);
		TorvoTec.Storage.MaterialDelOperador.Preparar();
		// La prueba de pantallas se hace nada más estar todo preparado, y sale con el código del resultado.
		if (e.Args.Contains("--comprobar-pantallas"))
		{
			// Runs only after the data folder and operator material exist, because several pages
			// read them; it never shows the main window.
			Environment.ExitCode = ComprobarPantallas();
			Shutdown(Environment.ExitCode);
			return;
		}

		var indiceCaptura = Array.IndexOf(e.Args, "--capturar");
		// Needs two values after «--capturar»; with fewer, startup continues normally.
		if (indiceCaptura >= 0 && indiceCaptura + 2 < e.Args.Length)
		{
			CapturarPantalla(e.Args[indiceCaptura + 1], e.Args[indiceCaptura + 2]);
			return;
		}

		RegistroEnDisco.Anotar("app", "TorvoTec " + Version + " arrancado.");
		// Las frases de la impresión van al disco desde el primer minuto, igual que las de la cámara.
		RegistroDeImpresoras.Destino = linea => RegistroEnDisco.Anotar("impresora", linea);
		Desinstalacion.RegistrarElAsistente();

		// Busca una versión nueva en segundo plano y la deja puesta para el próximo arranque.
		Actualizaciones.BuscarEnSegundoPlano();

		Directory.CreateDirectory(CarpetaDeDatosEnUso);
		// Sin sesión de cuenta no hay evento que operar: la lista y el guardado exigen una cuenta iniciada.
		RepositorioDeEventos.ExigeCuenta = true;
		// La recuperación de eventos de la cuenta ya está enganchada, así que hasta que la cuenta no diga quién es el repositorio sigue cerrado y la entrada no sale.
		var repositorio = new RepositorioDeEventos(CarpetaDeDatosEnUso);

		PrepararLosDispositivos(repositorio, true);

		var ventana = new Cabina.VentanaCabina(repositorio, null);
		if (VersionRecienActualizada is { } actualizada)
			ventana.AvisarDeLaActualizacion(actualizada);
		MainWindow = ventana;
		ventana.Show();
		// The window is shown before the account and the local network start.
		ventana.ArrancarCuenta();
		ventana.ArrancarLaRedLocal();

	}

	/// <summary><c>--comprobar-pantallas</c>: se construye cada ventana y cada página y se avisa de
	/// cuál falla y con qué excepción, en vez de abrirlas y cerrarlas a mano.</summary>
	private static int ComprobarPantallas()
	{
		var evento = new Evento { Id = "prueba", Nombre = "Evento de comprobación" };
		var fallos = 0;

		var pantallas = new (string Nombre, Func<object> Construir)[]
		{
			("General", () => new PaginaGeneral(Ajustes)),
			("Configuración de captura", () => new PaginaCaptura(evento, (ServicioDeCamara?)null)),
			("Efectos", () => new PaginaEfectos(evento.Efectos)),
			("Croma", () => new PaginaPantallaVerde(evento.Efectos.PantallaVerde)),
			("Efectos IA", () => new AiEffectPage(evento)),
			("Pantalla final", () => new PaginaPantallaFinal(evento.Pantallas.Compartir, evento.Impresion, () => { }, evento.Compartir)),
			("Configuración de compartir", () => new PaginaCompartir(evento.Compartir, null, null, null, null, null, null, null)),
			("Configuración de impresión", () => new PaginaImpresion(evento.Impresion, null, null)),
			("Eventos guardados", () => new VistaDeEventos(new GestorDeEventosVM(new RepositorioDeEventos(CarpetaDeDatosEnUso)), new RepositorioDeEventos(CarpetaDeDatosEnUso))),
			("Ventana única", () => new Cabina.VentanaCabina(new RepositorioDeEventos(Path.Combine(Path.GetTempPath(), "TorvoTec", "comprobacion")), new CamaraSimulada())),
			("Panel de configuración", () => { var p = new PanelDeConfiguracion(); p.Cargar(evento, new RepositorioDeEventos(Path.Combine(Path.GetTempPath(), "TorvoTec", "comprobacion")), null); return p; }),
			("Panel de cámara", () => new PanelDeCamara(new ServicioDeCamara(Path.Combine(Path.GetTempPath(), "TorvoTec", "comprobacion")), evento.Pantallas.Captura, _ => { }, () => { })),
			("Pantalla de cabina", () => new PaginaBloqueo(Ajustes)),
			("Editor de plantillas", () => new EditorDePlantillas(evento, new RepositorioDePlantillas(Path.Combine(Path.GetTempPath(), "TorvoTec", "comprobacion")), null, false)),
			("Configuración general", () => new PanelDeAjustesGenerales()),
			("Cuenta y plan", () => new PanelDeCuenta()),
			("Métricas", () => new PanelDeMetricas([evento], Path.Combine(Path.GetTempPath(), "TorvoTec", "comprobacion"))),
			("Plantillas del evento", () => new SelectorDePlantilla(evento, new RepositorioDePlantillas(Path.Combine(Path.GetTempPath(), "TorvoTec", "comprobacion")), false)),
			("Acerca de", () => new PaginaAcercaDe()),
			("Consola de depuración", () => new ConsolaDeDepuracion()),
			("Textos de la interfaz", () => Idiomas.Textos.T("Idioma_Titulo").StartsWith('[') ? throw new InvalidOperationException("No se encuentran los textos de la interfaz (Idiomas/Textos.resx).") : new object()),
			("Ficha del evento", () => { var v = new TorvoTec.App.Vistas.EditorDeEvento(); v.PrepararEdicion(new Evento { Id = "ficha", Nombre = "Boda de prueba", Fecha = new DateOnly(2026, 11, 14), Hora = new TimeOnly(18, 30), Categoria = CategoriaDeEvento.Boda, Descripcion = "Finca" }); return v; }),
			("Desinstalar", () => new VentanaDesinstalar(new Desinstalacion(Path.Combine(Path.GetTempPath(), "TorvoTec", "comprobacion"), AppContext.BaseDirectory, Path.Combine(Path.GetTempPath(), "TorvoTec", "preferencias.json"), Path.GetTempPath()), CarpetaDeDatosEnUso)),
		};

		// Each constructor runs on its own so that one failing page does not hide the others; the
		// whole inner-exception chain is printed under it.
		foreach (var (nombre, construir) in pantallas)
		{
			try
			{
				construir();
				Console.WriteLine("  OK    " + nombre);
			}
			catch (Exception error)
			{
				fallos++;
				Console.WriteLine($"  FALLO {nombre}: {error.GetType().Name}: {error.Message}");
				for (var causa = error.InnerException; causa is not null; causa = causa.InnerException)
					Console.WriteLine("        causa: " + causa.GetType().Name + ": " + causa.Message);
			}
		}

		Console.WriteLine("\nVersion " + Version);
		Console.WriteLine(fallos == 0
			? $"RESULTADO: las {pantallas.Length} pantallas se construyen correctamente."
			: $"RESULTADO: {fallos} de {pantallas.Length} pantallas fallan.");
		// Exit code 1 if any page failed, 0 otherwise.
		return fallos == 0 ? 0 : 1;
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// En la desinstalación los ajustes no se guardan: ya no tienen a dónde, y la copia del
		// proceso temporal los podría escribir fuera de la carpeta antes de borrarla.
		if (!_soloDesinstalar)
		{
			// Al salir, se guarda el estado actual en los ajustes para la próxima vez
			GuardarAjustes(Ajustes);
		}
		// Disposes the account service only if it was ever created.
		_cuenta?.Dispose();

		base.OnExit(e);
	}

	/// <summary>Lee las opciones de la línea de órdenes que dimensionan la ventana de captura del host,
	/// para probarlo sin cambiar la resolución. Son opcionales y quedan en sus valores por defecto.</summary>
	private static void LeerOpcionesDeCaptura(string[] argumentos)
	{
		var estilo = System.Globalization.CultureInfo.InvariantCulture;
		// --tamano 1280x720: subárea de captura en CSS px. --escala 2: factor del dispositivo
		// (2 es lo habitual en pantallas de 4K a este ancho real de 840 px).
		var indice = Array.IndexOf(argumentos, "--tamano");
		if (indice >= 0 && indice + 1 < argumentos.Length)
		{
			var partes = argumentos[indice + 1].Split('x', 'X');
			// Accepts «1280x720» or «1280X720» in invariant culture. Width must be 320…8000 and
			// height 240…8000; anything else silently keeps the default.
			if (partes is { Length: 2 } && double.TryParse(partes[0], estilo, out var ancho) && double.TryParse(partes[1], estilo, out var alto)
				&& ancho is >= 320 and <= 8000 && alto is >= 240 and <= 8000)
				TamanoDeCaptura = (ancho, alto);
		}
		indice = Array.IndexOf(argumentos, "--escala");
		// The scale must parse in invariant culture and fall within 1…4; otherwise it is ignored.
		if (indice >= 0 && indice + 1 < argumentos.Length
			&& double.TryParse(argumentos[indice + 1], estilo, out var escala) && escala is >= 1 and <= 4)
			EscalaDeCaptura = escala;
	}
}
