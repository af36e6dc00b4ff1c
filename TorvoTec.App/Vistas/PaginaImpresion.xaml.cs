using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Material.Icons;
using TorvoTec.App.Cabina;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;
using TorvoTec.Camera;
using TorvoTec.Printing;
using TorvoTec.Storage;

namespace TorvoTec.App.Vistas;

/// <summary>
/// Las impresoras del evento: la principal y la secundaria, de Windows o un DNP detrás de su WCM.
/// Aquí se eligen, se comprueban, se alinean y se deciden la impresión automática y los topes.
/// </summary>
public partial class PaginaImpresion : UserControl
{
    private readonly ConfiguracionImpresion _impresion;

    // La lista de impresoras que dio Windows y la última lectura de estado y papel, con la impresora
    // a la que pertenece, para repintar los avisos sin volver a preguntarle nada a la impresora.
    private IReadOnlyList<string>? _installed;
    private bool _checkScheduled;
    private PrinterReading? _lastReading;
    private TorvoTec.Core.Modelo.Impresora? _lastReadPrinter;

    // Los datos del DNP: la IP detectada y el último estado pintado, para poder repintarlos al cambiar
    // el idioma.
    private string? _ipDnp;
    private EstadoDnp? _estadoDnp;
    private string? _motivoDnp;
    private bool _formularioNuevoDnp;
    private bool _guardandoDnp;
    private bool _editandoDnp;
    private DispatcherTimer? _vigilanciaDnp;
    // Cada comprobación lleva su número: una que termina tarde no pinta sobre lo que vino después.
    private int _comprobacionDnp;
    private DateTime _ultimaPruebaCompleta = DateTime.MinValue;

    private bool _cargando = true;
    private string _principalDnp = "4x6";
    private readonly TorvoTec.Printing.QueryGeneration _listLoad = new();
    private readonly TorvoTec.Printing.QueryGeneration _printerCheck = new();

    // Guardado aplazado: los cambios seguidos se agrupan en uno solo.
    private DispatcherTimer? _guardadoDiferido;

    // La plantilla del evento activo y las demás plantillas de la biblioteca: para decirle al operador
    // si el papel de la impresora les sirve.
    private readonly Func<Plantilla?>? _plantilla;
    private Plantilla? _plantillaLeida;
    private readonly Func<IReadOnlyList<Plantilla>>? _otras;
    private IReadOnlyList<Plantilla>? _otrasLeidas;

    // Mientras se envía la página de prueba los botones quedan apagados, para que no se manden dos copias.
    private bool _imprimiendoPrueba;
    private static string SinConfigurar => Textos.T("Vis_SinConfigurar");
    private static readonly TimeSpan IntervaloDeVigilanciaDnp = TimeSpan.FromSeconds(15);
    // La comprobación periódica solo mira que el servidor conteste. De cuando en cuando se hace la prueba
    // entera, para que un fallo al entrar (la contraseña cambiada, por ejemplo) no quede escondido.
    private static readonly TimeSpan IntervaloDeLaPruebaCompleta = TimeSpan.FromMinutes(2);

    // El operador se fija en la impresora de la pestaña donde está.
    private TorvoTec.Core.Modelo.Impresora Actual =>
        PestanaSecundaria.IsChecked == true ? _impresion.Secundaria : _impresion.Principal;

    public PaginaImpresion(
        TorvoTec.Core.Modelo.ConfiguracionImpresion impresion,
        Func<Plantilla?>? plantilla = null,
        Func<IReadOnlyList<Plantilla>>? otras = null)
    {
        InitializeComponent();

        _impresion = impresion;
        _plantilla = plantilla;
        _otras = otras;

        // Before Windows answers, the list holds only the saved names, so the saved choice can be
        // selected.
        CargarImpresoras();

        // La lista de Windows se lee con la vista ya cargada, sin retener su construcción.
        Loaded += async (_, _) =>
        {
            MostrarAjustesDelDriver();
            await LoadInstalledPrintersAsync();
            await MostrarLasSinControladorAsync();
        };

        // These assignments happen while _cargando is true and before the handlers in Suscribir
        // exist, so nothing is saved.
        InterruptorAutomatico.IsChecked = impresion.ImprimirAutomaticamente;
        UsoNoUsar.IsChecked = impresion.UsoDeLaSecundaria == UsoDeLaSecundaria.NoUsar;
        UsoRespaldo.IsChecked = impresion.UsoDeLaSecundaria == UsoDeLaSecundaria.Respaldo;
        UsoAlternar.IsChecked = impresion.UsoDeLaSecundaria == UsoDeLaSecundaria.Alternar;
        InterruptorLimitar.IsChecked = impresion.LimitarImpresiones;
        CampoPorEvento.Text = impresion.MaximoPorEvento.ToString();
        CampoPorSesion.Text = impresion.MaximoPorSesion.ToString();

        MostrarImpresoraActual();
        _cargando = false;
        ActualizarDisponibilidad();
        Suscribir();

        // Repintar rewrites the texts set from code whenever the language changes.
        Textos.AlCambiarElIdioma(this, Repintar);
    }

    /// <summary>
    /// Vuelve a escribir los textos que pone el código: la opción «Sin configurar», el estado del DNP,
    /// el formulario y el botón de la página de prueba. Lo fijo del XAML ya se cambia solo.
    /// </summary>
    private void Repintar()
    {
        // Rehacer la lista de impresoras no debe disparar el guardado ni la comprobación.
        bool cargaba = _cargando;
        // The previous value is restored rather than false, because this may run while another
        // fill is already in progress.
        _cargando = true;
        try
        {
            CargarImpresoras();
            // Setting SelectedItem raises AlElegirImpresora, which ignores it while _cargando is
            // set. Without the guard, repainting would rewrite the printer name.
            ListaImpresoras.SelectedItem = IsListed(Actual.Nombre) ? Actual.Nombre : SinConfigurar;
        }
        finally
        {
            _cargando = cargaba;
        }
        MostrarAjustesDelDriver();

        // The DNP status is repainted only if one was already painted and its card is on screen.
        if (_estadoDnp is { } estado && TarjetaDnp.Visibility == Visibility.Visible)
        {
            PintarDetalleDnp(Actual.DnpWcm);
            PintarEstadoDnp(estado, _motivoDnp);
        }
        if (FormularioDnp.Visibility == Visibility.Visible)
        {
            TituloFormularioDnp.Text = Textos.T(_formularioNuevoDnp ? "Imp_Dnp_Agregar" : "Imp_Dnp_Editar_Titulo");
            PintarRedDnp(_ipDnp);
            TextoGuardarDnp.Text = Textos.T(_guardandoDnp ? "Imp_Probando" : "Imp_Dnp_Guardar");
        }
        // Los consejos se escriben al abrirse; si el idioma cambia con la lista ya hecha, se rehace.
        ListaDeConsejosDnp.ItemsSource = null;
        TextoPaginaDePrueba.Text = Textos.T(_imprimiendoPrueba ? "Imp_Prueba_Enviando" : "Ui_Imprimir_Pagina_De_Prueba");
    }

