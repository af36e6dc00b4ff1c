using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Cuenta;

namespace TorvoTec.App.Vistas;

/// <summary>
/// La cuenta de TorvoTec sobre <see cref="ServicioDeCuenta"/>. Sin sesión: entrar, crear una cuenta o
/// recuperar la contraseña. Con sesión: quién es, su plan (el gratuito lleva marca de agua pasadas las
/// composiciones gratis), las monedas para la IA, los planes de pago con su enlace de compra, el código
/// regalo y cerrar la sesión. Lo que se paga, se paga en la web: aquí solo se abre el enlace.
/// </summary>
public sealed class PanelDeCuenta : UserControl
{
    /// <summary>
    /// Every screen is rebuilt inside _contenido. _mensaje is one shared block that each screen
    /// adds back as its last child.
    /// </summary>
    private readonly StackPanel _contenido = new();
    private readonly TextBlock _mensaje = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
    /// <summary>
    /// One flag for the whole panel. While any primary action is awaiting, no other primary button
    /// can start one, even after a repaint.
    /// </summary>
    private bool _ocupado;

    public PanelDeCuenta()
    {
        Content = _contenido;
        // CuentaCambiada is static, so the panel subscribes only while it is in the tree. It
        // repaints on load because the account may have changed while it was unloaded.
        Loaded += (_, _) => { App.CuentaCambiada += AlCambiarLaCuenta; Pintar(); };
        Unloaded += (_, _) => App.CuentaCambiada -= AlCambiarLaCuenta;
        // Paints once here so the panel has content before its first Loaded.
        Pintar();
    }

    /// <summary>El correo de la cuenta que enseña el panel, o nada sin sesión.</summary>
    public string? CorreoDeLaCuenta => App.Cuenta.SesionActual?.Email;

