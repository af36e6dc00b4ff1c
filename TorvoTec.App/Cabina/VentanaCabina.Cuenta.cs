using Material.Icons;
using TorvoTec.App.Temas;
using TorvoTec.App.Vistas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Cuenta;
using TorvoTec.Cuenta.AiPhoto;
using System;
using System.Linq;
using System.Windows.Controls;

namespace TorvoTec.App.Cabina;

public partial class VentanaCabina
{
	/// <summary>El botón del sol y la luna: alterna entre el tema claro y el oscuro.</summary>
	private void AlAlternarTema(object sender, System.Windows.RoutedEventArgs e)
	{
		App.Ajustes.TemaDeLaInterfaz = Tema.EsClaro ? TemaDeLaInterfaz.Oscuro : TemaDeLaInterfaz.Claro;
		// Saved before being applied, so the chosen theme persists.
		App.GuardarAjustesAhora();
		Tema.Aplicar(App.Ajustes.TemaDeLaInterfaz);
	}

	/// <summary>Pinta el botón según el tema actual: la luna en el claro, el sol en el oscuro.</summary>
	private void PintarBotonDeTema()
	{
		IconoTema.Kind = Tema.EsClaro ? MaterialIconKind.WeatherNight : MaterialIconKind.WeatherSunny;
		BotonTema.ToolTip = Tema.EsClaro ? TorvoTec.App.Idiomas.Textos.T("Cab_PasarAOscuro") : TorvoTec.App.Idiomas.Textos.T("Cab_PasarAClaro");
	}

	private void AlCambiarDeTema()
	{
		PintarBotonDeTema();
		PintarPerfil();
		_ajustesGenerales?.Refrescar();
		if (CapaDeAyuda.Visibility == System.Windows.Visibility.Visible
			&& CapaDeAyuda.Content is CentroDeAyuda)
			AbrirAyuda();
		if (Configuracion.Visibility == System.Windows.Visibility.Visible)
			Configuracion.Refrescar();
	}

	/// <summary>
	/// La cuenta se abre en su sección de los ajustes generales.
	/// </summary>
	private void AlAbrirCuenta(object sender, System.Windows.RoutedEventArgs e)
		=> AbrirAjustesGenerales("cuenta");

	/// <summary>
	/// Deja la ventana montada y lanza la puesta en marcha de la cuenta en segundo
	/// plano: un arranque con conexión quieta no debe retener la cabina.
	/// </summary>
	internal async void ArrancarCuenta()
	{
		var cuenta = App.Cuenta;
		// The handler goes through the window's dispatcher before touching controls.
		cuenta.SesionCaducada += (_, _) => Dispatcher.BeginInvoke(() => { PintarPerfil(); AplicarElAcceso(); });
		App.CuentaCambiada += AplicarElAcceso;
		VigilarLaLicencia();
		// Hasta saber quién entra, la cabina queda tapada.
		TaparHastaSaberQuienEntra();

		var resultado = await cuenta.RestaurarSesionAsync();
		PintarPerfil();
		AplicarElAcceso();
		// Without a restored session, neither access nor profile is requested.
		if (!resultado.Exito) return;
		await cuenta.ObtenerAccesoAsync();
		// Set only after access is fetched, so the half-hourly check compares against the real
		// starting plan.
		_proConocido = App.EsPro;      // desde aquí, lo que cambie es un cambio de licencia
		await cuenta.ObtenerPerfilAsync();
		PintarPerfil();
	}

	/// <summary>
	/// Revalida el acceso cada media hora mientras haya sesión y avisa del cambio
	/// de licencia sin reiniciar; si deja de ser Pro, se le explica al operador.
	/// </summary>
	private void VigilarLaLicencia()
	{
		App.CuentaCambiada += () => _proConocido = App.EsPro;

		_relojDeLaLicencia = new System.Windows.Threading.DispatcherTimer
		{
			Interval = System.TimeSpan.FromMinutes(30),
		};
		_relojDeLaLicencia.Tick += async (_, _) =>
		{
			// Without a session nothing is revalidated, but the timer keeps running.
			if (!App.Cuenta.EstaIniciada) return;
			await App.Cuenta.ObtenerAccesoAsync(true);
			if (App.EsPro == _proConocido) return;
			// Copied first because AvisarCuentaCambiada runs the handler above, which resets
			// _proConocido to the new plan.
			var eraProAntes = _proConocido;
			RegistroEnDisco.Anotar("cuenta", "Al revalidar, el plan pasa a " + (App.EsPro ? "Pro" : "gratuito") + ".");
			App.AvisarCuentaCambiada();
			// Dejó de ser Pro sin que el operador lo pidiera: lo explica.
			if (eraProAntes)
				Controles.Alertas.Aviso(TorvoTec.App.Idiomas.Textos.T("Cab_ProSinConfirmar"));
		};
		_relojDeLaLicencia.Start();
	}