    private void Suscribir()
    {
        InterruptorAutomatico.Click += (_, _) =>
        {
            Guardar();
            // The warning runs after the save, so it reads the switch as just changed.
            AvisarSiElInvitadoNoPuedeImprimir();
        };
        InterruptorLimitar.Click += (_, _) =>
        {
            Guardar();
            ActualizarDisponibilidad();
        };
        CampoPorEvento.TextChanged += (_, _) => Guardar();
        CampoPorSesion.TextChanged += (_, _) => Guardar();

        // Al salir de un campo, el tope por sesión se ajusta al del evento si lo supera.
        CampoPorEvento.LostFocus += (_, _) => RestaurarLosTopes();
        CampoPorSesion.LostFocus += (_, _) => RestaurarLosTopes();

        Loaded += (_, _) => ArrancarVigilanciaDnp();
        Unloaded += (_, _) =>
        {
            // Un guardado que seguía aplazado se hace ya, al salir de la pestaña.
            if (_guardadoDiferido?.IsEnabled == true) PedirGuardado(true);
            _vigilanciaDnp?.Stop();
            // Una comprobación que todavía espera la red no debe pintar sobre lo siguiente.
            _comprobacionDnp++;
            ConsejosDnp.IsOpen = false;
        };

        // Mover la alineación guarda con retraso: los cambios seguidos se agrupan en uno.
        Escala.ValorCambiado += (_, _) => GuardarAlineacion();
        PosicionHorizontal.ValorCambiado += (_, _) => GuardarAlineacion();
        PosicionVertical.ValorCambiado += (_, _) => GuardarAlineacion();
    }

    /// <summary>Se lanza cuando hay que guardar los ajustes del evento.</summary>
    public event Action? GuardarElEvento;

    /// <summary>
    /// Nothing is saved while controls are being filled. With ahora, a pending deferred save is
    /// cancelled, the save happens at once, and a printer check is queued. Otherwise the 600 ms
    /// timer restarts on each call: three changes 200 ms apart give one save 600 ms after the
    /// third.
    /// </summary>
    private void PedirGuardado(bool ahora = false)
    {
        if (_cargando) return;
        if (ahora) SchedulePrinterCheck();
        _guardadoDiferido?.Stop();
        if (ahora)
        {
            GuardarElEvento?.Invoke();
            return;
        }
        if (_guardadoDiferido is null)
        {
            _guardadoDiferido = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _guardadoDiferido.Tick += (_, _) =>
            {
                // The timer is stopped inside its own tick, so one burst of changes produces
                // exactly one save.
                _guardadoDiferido.Stop();
                GuardarElEvento?.Invoke();
            };
        }
        _guardadoDiferido.Start();
    }

    private void ActualizarDisponibilidad()
    {
        PanelLimites.IsEnabled = InterruptorLimitar.IsChecked == true;
    }

    private void CargarImpresoras()
    {
        List<string> nombres = [SinConfigurar];

        // Mientras Windows no ha dado su lista, al menos las que ya están guardadas, para que la opción
        // elegida no desaparezca de la pantalla.
        IReadOnlyList<string> conocidas = _installed ?? new[] { _impresion.Principal.Nombre, _impresion.Secundaria.Nombre }
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!).Distinct().Order().ToList();
        nombres.AddRange(conocidas);