    /// <summary>Las dos iniciales del perfil: del nombre y, sin él, del correo.</summary>
    public static string SacarIniciales(string? nombre, string? email)
    {
        // Empty words are dropped. "  Ana  María López " gives ["Ana","María","López"] and then
        // "AL". "ana" alone gives "A". With no name, "bea@x" gives "B", and with nothing at all
        // the result is "?".
        var palabras = (nombre ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var iniciales = palabras.Length switch
        {
            0 => string.IsNullOrEmpty(email) ? "?" : email[..1],
            1 => palabras[0][..1],
            _ => string.Concat(palabras[0][..1], palabras[^1][..1]),
        };
        // Uppercasing uses the current culture, so the result can differ by culture.
        return iniciales.ToUpper(CultureInfo.CurrentCulture);
    }

    /// <summary>Abre directamente el alta de una cuenta nueva.</summary>
    public void ShowSignUp()
    {
        // Does nothing while a session is open.
        if (!App.Cuenta.EstaIniciada) PintarRegistro();
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the repaint is queued on the dispatcher.
    /// </summary>
    private void AlCambiarLaCuenta() => Dispatcher.BeginInvoke(Pintar);

    private void Pintar()
    {
        if (App.Cuenta.EstaIniciada) PintarSesion();
        else PintarEntrada();
    }

    // ---------------------------------------------------------------- sin sesión

    private void PintarEntrada()
    {
        Empezar(Textos.T("Cue_Entrar_Titulo"), Textos.T("Cue_Entrar_Explicacion"));
        var correo = Campo(Textos.T("Cue_Correo"));
        var clave = Clave(Textos.T("Cue_Contrasena"));
        var recordar = new CheckBox { Content = Textos.T("Cue_Recordar"), IsChecked = true, Margin = new Thickness(0, 10, 0, 0) };
        _contenido.Children.Add(recordar);
        var entrar = Principal(Textos.T("Cue_Entrar"), async () =>
        {
            // The email is trimmed but the password is not, so its spaces are kept.
            var resultado = await App.Cuenta.IniciarSesionAsync(correo.Text.Trim(), clave.Password, recordar.IsChecked == true);
            if (!resultado.Exito) { Avisar(resultado.Motivo); return; }
            RegistroEnDisco.Anotar("cuenta", "Sesión iniciada.");
            // The profile is fetched before the notification, so the session view it triggers can
            // use the cached profile name.
            await App.Cuenta.ObtenerPerfilAsync();
            App.AvisarCuentaCambiada();
        });
        // Enter in the password field clicks Entrar.
        Intro(clave, entrar);
        Enlace(Textos.T("Cue_Olvide"), PintarRecuperacion);
        Enlace(Textos.T("Cue_CrearCuenta"), PintarRegistro);
        _contenido.Children.Add(_mensaje);
        // Focus is deferred to Loaded priority so the new field is in the tree when it takes it.
        Dispatcher.BeginInvoke(() => correo.Focus(), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void PintarRegistro()
    {
        Empezar(Textos.T("Cue_Registro_Titulo"), Textos.T("Cue_Registro_Explicacion"));
        var nombre = Campo(Textos.T("Cue_Nombre"));
        var apellidos = Campo(Textos.T("Cue_Apellidos"));
        var correo = Campo(Textos.T("Cue_Correo"));
        var telefono = Campo(Textos.T("Cue_Telefono"));
        var clave = Clave(Textos.T("Cue_Contrasena"));
        var distribuidor = Campo(Textos.T("Cue_CodigoDistribuidor"));
        Principal(Textos.T("Cue_Registrar"), async () =>
        {
            // A blank distributor code is sent as null, not as an empty string.
            var resultado = await App.Cuenta.RegistrarAsync(nombre.Text.Trim(), apellidos.Text.Trim(), correo.Text.Trim(),
                telefono.Text.Trim(), clave.Password, string.IsNullOrWhiteSpace(distribuidor.Text) ? null : distribuidor.Text.Trim());
            if (!resultado.Exito) { Avisar(resultado.Motivo); return; }
            RegistroEnDisco.Anotar("cuenta", "Cuenta creada.");
            // Repaint first, then Avisar. Empezar hides _mensaje, so the other order would hide
            // the message just set.
            PintarEntrada();
            Avisar(Textos.T("Cue_Registro_Hecho"), bien: true);
        });
        Enlace(Textos.T("Cue_YaTengoCuenta"), PintarEntrada);
        _contenido.Children.Add(_mensaje);
    }

    private void PintarRecuperacion()
    {
        Empezar(Textos.T("Cue_Recuperar_Titulo"), Textos.T("Cue_Recuperar_Explicacion"));
        var correo = Campo(Textos.T("Cue_Correo"));
        Principal(Textos.T("Cue_Recuperar_Enviar"), async () =>
        {
            var resultado = await App.Cuenta.PedirCodigoDeRecuperacionAsync(correo.Text.Trim());
            if (!resultado.Exito) { Avisar(resultado.Motivo); return; }
            // Same order as after registering. The old correo box is out of the tree but still
            // holds its text for the message.
            PintarContrasenaNueva();
            Avisar(Textos.T("Cue_Recuperar_Enviado", correo.Text.Trim()), bien: true);
        });
        Enlace(Textos.T("Cue_YaTengoCuenta"), PintarEntrada);
        _contenido.Children.Add(_mensaje);
    }

    /// <summary>Con el código del correo se pone la contraseña nueva; hecho, se entra con ella.</summary>
    private void PintarContrasenaNueva()
    {
        Empezar(Textos.T("Cue_Recuperar_Titulo"), string.Empty);
        var codigo = Campo(Textos.T("Cue_Recuperar_Codigo"));
        var clave = Clave(Textos.T("Cue_Recuperar_ContrasenaNueva"));
        Principal(Textos.T("Cue_Recuperar_Cambiar"), async () =>
        {
            var resultado = await App.Cuenta.RestablecerContrasenaAsync(codigo.Text.Trim(), clave.Password);
            if (!resultado.Exito) { Avisar(resultado.Motivo); return; }
            RegistroEnDisco.Anotar("cuenta", "Contraseña cambiada con el código de recuperación.");
            PintarEntrada();
            Avisar(Textos.T("Cue_Recuperar_Hecho"), bien: true);
        });
        Enlace(Textos.T("Cue_YaTengoCuenta"), PintarEntrada);
        _contenido.Children.Add(_mensaje);
    }

    // ---------------------------------------------------------------- con sesión

    private void PintarSesion()
    {
        var cuenta = App.Cuenta;
        // Only called when EstaIniciada is true, which the null-forgiving operator relies on.
        var sesion = cuenta.SesionActual!;
        var perfil = cuenta.PerfilEnCache;
        var acceso = cuenta.AccesoActual;
        // The title falls back from the profile name to the session name, then the email, then
        // empty.
        Empezar(perfil?.Nombre ?? sesion.Nombre ?? sesion.Email ?? string.Empty, sesion.Email ?? string.Empty);

        // El plan: Pro hasta cuándo, o el gratuito con lo que le queda sin marca de agua.
        var plan = acceso.EsPro
            ? (acceso.ValidoHasta is { } hasta
                ? Textos.T("Cue_PlanProHasta", hasta.LocalDateTime.ToString("d", CultureInfo.CurrentCulture))
                : Textos.T("Cue_PlanPro"))
            : cuenta.RequiereMarcaDeAgua
                ? Textos.T("Cab_PerfilSinGratis")
                : Textos.T("Cue_PlanGratuito", cuenta.ComposicionesGratisRestantes, cuenta.LimiteGratis);
        Titulo(Textos.T("Cue_Plan"));
        _contenido.Children.Add(new TextBlock { Text = plan, TextWrapping = TextWrapping.Wrap });
        // The reason is shown only when the account is not Pro and the reason has text.
        if (!acceso.EsPro && acceso.MotivoSiNoEsPro is { Length: > 0 } motivo)
            _contenido.Children.Add(new TextBlock { Text = motivo, Style = (Style)FindResource("Explicacion") });

        // The cached balance shows at once, or "--" when there is none. LeerElSaldoAsync replaces
        // it only on success.
        var saldo = new TextBlock { Text = Textos.T("Cue_Monedas", cuenta.LastSnapCoinBalance?.ToString(CultureInfo.CurrentCulture) ?? "--") };
        Titulo(Textos.T("Cue_MonedasTitulo"));
        _contenido.Children.Add(saldo);
        _ = LeerElSaldoAsync(saldo);

        // Los planes de pago: cada uno abre su página de compra.
        Titulo(Textos.T("Cue_Planes"));
        // The list is placed now and filled when the request returns, so its position among the
        // sections stays fixed.
        var planes = new StackPanel();
        _contenido.Children.Add(planes);
        _ = PintarLosPlanesAsync(planes);

        // El código regalo.
        Titulo(Textos.T("Cue_Regalo"));
        var codigo = new TextBox { Padding = new Thickness(4, 3, 4, 3) };
        _contenido.Children.Add(codigo);
        Principal(Textos.T("Cue_Canjear"), async () =>
        {
            var resultado = await cuenta.CanjearCodigoAsync(codigo.Text.Trim());
            if (!resultado.Exito) { Avisar(resultado.Motivo); return; }
            App.AvisarCuentaCambiada();
            Avisar(Textos.T("Cue_Canjeado"), bien: true);
        });

        var salir = new Button { Content = Textos.T("Cue_CerrarSesion"), Margin = new Thickness(0, 20, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        salir.SetResourceReference(StyleProperty, "BotonSecundario");
        salir.Click += async (_, _) =>
        {
            await cuenta.CerrarSesionAsync();
            RegistroEnDisco.Anotar("cuenta", "Sesión cerrada por el operador.");
            App.AvisarCuentaCambiada();
        };
        _contenido.Children.Add(salir);
        _contenido.Children.Add(_mensaje);
    }

    private async Task LeerElSaldoAsync(TextBlock saldo)
    {
        var leido = await App.Cuenta.GetSnapCoinBalanceAsync();
        if (leido.Success)
            saldo.Text = Textos.T("Cue_Monedas", leido.Value.ToString(CultureInfo.CurrentCulture));
    }

    private async Task PintarLosPlanesAsync(StackPanel lista)
    {
        var cuenta = App.Cuenta;
        var planes = await cuenta.ObtenerPlanesAsync();
        // A null Valor counts as no plans. The server's reason is preferred over the generic text.
        var ofrecidos = planes.Valor ?? [];
        if (ofrecidos.Count == 0)
        {
            lista.Children.Add(new TextBlock { Text = planes.Motivo ?? Textos.T("Cue_SinPlanes"), Style = (Style)FindResource("Explicacion") });
            return;
        }
        foreach (var plan in ofrecidos)
        {
            var fila = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var comprar = new Button { Content = Textos.T("Cue_Comprar") };
            // The default plan gets the primary style.
            comprar.SetResourceReference(StyleProperty, plan.PorDefecto ? "BotonPrimario" : "BotonSecundario");
            comprar.Click += async (_, _) =>
            {
                // The distributor discount is fetched at click time, not while painting.
                var descuento = await cuenta.CodigoDeDescuentoDeDistribuidorAsync();
                // A null link from EnlaceDeCompra shows an error instead of opening anything.
                if (cuenta.EnlaceDeCompra(plan.PaqueteId, plan.Moneda, descuento) is { } enlace)
                    AbrirEnWindows.AbrirEnlace(enlace);
                else
                    Avisar(Textos.T("Snc_NoSePudoAbrirPago"));
            };
            // Docked right before it is added. The name, added last, fills the remaining width.
            DockPanel.SetDock(comprar, Dock.Right);
            fila.Children.Add(comprar);
            fila.Children.Add(new TextBlock { Text = $"{plan.Nombre} · {plan.Precio}", VerticalAlignment = VerticalAlignment.Center });
            lista.Children.Add(fila);
        }
    }

    // ---------------------------------------------------------------- piezas

    private void Empezar(string titulo, string explicacion)
    {
        _contenido.Children.Clear();
        _mensaje.Visibility = Visibility.Collapsed;
        _contenido.Children.Add(new TextBlock { Text = titulo, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // An empty explanation adds no line, as in PintarContrasenaNueva.
        if (explicacion.Length > 0)
            _contenido.Children.Add(new TextBlock { Text = explicacion, Style = (Style)FindResource("Explicacion") });
    }

    private void Titulo(string texto) =>
        _contenido.Children.Add(new TextBlock { Text = texto, Style = (Style)FindResource("RotuloDeCampo"), Margin = new Thickness(0, 16, 0, 4) });

    private TextBox Campo(string rotulo)
    {
        _contenido.Children.Add(new TextBlock { Text = rotulo, Style = (Style)FindResource("RotuloDeCampo") });
        var campo = new TextBox { Padding = new Thickness(4, 3, 4, 3) };
        _contenido.Children.Add(campo);
        return campo;
    }

    private CampoDeClave Clave(string rotulo)
    {
        _contenido.Children.Add(new TextBlock { Text = rotulo, Style = (Style)FindResource("RotuloDeCampo") });
        var clave = new CampoDeClave();
        _contenido.Children.Add(clave);
        return clave;
    }

    /// <summary>El botón de lo que hace el panel; mientras trabaja, no se deja pulsar otra vez.</summary>
    private Button Principal(string texto, Func<Task> alPulsar)
    {
        var boton = new Button { Content = texto, Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        boton.SetResourceReference(StyleProperty, "BotonPrimario");
        boton.Click += async (_, _) =>
        {
            // Intro raises Click with RaiseEvent, which reaches this handler even on a disabled
            // button. The flag is what stops a second request.
            if (_ocupado) return;
            _ocupado = true;
            boton.IsEnabled = false;
            _mensaje.Visibility = Visibility.Collapsed;
            // Only network-style failures become the no-connection message. Any other exception
            // propagates.
            try { await alPulsar(); }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException)
            {
                RegistroEnDisco.Anotar("cuenta", "Fallo al hablar con la cuenta: " + error.Message);
                Avisar(Textos.T("Cue_SinConexion"));
            }
            finally
            {
                // Always re-enabled, even when alPulsar has already repainted and this button is
                // out of the tree.
                _ocupado = false;
                boton.IsEnabled = true;
            }
        };
        _contenido.Children.Add(boton);
        return boton;
    }

    private static void Intro(CampoDeClave campo, Button boton) =>
        campo.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Marked handled so Enter is not processed any further.
            e.Handled = true;
            boton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        };

    private void Enlace(string texto, Action alPulsar)
    {
        var enlace = new Button { Content = texto, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        enlace.SetResourceReference(StyleProperty, "BotonContorno");
        enlace.Click += (_, _) => alPulsar();
        _contenido.Children.Add(enlace);
    }

    private void Avisar(string? texto, bool bien = false)
    {
        // A null reason falls back to the no-connection text.
        _mensaje.Text = texto ?? Textos.T("Cue_SinConexion");
        _mensaje.SetResourceReference(TextBlock.ForegroundProperty, bien ? "PincelExito" : "PincelError");
        _mensaje.Visibility = Visibility.Visible;
    }
}