	/// <summary>El botón del perfil: el icono sin sesión, o las iniciales y la marca Pro.</summary>
	private void PintarPerfil()
	{
		var cuenta = App.Cuenta;
		var sesion = cuenta.SesionActual;
		if (sesion is null)
		{
			IconoPerfil.Visibility = System.Windows.Visibility.Visible;
			AvatarPerfil.Visibility = System.Windows.Visibility.Collapsed;
			MarcaPro.Visibility = System.Windows.Visibility.Collapsed;
			BotonPerfil.ToolTip = cuenta.RequiereMarcaDeAgua
				? TorvoTec.App.Idiomas.Textos.T("Cab_PerfilSinGratis")
				: TorvoTec.App.Idiomas.Textos.T("Cab_PerfilQuedan", new object[] { cuenta.ComposicionesGratisRestantes });
			return;
		}

		// The cached profile name wins over the one in the session.
		var nombre = cuenta.PerfilEnCache?.Nombre ?? sesion.Nombre;
		var esPro = cuenta.AccesoActual.EsPro;

		IconoPerfil.Visibility = System.Windows.Visibility.Collapsed;
		AvatarPerfil.Visibility = System.Windows.Visibility.Visible;
		InicialesPerfil.Text = PanelDeCuenta.SacarIniciales(nombre, sesion.Email);
		MarcaPro.Visibility = esPro ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		BotonPerfil.ToolTip = TorvoTec.App.Idiomas.Textos.T("Cab_PerfilPlan", new object[] { nombre, esPro ? TorvoTec.App.Idiomas.Textos.T("Cab_PlanPro") : TorvoTec.App.Idiomas.Textos.T("Cab_PlanGratuito") });
	}

	/// <summary>Lee el saldo y, si aún no se conocen, las pruebas gratis.</summary>
	private async void ReadBalance()
	{
		if (!App.Cuenta.EstaIniciada)
		{
			_freeTrials = 0;
			PaintBalance(null, read: false);
			return;
		}

		try
		{
			var balance = await App.Cuenta.GetSnapCoinBalanceAsync();
			// On a failed read the last known balance is shown, marked as not read.
			if (!balance.Success) PaintBalance(App.Cuenta.LastSnapCoinBalance, read: false);
			// Zero means unknown here, so a real count of zero is asked for again on every read.
			if (_freeTrials == 0) await ReadFreeTrialsAsync();
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			RegistroEnDisco.Anotar("cuenta", "No se pudo leer el balance de SnapCoins: " + ex.GetType().Name + ": " + ex.Message);
			PaintBalance(App.Cuenta.LastSnapCoinBalance, read: false);
		}
	}

	private void PaintBalance(int? balance, bool read)
	{
		BalanceButton.Visibility = App.Cuenta.EstaIniciada
			? System.Windows.Visibility.Visible
			: System.Windows.Visibility.Collapsed;
		// A null balance falls back to the last known one, and to "--" when none is known.
		var shown = balance ?? App.Cuenta.LastSnapCoinBalance;
		BalanceText.Text = shown?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "--";
		_balanceRead = read;
		PaintFreeTrials();
	}

	/// <summary>
	/// Las fotos de IA que quedan gratis: una consulta de precio por producto, en
	/// paralelo. Un fallo solo se anota.
	/// </summary>
	private async System.Threading.Tasks.Task ReadFreeTrialsAsync()
	{
		try
		{
			var precios = await System.Threading.Tasks.Task.WhenAll(
				FreeTrialProducts.Select(p => App.Cuenta.GetAiOfferAsync(p)));
			// With no count from the offers, the previous value is kept.
			if (AiPreflight.FreeTrialsLeft(precios) is not { } pruebas) return;
			_freeTrials = pruebas;
			PaintFreeTrials();
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			RegistroEnDisco.Anotar("cuenta",
				"No se pudieron leer las pruebas gratis: " + ex.GetType().Name + ": " + ex.Message);
		}
	}
}