        ListaImpresoras.ItemsSource = nombres;
    }

    /// <summary>
    /// ¿Está esa impresora en la lista? Mientras la lista de Windows no ha llegado se da por buena; a
    /// «Sin configurar» solo se cae si la lista existe y no la tiene.
    /// </summary>
    private bool IsListed(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        IReadOnlyList<string>? installed = _installed;
        // While Windows hasn't answered, any non-blank name counts as listed.
        return installed is null || installed.Contains(name);
    }

    private async Task LoadInstalledPrintersAsync()
    {
        int ticket = _listLoad.Next();
        var result = await TorvoTec.Printing.PrinterQuery.RunAsync(ServicioDeImpresion.Instaladas,
            deadlineMessage: "impresoras instaladas");
        // A null result (failed or timed-out query) keeps the list that was already there.
        if (!_listLoad.IsCurrent(ticket) || result is null) return;

        // Solo la lectura más reciente cuenta.
        _installed = result;

        bool cargaba = _cargando;
        _cargando = true;
        try
        {
            CargarImpresoras();
            ListaImpresoras.SelectedItem = IsListed(Actual.Nombre) ? Actual.Nombre : SinConfigurar;
        }
        finally { _cargando = cargaba; }
    }

    /// <summary>
    /// La comprobación habla con el driver, que a veces responde despacio: no se lanza con cada retoque
    /// ni bloquea la vista. Los retoques seguidos se agrupan en una sola comprobación y la respuesta
    /// tardía se tira si ya se ha lanzado otra.
    /// </summary>
    private void SchedulePrinterCheck()
    {
        if (_checkScheduled) return;
        _checkScheduled = true;

        // Requests are collapsed through the flag and queued at Background priority, so pending
        // input and layout run first. The flag is cleared before the await, so a request that
        // arrives during a running check queues one more check instead of being lost.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
        {
            _checkScheduled = false;
            await CheckPrinterAsync();
        }));
    }

    /// <summary>
    /// Lee el estado y el papel de la impresora de la pestaña y, si hace falta, el papel de la otra. Las
    /// dos lecturas corren a la vez.
    /// </summary>
    private async Task CheckPrinterAsync()
    {
        int ticket = _printerCheck.Next();

        // The printer is captured before any await, so switching tabs during the reading can't mix
        // one printer's status with the other's paper.
        var actual = Actual;
        var otra = actual == _impresion.Principal ? _impresion.Secundaria : _impresion.Principal;

        // Comparar el papel solo tiene sentido si se usa la secundaria y las dos están configuradas.
        bool compararPapel = _impresion.UsoDeLaSecundaria != UsoDeLaSecundaria.NoUsar
                          && otra.Configurada && actual.Configurada;

        // The "checking" text is shown only when there is a printer name to check.
        if (!string.IsNullOrWhiteSpace(actual.Nombre)) TextoEstado.Text = Textos.T("Imp_Dnp_Comprobando");

        // El número se toma antes del primer await: si llega otra comprobación mientras esta espera,
        // es esta la que se tira.
        Task<PrinterReading?> lectura = TorvoTec.Printing.PrinterQuery.RunAsync(() => new PrinterReading(
            ServicioDeImpresion.Estado(actual.Nombre),
            actual.Configurada ? ServicioDeImpresion.PapelDelDriver(actual) : null),
            logContext: actual.Nombre, deadlineMessage: "estado y papel");
        Task<string?> papelDeLaOtra = compararPapel
            ? TorvoTec.Printing.PrinterQuery.RunAsync(() => PaperName(otra, ServicioDeImpresion.PapelDelDriver),
                logContext: otra.Nombre, deadlineMessage: "papel")
            : Task.FromResult<string?>(null);

        await Task.WhenAll(lectura, papelDeLaOtra);
        // All readings are complete here. A result from a check that was overtaken is dropped
        // before anything is painted or stored.
        if (!_printerCheck.IsCurrent(ticket)) return;

        PrinterReading? leida = await lectura;
        // Lo leído, para repintar los avisos sin volver a preguntar a la impresora.
        _lastReading = leida;
        _lastReadPrinter = actual;

        // A null reading (no answer in time) shows "driver not responding" instead of a status.
        TextoEstado.Text = leida?.Status ?? Textos.T("Imp_DriverNoResponde");
        PintarLaCoherencia(leida?.Paper);

        // Se ordenan los dos papeles como principal y secundaria, sea cual sea la pestaña.
        string? papelDeEsta = PaperName(actual, _ => leida?.Paper);
        // The other paper task finished in the WhenAll above, so this await doesn't wait again.
        var (principal, secundaria) = actual == _impresion.Principal
            ? (papelDeEsta, await papelDeLaOtra)
            : (await papelDeLaOtra, papelDeEsta);
        AvisarDeLaSegunda(principal, secundaria);
    }

    /// <summary>El formato del papel de esa impresora, o null si no se puede saber.</summary>
    private static string? PaperName(TorvoTec.Core.Modelo.Impresora impresora,
        Func<TorvoTec.Core.Modelo.Impresora, TorvoTec.Core.Modelo.MedidaDePapel?> driverPaper)
    {
        // En el WCM cuenta el formato configurado, no lo que diga el driver.
        if (impresora.Tipo == TipoDeImpresora.DnpWcm)
            return EnviadorDnpWcm.NormalizarFormato(impresora.DnpWcm.Formato);

        string? fromDriver = driverPaper(impresora)?.Nombre;
        return fromDriver is null ? null
            : EnviadorDnpWcm.NormalizarFormato(fromDriver);
    }

    /// <summary>Vuelca los ajustes de la impresora elegida en los controles de la pestaña que toca.</summary>
    private void MostrarImpresoraActual()
    {
        bool cargaba = _cargando;
        _cargando = true;
        try
        {
            var impresora = Actual;

            ListaImpresoras.SelectedItem = IsListed(impresora.Nombre) ? impresora.Nombre : SinConfigurar;
            TipoWindows.IsChecked = impresora.Tipo == TipoDeImpresora.Windows;
            TipoDnpWcm.IsChecked = impresora.Tipo == TipoDeImpresora.DnpWcm;
            MostrarTipo(impresora.Tipo);

            if (impresora.Tipo == TipoDeImpresora.DnpWcm) MostrarDnp(impresora.DnpWcm);

            Escala.Valor = impresora.Escala;
            // La comprobación repinta el estado, la coherencia y el aviso de la secundaria.
            SchedulePrinterCheck();
            PosicionHorizontal.Valor = impresora.PosicionHorizontal;
            PosicionVertical.Valor = impresora.PosicionVertical;
        }
        finally { _cargando = cargaba; }
    }

    private void AlCambiarPestana(object sender, RoutedEventArgs e)
    {
        // Tab events that arrive before the view is loaded are ignored; the constructor already
        // shows the current printer.
        if (!IsLoaded) return;
        // Una comprobación del WCM que estaba en marcha era de la otra pestaña.
        _comprobacionDnp++;
        MostrarImpresoraActual();
        MostrarAjustesDelDriver();
    }

    private void AlCambiarUsoDeLaSegunda(object sender, RoutedEventArgs e)
    {
        if (_cargando) return;
        // Alternar is tested first, then Respaldo; with neither checked the secondary is off.
        _impresion.UsoDeLaSecundaria = UsoAlternar.IsChecked == true
            ? UsoDeLaSecundaria.Alternar
            : UsoRespaldo.IsChecked == true ? UsoDeLaSecundaria.Respaldo : UsoDeLaSecundaria.NoUsar;
        // Un cambio de configuración se guarda al momento y vuelve a comprobar la impresora.
        PedirGuardado(true);
    }

    /// <summary>
    /// Avisa si la secundaria se usa pero no está configurada, o si su papel no coincide con el de la
    /// principal. Sin uso de la secundaria, o sin saber alguno de los dos papeles, no hay aviso.
    /// </summary>
    private void AvisarDeLaSegunda(string? papelPrincipal, string? papelSecundaria)
    {
        string? aviso = null;

        if (_impresion.UsoDeLaSecundaria != UsoDeLaSecundaria.NoUsar)
        {
            if (!_impresion.Secundaria.Configurada)
                aviso = Textos.T("Imp_Segunda_SinConfigurar");
            else if (_impresion.Principal.Configurada && papelPrincipal is not null && papelSecundaria is not null
                     && papelPrincipal != papelSecundaria)
                aviso = Textos.T("Imp_Segunda_PapelDistinto",
                    FormatosDePapel.Etiqueta(papelPrincipal), FormatosDePapel.Etiqueta(papelSecundaria));
        }

        AvisoSegunda.Text = aviso ?? string.Empty;
        AvisoSegunda.Visibility = aviso is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AlElegirImpresora(object sender, SelectionChangedEventArgs e)
    {
        if (_cargando || ListaImpresoras.SelectedItem is not string elegida) return;

        // Choosing "Sin configurar" stores a null name, not the localized text.
        string? nombre = elegida == SinConfigurar ? null : elegida;

        // Los ajustes del driver son de una impresora concreta: al cambiar de impresora se descartan.
        if (!string.Equals(nombre, Actual.Nombre, StringComparison.OrdinalIgnoreCase))
            Actual.AjustesDelDriver = null;

        Actual.Nombre = nombre;
        PedirGuardado();
        MostrarAjustesDelDriver();
    }

    private void AlCambiarTipo(object sender, RoutedEventArgs e)
    {
        var tipo = TipoDnpWcm.IsChecked == true ? TipoDeImpresora.DnpWcm : TipoDeImpresora.Windows;
        // The panels follow the radio button even while loading, so they always match the stored
        // type.
        MostrarTipo(tipo);

        if (_cargando) return;

        // Pasar a WCM sin haberlo configurado todavía no tiene sentido: se queda en Windows hasta que
        // se haya dado de alta.
        if (tipo == TipoDeImpresora.Windows || Actual.DnpWcm.Configurada) Actual.Tipo = tipo;
        PedirGuardado(true);

        if (tipo == TipoDeImpresora.DnpWcm)
        {
            // El estado de la impresora de Windows no es el del WCM.
            TextoEstado.Text = string.Empty;
            MostrarDnp(Actual.DnpWcm);
        }
        else SchedulePrinterCheck();
    }

    private void MostrarTipo(TipoDeImpresora tipo)
    {
        PanelWindows.Visibility = tipo == TipoDeImpresora.Windows ? Visibility.Visible : Visibility.Collapsed;
        PanelDnp.Visibility = tipo == TipoDeImpresora.DnpWcm ? Visibility.Visible : Visibility.Collapsed;

        // La alineación es de las impresoras de Windows; en el WCM no hay nada que tocar.
        var ajustes = tipo == TipoDeImpresora.Windows ? Visibility.Visible : Visibility.Collapsed;
        PanelAlineacion.Visibility = ajustes;
        BotonCentrar.Visibility = ajustes;
        TextoPruebaDeAlineacion.Visibility = ajustes;
    }

    // --- DNP --------------------------------------------------------------------------------

    /// <summary>
    /// Con un WCM ya configurado se enseña su tarjeta y se comprueba; si no, se abre el formulario para
    /// darlo de alta.
    /// </summary>
    private void MostrarDnp(TorvoTec.Core.Modelo.AjustesDnpWcm dnp)
    {
        _editandoDnp = false;

        if (dnp.Configurada) MostrarTarjetaDnp(dnp);
        else AbrirFormularioDnp(dnp, nueva: true);
    }

    private void MostrarTarjetaDnp(TorvoTec.Core.Modelo.AjustesDnpWcm dnp, bool yaComprobada = false)
    {
        TarjetaDnp.Visibility = Visibility.Visible;
        FormularioDnp.Visibility = Visibility.Collapsed;

        // Without a name the card shows "DNP" followed by the model.
        TextoNombreDnp.Text = string.IsNullOrWhiteSpace(dnp.Nombre) ? $"DNP {dnp.Modelo}" : dnp.Nombre;
        PintarDetalleDnp(dnp);

        if (yaComprobada)
        {
            // La prueba del formulario acaba de salir bien: no se vuelve a comprobar.
            _comprobacionDnp++;
            PintarEstadoDnp(EstadoDnp.Conectada);
        }
        else ComprobarDnpAsync(completa: true);
    }

    private void PintarDetalleDnp(TorvoTec.Core.Modelo.AjustesDnpWcm dnp)
    {
        TextoDetalleDnp.Text = Textos.T("Imp_Dnp_Detalle",
            dnp.Modelo, string.Join(" + ", dnp.Papeles()), dnp.Servidor);
    }

    /// <summary>
    /// Abre el formulario con los datos guardados y la dirección del WCM detectada. Guardar solo vale si
    /// la impresora responde; si no, el formulario se queda abierto con el motivo.
    /// </summary>
    private void AbrirFormularioDnp(TorvoTec.Core.Modelo.AjustesDnpWcm dnp, bool nueva)
    {
        // Una comprobación que estaba esperando a la red ya no debe pintar nada.
        _comprobacionDnp++;
        _formularioNuevoDnp = nueva;

        TarjetaDnp.Visibility = Visibility.Collapsed;
        FormularioDnp.Visibility = Visibility.Visible;

        TituloFormularioDnp.Text = Textos.T(nueva ? "Imp_Dnp_Agregar" : "Imp_Dnp_Editar_Titulo");

        CampoNombreDnp.Text = dnp.Nombre ?? string.Empty;
        // A stored model missing from the known list is still offered and stays selected.
        ListaDnpModelo.ItemsSource = ConElGuardado(EnviadorDnpWcm.Modelos, dnp.Modelo);
        ListaDnpModelo.SelectedItem = dnp.Modelo;

        PintarChipsDePapel(dnp.Papeles(), EnviadorDnpWcm.NormalizarFormato(dnp.Formato));

        // Con un usuario o una contraseña distintos de los de fábrica se abre directamente el modo manual.
        string contrasenaGuardada = Secreto.Desproteger(dnp.ContrasenaCifrada);
        // A new printer always opens in factory mode. When editing, manual mode opens if the user
        // isn't the factory one, or a password is stored that differs from the factory one.
        bool manual = !nueva && ((dnp.Usuario ?? "dnpwcm") != "dnpwcm"
                      || (!string.IsNullOrEmpty(contrasenaGuardada) && contrasenaGuardada != "dnp12345"));
        ModoManualDnp.IsChecked = manual;
        ModoFabricaDnp.IsChecked = !manual;
        PanelManualDnp.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        CampoUsuarioDnp.Text = dnp.Usuario ?? "dnpwcm";
        // La contraseña guardada no se enseña; el campo vacío la mantiene.
        CampoDnpContrasena.Clear();
        AyudaContrasenaDnp.Visibility = !nueva && !string.IsNullOrEmpty(contrasenaGuardada) ? Visibility.Visible : Visibility.Collapsed;

        ErrorDnp.Visibility = Visibility.Collapsed;
        BotonCancelarDnp.Visibility = nueva ? Visibility.Collapsed : Visibility.Visible;

        // Detection here is also logged, the same as during saving.
        PintarRedDnp(EnviadorDnpWcm.DetectarIpDelWcm(anotar: true));
    }

    /// <summary>
    /// La lista conocida; lo que ya estaba guardado y no salga en ella se añade igualmente, para no
    /// perderlo.
    /// </summary>
    private static List<string> ConElGuardado(IEnumerable<string> lista, string? guardado)
    {
        var cartas = lista.ToList();
        if (!string.IsNullOrWhiteSpace(guardado) && !cartas.Contains(guardado)) cartas.Add(guardado);
        return cartas;
    }

    /// <summary>
    /// Una casilla por cada formato de papel. El encargado marca los que tiene cargados; siempre queda
    /// marcado al menos uno.
    /// </summary>
    private void PintarChipsDePapel(IReadOnlyCollection<string> elegidos, string principal)
    {
        _principalDnp = principal;
        ChipsDePapelDnp.Children.Clear();

        // Los guardados se pintan aunque ya no estén en la lista de formatos conocidos.
        foreach (string formato in ConElGuardado(EnviadorDnpWcm.Formatos, principal).Concat(elegidos).Distinct())
        {
            var chip = new CheckBox
            {
                Content = FormatosDePapel.Etiqueta(formato),
                Tag = formato,
                Style = (Style)FindResource("ChipDnpMultiple"),
                IsChecked = elegidos.Contains(formato) || (formato == principal && elegidos.Count == 0)
            };

            // Tiene que quedar marcado al menos uno.
            chip.Unchecked += (_, _) =>
            {
                // Unticking the last ticked chip ticks it again.
                if (!ChipsDePapelDnp.Children.OfType<CheckBox>().Any(c => c.IsChecked == true)) chip.IsChecked = true;
            };

            ChipsDePapelDnp.Children.Add(chip);
        }
    }

    private List<string> PapelesElegidos() =>
        ChipsDePapelDnp.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
            .Select(c => (string)c.Tag).ToList();

    /// <summary>El formato principal si sigue marcado; si no, el primero de los marcados.</summary>
    private string PapelElegido()
    {
        var elegidos = PapelesElegidos();
        // The "4x6" fallback applies only if no chip is ticked.
        return elegidos.Contains(_principalDnp) ? _principalDnp : elegidos.FirstOrDefault() ?? "4x6";
    }

    private void PintarRedDnp(string? ip)
    {
        _ipDnp = ip;
        TextoRedDnp.Text = ip is null
            ? Textos.T("Imp_Dnp_Sin_Red")
            : Textos.T("Imp_Dnp_Direccion_Auto", ip);
        IconoRedDnp.Kind = ip is null ? Material.Icons.MaterialIconKind.WifiOff : Material.Icons.MaterialIconKind.Wifi;
        IconoRedDnp.SetResourceReference(Control.ForegroundProperty, ip is null ? "PincelAviso" : "PincelTextoTenue");
    }

    private void AlCambiarModoDnp(object sender, RoutedEventArgs e)
    {
        PanelManualDnp.Visibility = ModoManualDnp.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MostrarErrorDnp(string texto)
    {
        ErrorDnp.Text = texto;
        ErrorDnp.Visibility = Visibility.Visible;
    }

    private async void AlGuardarDnp(object sender, RoutedEventArgs e)
    {
        ErrorDnp.Visibility = Visibility.Collapsed;

        // El nombre es obligatorio; la IP se detecta sola.
        string nombre = CampoNombreDnp.Text.Trim();
        if (nombre.Length == 0)
        {
            MostrarErrorDnp(Textos.T("Imp_Dnp_Nombre_Vacio"));
            CampoNombreDnp.Focus();
            return;
        }

        bool manual = ModoManualDnp.IsChecked == true;

        // Se guarda en la impresora de la pestaña en que se empezó, aunque mientras tanto se cambie de pestaña.
        var destino = Actual;
        var dnp = destino.DnpWcm;

        string contrasena;
        // Password rule: factory mode uses the factory password; manual mode uses the typed one;
        // if that is empty while editing, the stored one; otherwise the save stops with an error.
        if (!manual) contrasena = "dnp12345";
        else if (CampoDnpContrasena.Password.Length > 0) contrasena = CampoDnpContrasena.Password;
        else if (_editandoDnp && Secreto.Desproteger(dnp.ContrasenaCifrada) is { Length: > 0 } guardada)
            contrasena = guardada;   // la misma que ya estaba guardada
        else
        {
            MostrarErrorDnp(Textos.T("Imp_Dnp_Contrasena_Vacia"));
            CampoDnpContrasena.Focus();
            return;
        }

        // The address is detected again on every save and is never typed by hand. With no detected
        // address the save stops before any test.
        string? ip = EnviadorDnpWcm.DetectarIpDelWcm(anotar: true);
        PintarRedDnp(ip);
        if (ip is null)
        {
            MostrarErrorDnp(Textos.T("Imp_SinRedDelWcm"));
            return;
        }

        var candidata = new TorvoTec.Core.Modelo.AjustesDnpWcm
        {
            Nombre = nombre,
            Servidor = ip,
            Puerto = dnp.Puerto,
            Usuario = (manual && !string.IsNullOrWhiteSpace(CampoUsuarioDnp.Text)) ? CampoUsuarioDnp.Text.Trim() : "dnpwcm",
            Modelo = ListaDnpModelo.SelectedItem as string ?? "QW410",
            Formato = PapelElegido(),
            FormatosCargados = PapelesElegidos()
        };

        Guardando(true);
        try
        {
            ResultadoDePrueba prueba = await new EnviadorDnpWcm().ProbarAsync(candidata, contrasena);

            if (!prueba.Correcto)
            {
                // Se queda abierto, con los datos como los escribió, y se le dice por qué.
                MostrarErrorDnp(prueba.Motivo!);

                // Si en modo fábrica se rechaza la contraseña, el WCM tiene otra: se abre el modo manual
                // para escribirla.
                if (prueba.ContrasenaRechazada && !manual)
                {
                    ModoManualDnp.IsChecked = true;
                    PanelManualDnp.Visibility = Visibility.Visible;
                }
                return;
            }

            // La prueba ha salido bien: se guardan la contraseña cifrada y la huella del servidor.
            candidata.ContrasenaCifrada = Secreto.Proteger(contrasena);
            candidata.HuellaDelServidor = prueba.Huella;
            RegistroEnDisco.Anotar("impresora",
                $"WCM: guardada por el operador ({candidata.Servidor}, {candidata.Modelo}, {candidata.Formato}) tras una prueba correcta.");
            // The whole settings object is replaced, so fields typed into the form but never
            // tested can't end up saved.
            destino.DnpWcm = candidata;
            destino.Tipo = TipoDeImpresora.DnpWcm;
            PedirGuardado(true);

            _editandoDnp = false;
            // Passing yaComprobada skips a second test and cancels any check still running.
            MostrarTarjetaDnp(candidata, yaComprobada: true);
        }
        finally { Guardando(false); }
    }

    private void Guardando(bool guardando)
    {
        _guardandoDnp = guardando;
        BotonGuardarDnp.IsEnabled = !guardando;
        IconoGuardarDnp.Kind = guardando ? Material.Icons.MaterialIconKind.ProgressClock : Material.Icons.MaterialIconKind.LanConnect;
        TextoGuardarDnp.Text = Textos.T(guardando ? "Imp_Probando" : "Imp_Dnp_Guardar");

        foreach (UIElement campo in new UIElement[] { CampoNombreDnp, ListaDnpModelo, ChipsDePapelDnp, ModoFabricaDnp, ModoManualDnp, PanelManualDnp, BotonCancelarDnp, PestanaPrincipal, PestanaSecundaria })
            campo.IsEnabled = !guardando;
    }

    private void AlEditarDnp(object sender, RoutedEventArgs e)
    {
        _editandoDnp = true;
        AbrirFormularioDnp(Actual.DnpWcm, nueva: false);
    }

    private void AlCancelarDnp(object sender, RoutedEventArgs e) => MostrarDnp(Actual.DnpWcm);

    private async void AlQuitarDnp(object sender, RoutedEventArgs e)
    {
        if (!await DialogoTexto.ConfirmarAsync(this, Textos.T("Imp_Dnp_Quitar"), Textos.T("Imp_Dnp_Quitar_Pregunta"), null, null, true)) return;

        RegistroEnDisco.Anotar("impresora", "WCM: impresora quitada por el operador.");
        // Removing the printer resets it to blank settings and switches back to Windows, then
        // shows the empty form.
        Actual.DnpWcm = new TorvoTec.Core.Modelo.AjustesDnpWcm();
        Actual.Tipo = TipoDeImpresora.Windows;
        PedirGuardado(true);
        MostrarDnp(Actual.DnpWcm);
    }

    private void AlReintentarDnp(object sender, RoutedEventArgs e) => ComprobarDnpAsync(completa: true);

    // --- Vigilancia en silencio ---------------------------------------------------------------

    private void ArrancarVigilanciaDnp()
    {
        _vigilanciaDnp ??= new DispatcherTimer { Interval = IntervaloDeVigilanciaDnp };
        // Loaded fires every time the view re-enters the tree. Removing the handler first keeps it
        // attached exactly once to the single timer.
        _vigilanciaDnp.Tick -= AlVigilarDnp;
        _vigilanciaDnp.Tick += AlVigilarDnp;
        _vigilanciaDnp.Start();
    }

    /// <summary>
    /// The timer event needs async void; every step after the await runs back on the UI thread.
    /// </summary>
    private async void AlVigilarDnp(object? sender, EventArgs e) => await ComprobarDnpAsync(completa: false);

    /// <summary>
    /// Comprueba el WCM y pinta el resultado. La prueba completa se hace al pedirla y de cuando en cuando;
    /// si no, basta con ver que el servidor contesta. Si no responde en su dirección, se busca otra vez
    /// en la red por si ha cambiado de IP, y si la nueva pasa la prueba se guarda.
    /// </summary>
    private async Task ComprobarDnpAsync(bool completa)
    {
        var dnp = Actual.DnpWcm;
        // The timer keeps ticking on any tab. This returns early unless the tab's printer is a
        // configured WCM and its card, not the form, is on screen.
        if (Actual.Tipo != TipoDeImpresora.DnpWcm || !dnp.Configurada
            || TarjetaDnp.Visibility != Visibility.Visible) return;

        // Si mientras tanto se lanza otra comprobación, esta ya no pinta nada.
        int esta = ++_comprobacionDnp;
        // Only requested checks show "checking"; periodic ones keep the last status on screen so
        // it doesn't flicker every 15 s.
        if (completa) PintarEstadoDnp(EstadoDnp.Comprobando);

        var enviador = new EnviadorDnpWcm();
        string? contrasena = Secreto.Desproteger(dnp.ContrasenaCifrada);

        string? motivo = null;

        bool correcto;

        // The first periodic tick always runs the full test, because the timestamp starts at
        // DateTime.MinValue. After that, ticks are 15 s apart and a full test needs more than 2
        // min, so roughly one tick in eight or nine does the full test and the rest only ping.
        if (completa || DateTime.UtcNow - _ultimaPruebaCompleta > IntervaloDeLaPruebaCompleta)
        {
            var prueba = await enviador.ProbarAsync(dnp, contrasena);
            _ultimaPruebaCompleta = DateTime.UtcNow;
            correcto = prueba.Correcto;
            if (!correcto) motivo = prueba.Motivo;
        }
        else
        {
            correcto = await enviador.RespondeAsync(dnp);
            if (!correcto) motivo = Textos.T("Imp_Dnp_Sin_Respuesta", dnp.Servidor);
        }

        // Si no ha respondido, puede que su IP haya cambiado.
        if (!correcto)
        {
            // Periodic checks pass anotar: false, so the repeated IP detection isn't written to
            // the log on every tick.
            string? ipNueva = EnviadorDnpWcm.DetectarIpDelWcm(anotar: false);
            if (ipNueva is not null && ipNueva != dnp.Servidor)
            {
                // Es la misma máquina: se copian todos sus datos, huella incluida, con la dirección nueva.
                var candidata = new AjustesDnpWcm { Nombre = dnp.Nombre, Servidor = ipNueva, Puerto = dnp.Puerto,
                    Usuario = dnp.Usuario, ContrasenaCifrada = dnp.ContrasenaCifrada, Modelo = dnp.Modelo, Formato = dnp.Formato,
                    FormatosCargados = dnp.FormatosCargados.ToList(),
                    HuellaDelServidor = dnp.HuellaDelServidor };
                var probada = await enviador.ProbarAsync(candidata, contrasena);
                // Solo si esta comprobación sigue siendo la vigente.
                if (probada.Correcto && esta == _comprobacionDnp)
                {
                    RegistroEnDisco.Anotar("impresora", $"WCM: la dirección cambió de {dnp.Servidor} a {ipNueva}; se guarda la nueva.");
                    // The stored settings object is changed in place. Whatever holds a reference
                    // to this printer's settings sees the new server without a reload.
                    dnp.Servidor = ipNueva;
                    PedirGuardado(true);
                    PintarDetalleDnp(dnp);
                    correcto = true;
                    motivo = null;
                }
            }
        }

        if (esta != _comprobacionDnp) return;

        PintarEstadoDnp(correcto ? EstadoDnp.Conectada : EstadoDnp.SinConexion, motivo);
    }

    private void PintarEstadoDnp(EstadoDnp estado, string? motivo = null)
    {
        _estadoDnp = estado;
        _motivoDnp = motivo;

        (MaterialIconKind icono, string pincel, string texto) = estado switch
        {
            EstadoDnp.Conectada   => (MaterialIconKind.CheckCircle,        "PincelExito",      Textos.T("Imp_Dnp_Conectada")),
            EstadoDnp.SinConexion => (MaterialIconKind.AlertCircleOutline, "PincelError",      Textos.T("Imp_Dnp_Sin_Conexion")),
            _                     => (MaterialIconKind.ProgressClock,      "PincelTextoTenue", Textos.T("Imp_Dnp_Comprobando")),
        };

        IconoEstadoDnp.Kind = icono;
        IconoEstadoDnp.SetResourceReference(Control.ForegroundProperty, pincel);
        TextoEstadoDnp.Text = texto;
        TextoEstadoDnp.SetResourceReference(TextBlock.ForegroundProperty, pincel);
        PastillaEstadoDnp.SetResourceReference(Border.BorderBrushProperty, pincel);

        // While connected, the line under the status shows the fixed connected note instead of a
        // reason.
        MotivoDnp.Text = estado == EstadoDnp.Conectada ? Textos.T("Imp_Dnp_Bloqueado") : (motivo ?? string.Empty);
        MotivoDnp.Visibility = string.IsNullOrEmpty(MotivoDnp.Text) ? Visibility.Collapsed : Visibility.Visible;
        MotivoDnp.SetResourceReference(TextBlock.ForegroundProperty, estado == EstadoDnp.SinConexion ? "PincelError" : "PincelTextoTenue");

        // Reintentar solo se ofrece cuando ha fallado.
        BotonReintentarDnp.Visibility = estado == EstadoDnp.SinConexion ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Los consejos para cuando el WCM no conecta.</summary>
    private static IReadOnlyList<ConsejoDnp> ConsejosDeConexion() =>
    [
        new(Material.Icons.MaterialIconKind.Wifi, Textos.T("Imp_Dnp_Consejo_Wifi")),
        new(Material.Icons.MaterialIconKind.Power, Textos.T("Imp_Dnp_Consejo_Encendida")),
        new(Material.Icons.MaterialIconKind.Router, Textos.T("Imp_Dnp_Consejo_Ip")),
        new(Material.Icons.MaterialIconKind.Lock, Textos.T("Imp_Dnp_Consejo_Contrasena", "dnp12345")),
        new(Material.Icons.MaterialIconKind.Chip, Textos.T("Imp_Dnp_Consejo_Modelo"))
    ];

    public sealed record ConsejoDnp(Material.Icons.MaterialIconKind Icono, string Texto);

    private enum EstadoDnp { Comprobando, Conectada, SinConexion }

    private void AlAbrirConsejosDnp(object sender, RoutedEventArgs e)
    {
        // Se cargan al abrir, para que salgan en el idioma del momento.
        ListaDeConsejosDnp.ItemsSource ??= ConsejosDeConexion();
        ConsejosDnp.IsOpen = !ConsejosDnp.IsOpen;
    }

    private void AlCerrarConsejosDnp(object sender, RoutedEventArgs e) => ConsejosDnp.IsOpen = false;

    private async void AlActualizarImpresoras(object sender, RoutedEventArgs e)
    {
        await LoadInstalledPrintersAsync();
        MostrarImpresoraActual();
        // Quien acaba de enchufar una impresora busca también el aviso de su controlador.
        await MostrarLasSinControladorAsync();
    }

    /// <summary>
    /// Busca, fuera del hilo de la vista, las impresoras enchufadas que no tienen controlador y pinta un
    /// aviso por cada una, con el enlace de descarga si se conoce.
    /// </summary>
    private async Task MostrarLasSinControladorAsync()
    {
        IReadOnlyList<TorvoTec.Printing.ImpresoraSinControlador> aparecidas =
            await Task.Run(TorvoTec.Printing.ImpresorasSinControlador.Buscar);

        SinControlador.Children.Clear();
        foreach (var impresora in aparecidas)
        {
            var caja = new StackPanel();
            caja.Children.Add(new TextBlock
            {
                Text = Textos.T("Imp_SinControlador", impresora.Marca),
                TextWrapping = TextWrapping.Wrap
            });
            string? web = impresora.Web;
            if (web is not null)
            {
                var enlace = new Button
                {
                    Content = Textos.T("Imp_DescargarControlador", impresora.Marca),
                    Style = (Style)FindResource("BotonSecundario"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 10, 0, 0)
                };
                enlace.Click += (_, _) => AbrirEnWindows.Abrir(web);
                caja.Children.Add(enlace);
            }

            SinControlador.Children.Add(new Border
            {
                Style = (Style)FindResource("Aviso"),
                Margin = new Thickness(0, 12, 0, 0),
                Child = caja
            });
        }
    }

    private void AlConfigurarEnWindows(object sender, RoutedEventArgs e)
    {
        // Los ajustes del driver son de una impresora concreta: hay que elegirla antes.
        string? nombre = Actual.Nombre;
        if (string.IsNullOrWhiteSpace(nombre))
        {
            Alertas.Aviso(Textos.T("Vis_ElijaAntesImpresora"), Textos.T("Vis_ConfigurarImpresora"));
            return;
        }

        try
        {
            // A null result means the operator closed the dialog without accepting, and nothing is
            // stored.
            string? nueva = AjustesDelDriver.Configurar(new WindowInteropHelper(Window.GetWindow(this)!).Handle, nombre, Actual.AjustesDelDriver);
            if (nueva is null) return;

            Actual.AjustesDelDriver = nueva;
            PedirGuardado(true);  // una configuración del driver se guarda en cuanto se acepta
            MostrarAjustesDelDriver();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Los ajustes que ya estaban guardados siguen como estaban.
            Alertas.Error(Textos.T("Vis_NoSePudieronAbrirPropiedades", ex.Message), Textos.T("Vis_ConfigurarImpresora"));
        }
    }

    /// <summary>Pinta la tarjeta de los ajustes del driver de la impresora de la pestaña.</summary>
    private void MostrarAjustesDelDriver()
    {
        string? resumen = AjustesDelDriver.Describir(Actual.AjustesDelDriver);
        TextoDriver.Text = resumen is null ? Textos.T("Vis_SinAjustesPropios") : Textos.T("Vis_AjustesDelDriverGuardados", resumen);
        TextoDriver.SetResourceReference(TextBlock.ForegroundProperty, resumen is null ? "PincelTextoTenue" : "PincelExito");

        BotonHojaDeCorte.Visibility = Actual.Tipo == TipoDeImpresora.Windows ? Visibility.Visible : Visibility.Collapsed;
        SchedulePrinterCheck();
    }

    /// <summary>Lo leído de la impresora en la última comprobación: su estado y su papel.</summary>
    private sealed record PrinterReading(string Status, MedidaDePapel? Paper);

    /// <summary>
    /// Pinta el resumen y los avisos de la plantilla del evento con el papel conocido de la impresora, y
    /// debajo los de las demás plantillas que tendrían algún problema con ella.
    /// </summary>
    private void PintarLaCoherencia(MedidaDePapel? papel)
    {
        try
        {
            // Each source is read once and cached. A null template is asked for again on the next
            // paint.
            _plantillaLeida ??= _plantilla?.Invoke();
            var plantilla = _plantillaLeida;
            var impresora = Actual;

            // Una impresora sin configurar no tiene nada contra lo que comparar.
            if (!impresora.Configurada) { TarjetaCoherencia.Visibility = Visibility.Collapsed; return; }
            TarjetaCoherencia.Visibility = Visibility.Visible;

            InterruptorVarias.IsChecked = impresora.SeveralPerSheet;

            ListaDeAvisos.Children.Clear();

            if (plantilla is null)
            {
                TextoDelPlan.Text = Textos.T("Imp_Coherencia_SinEvento");
                TextoDelPlan.SetResourceReference(TextBlock.ForegroundProperty, "PincelTextoTenue");
                return;
            }

            var plan = CompatibilidadDeImpresion.Evaluar(plantilla, impresora, papel);
            TextoDelPlan.Text = TextosDelNucleo.T("NImp_Compat_Resumen", plan.Diseno.Nombre,
                plan.Papel?.Nombre ?? TextosDelNucleo.T("NImp_Compat_PapelSinComprobar"),
                plan.Tiras > 1 ? TextosDelNucleo.T("NImp_Compat_SalidaVarias", plan.Tiras) : TextosDelNucleo.T("NImp_Compat_SalidaSencilla"));
            TextoDelPlan.SetResourceReference(TextBlock.ForegroundProperty, plan.SinErrores ? "PincelTexto" : "PincelError");

            foreach (var aviso in plan.Avisos)
                ListaDeAvisos.Children.Add(FilaDeAviso(aviso, plantilla));

            // Las demás plantillas de la biblioteca, solo las que tienen algún aviso que no sea informativo.
            _otrasLeidas ??= _otras?.Invoke() ?? [];
            // The active template is skipped by Id so its warnings aren't listed twice.
            foreach (var otra in _otrasLeidas.Where(o => o.Id != plantilla.Id))
            {
                var aprietos = CompatibilidadDeImpresion.Evaluar(otra, impresora, papel).Avisos
                    .Where(a => a.Gravedad != GravedadDelAviso.Informacion).ToList();
                if (aprietos.Count == 0) continue;

                ListaDeAvisos.Children.Add(new TextBlock
                {
                    Text = Textos.T("Imp_Coherencia_OtraPlantilla", otra.Nombre),
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 4)
                });
                foreach (var aviso in aprietos)
                    ListaDeAvisos.Children.Add(FilaDeAviso(aviso, otra));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                                      or System.ComponentModel.Win32Exception or System.Runtime.InteropServices.ExternalException)
        {
            // Si la comprobación falla, se anota y la tarjeta se esconde.
            RegistroEnDisco.Anotar("impresora", "No se pudo comprobar el papel: " + ex.Message);
            TarjetaCoherencia.Visibility = Visibility.Collapsed;
        }
    }

    private void AlAlternarVarias(object sender, RoutedEventArgs e)
    {
        Actual.SeveralPerSheet = InterruptorVarias.IsChecked == true;
        // The last reading is reused only if it belongs to this printer. Otherwise the check
        // queued by PedirGuardado repaints.
        if (ReferenceEquals(_lastReadPrinter, Actual))
            PintarLaCoherencia(_lastReading?.Paper);
        PedirGuardado(true);
    }

    /// <summary>Una fila de aviso: el icono de su gravedad, el texto y, si tiene arreglo, el botón que lo aplica.</summary>
    private UIElement FilaDeAviso(AvisoDeImpresion aviso, Plantilla plantilla)
    {
        var fila = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        (MaterialIconKind icono, string pincel) = aviso.Gravedad switch
        {
            GravedadDelAviso.Error => (MaterialIconKind.AlertCircle, "PincelError"),
            GravedadDelAviso.Aviso => (MaterialIconKind.AlertOutline, "PincelAviso"),
            _                      => (MaterialIconKind.InformationOutline, "PincelTextoTenue")
        };
        var icon = new Material.Icons.WPF.MaterialIcon { Kind = icono, Width = 18, Height = 18, Margin = new Thickness(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        icon.SetResourceReference(Control.ForegroundProperty, pincel);
        fila.Children.Add(icon);

        var texto = new StackPanel();
        Grid.SetColumn(texto, 1);
        texto.Children.Add(new TextBlock
        {
            Text = TextosDelNucleo.T(aviso.Clave, FormatosDePapel.EnLaUnidad(aviso.Valores)),
            TextWrapping = TextWrapping.Wrap
        });

        if (aviso.Arreglo != ArregloDeImpresion.Ninguno)
        {
            var boton = new Button
            {
                Content = Textos.T(aviso.Arreglo == ArregloDeImpresion.ActivarTiraDoble ? "Imp_Arreglo_ActivarTiraDoble" : "Imp_Arreglo_PapelDelDiseno"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0)
            };
            boton.SetResourceReference(StyleProperty, "BotonSecundario");
            boton.Click += (_, _) => Arreglar(aviso.Arreglo, plantilla);
            texto.Children.Add(boton);
        }

        fila.Children.Add(texto);
        return fila;
    }

    private void Arreglar(ArregloDeImpresion arreglo, Plantilla plantilla)
    {
        switch (arreglo)
        {
            case ArregloDeImpresion.ActivarTiraDoble:
                Actual.SeveralPerSheet = true;
                PedirGuardado(true);
                break;

            case ArregloDeImpresion.ElegirPapelDelWcm:
                // El papel del diseño pasa a ser el principal del WCM y se marca entre los cargados.
                string formato = CompatibilidadDeImpresion.Diseno(plantilla).Nombre;
                // The fix applies only to a WCM and only to a format the sender knows; otherwise
                // nothing changes.
                if (Actual.Tipo != TipoDeImpresora.DnpWcm || !EnviadorDnpWcm.Formatos.Contains(formato)) return;
                Actual.DnpWcm.Formato = formato;
                if (!Actual.DnpWcm.FormatosCargados.Contains(formato)) Actual.DnpWcm.FormatosCargados.Add(formato);
                // Reloading the tab repaints the paper chips with the new main format.
                MostrarImpresoraActual();
                PedirGuardado(true);
                break;
        }

        // Every fix queues a check so the warnings repaint with the new settings.
        SchedulePrinterCheck();
    }

    private void GuardarAlineacion()
    {
        if (_cargando) return;
        // The casts drop the fractional part of the slider values.
        Actual.Escala = (int)Escala.Valor;
        Actual.PosicionHorizontal = (int)PosicionHorizontal.Valor;
        Actual.PosicionVertical = (int)PosicionVertical.Valor;
        PedirGuardado();
    }

    private void AlCentrar(object sender, RoutedEventArgs e)
    {
        // Each assignment raises ValorCambiado, which saves through the deferred timer.
        Escala.Valor = 100;
        PosicionHorizontal.Valor = 0;
        PosicionVertical.Valor = 0;
    }

    private async void AlImprimirPaginaDePrueba(object sender, RoutedEventArgs e)
        => await ImprimirPruebaAsync(hojaDeCorte: false);

    private async void AlImprimirHojaDeCorte(object sender, RoutedEventArgs e)
        => await ImprimirPruebaAsync(hojaDeCorte: true);

    /// <summary>
    /// La página de prueba y la hoja de corte se mandan por el mismo camino y comparten el estado de
    /// los botones mientras se envían.
    /// </summary>
    private async Task ImprimirPruebaAsync(bool hojaDeCorte)
    {
        // A second click while a test is being sent is ignored.
        if (_imprimiendoPrueba) return;

        var impresora = Actual;

        // Sin WCM configurado no hay a dónde mandarla.
        if (impresora.Tipo == TipoDeImpresora.DnpWcm && !impresora.DnpWcm.Configurada)
        {
            Alertas.Aviso(Textos.T("Imp_Prueba_Sin_Wcm"), Textos.T("Imp_Prueba_Sin_Impresora"));
            return;
        }

        if (impresora.Tipo == TipoDeImpresora.Windows)
        {
            if (string.IsNullOrWhiteSpace(impresora.Nombre))
            {
                Alertas.Aviso(Textos.T("Imp_Prueba_Sin_Elegir"), Textos.T("Imp_Prueba_Sin_Impresora"));
                return;
            }
            // Una impresora que Windows no tiene instalada se avisa antes de intentarlo.
            if (_installed is not null && !_installed.Contains(impresora.Nombre))
            {
                Alertas.Aviso(Textos.T("Imp_Prueba_No_Instalada", impresora.Nombre), Textos.T("Imp_Prueba_Sin_Impresora"));
                return;
            }
        }

        _imprimiendoPrueba = true;
        string tituloDelAviso = Textos.T(hojaDeCorte ? "Imp_HojaDeCorte_Titulo" : "Vis_PaginaDePrueba");
        // Los dos botones se apagan mientras se envía.
        BotonPaginaDePrueba.IsEnabled = false;
        BotonHojaDeCorte.IsEnabled = false;
        IconoPaginaDePrueba.Kind = Material.Icons.MaterialIconKind.ProgressClock;
        TextoPaginaDePrueba.Text = Textos.T("Imp_Prueba_Enviando");

        try
        {
            // Fixed file names in the temp folder: each test overwrites the previous file.
            string ruta = Path.Combine(Path.GetTempPath(), "TorvoTec", hojaDeCorte ? "hoja_de_corte.jpg" : "pagina_de_prueba.jpg");
            bool rotar = _impresion.RotarParaEncajar;
            string titulo = Textos.T(hojaDeCorte ? "Imp_HojaDeCorte_Titulo" : "Ui_Alineacion_De_La_Impresora");

            ResultadoDeEnvio resultado = await Task.Run(() =>
            {
                // Las medidas salen del papel de la impresora.
                MedidaDePapel? papel = ImpresionDirecta.PaperOf(impresora);
                // The second argument is true only for the alignment page on a Windows printer.
                var (ancho, alto) = PaginaDePrueba.Medidas(papel, !hojaDeCorte && impresora.Tipo != TipoDeImpresora.DnpWcm);
                if (hojaDeCorte) PaginaDePrueba.GenerarHojaDeCorteYGuardar(ancho, alto, ruta, titulo);
                else PaginaDePrueba.GenerarYGuardar(ancho, alto, ruta, titulo + " · " + FormatosDePapel.Etiqueta(papel?.Nombre ?? "4x6"));
                // The service is built for this one test, prints a single copy, and runs on the
                // worker thread with the page generation.
                return new ServicioDeImpresion(Secreto.Desproteger, null).Imprimir(ruta, impresora, 1, rotar, null);
            });

            if (resultado.Correcto)
                Alertas.Exito(Textos.T(hojaDeCorte ? "Imp_HojaDeCorte_Enviada" : "Imp_Prueba_Enviada"), tituloDelAviso);
            else
                Alertas.Error(Textos.T("Vis_NoSePudoImprimir", resultado.Error!), tituloDelAviso);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            RegistroEnDisco.Anotar("impresora", "La página de prueba no se pudo preparar: " + ex.Message);
            Alertas.Error(Textos.T("Vis_NoSePudoImprimir", ex.Message), tituloDelAviso);
        }
        finally
        {
            _imprimiendoPrueba = false;
            BotonPaginaDePrueba.IsEnabled = true;
            BotonHojaDeCorte.IsEnabled = true;
            IconoPaginaDePrueba.Kind = Material.Icons.MaterialIconKind.PrinterOutline;
            TextoPaginaDePrueba.Text = Textos.T("Ui_Imprimir_Pagina_De_Prueba");
        }
    }

    /// <summary>
    /// Sin impresión automática y sin botón de imprimir, el invitado no tiene forma de imprimir: se
    /// avisa, sin prohibirlo.
    /// </summary>
    private void AvisarSiElInvitadoNoPuedeImprimir()
    {
        if (InterruptorAutomatico.IsChecked != true && !_impresion.MostrarBotonImprimir)
            Alertas.Aviso(Textos.T("Imp_SinFormaDeImprimir"), null);
    }

    /// <summary>
    /// Al salir de un campo, el tope por sesión no puede superar el del evento: se recorta y los dos
    /// campos vuelven a mostrar las cifras que valen.
    /// </summary>
    private void RestaurarLosTopes()
    {
        // Example: an event cap of 50 and a session cap of 80 leave the session cap at 50.
        if (_impresion.MaximoPorSesion > _impresion.MaximoPorEvento)
            _impresion.MaximoPorSesion = _impresion.MaximoPorEvento;

        bool cargaba = _cargando;
        _cargando = true;
        // Writing the fields raises TextChanged, which Guardar ignores while _cargando is set.
        CampoPorEvento.Text = _impresion.MaximoPorEvento.ToString();
        CampoPorSesion.Text = _impresion.MaximoPorSesion.ToString();
        _cargando = cargaba;
        PedirGuardado();
    }

    private void Guardar()
    {
        if (_cargando) return;

        _impresion.ImprimirAutomaticamente = InterruptorAutomatico.IsChecked == true;
        _impresion.RotarParaEncajar = true;
        _impresion.LimitarImpresiones = InterruptorLimitar.IsChecked == true;

        // Non-numeric text, 0 or negative values leave the previous cap unchanged; "abc" or "0"
        // keeps what was there.
        if (int.TryParse(EntradaNumerica.Normalizar(CampoPorEvento.Text), out int porEvento) && porEvento > 0)
            _impresion.MaximoPorEvento = porEvento;

        if (int.TryParse(EntradaNumerica.Normalizar(CampoPorSesion.Text), out int porSesion) && porSesion > 0)
            _impresion.MaximoPorSesion = porSesion;

        // El tope por sesión no puede superar el del evento.
        if (_impresion.MaximoPorSesion > _impresion.MaximoPorEvento)
            _impresion.MaximoPorSesion = _impresion.MaximoPorEvento;

        PedirGuardado();
    }
}
