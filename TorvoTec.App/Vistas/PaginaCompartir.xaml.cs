using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Material.Icons;
using Material.Icons.WPF;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.RedLocal;
using TorvoTec.Storage;

namespace TorvoTec.App.Vistas
{
    /// <summary>
    /// Página de "Compartir": los QR de la sesión, de la galería y del mando por la red local. Elige la
    /// red por la que se entra desde otro aparato, comprueba que es alcanzable, guarda el puerto y la
    /// clave del WiFi, y deja probarlo desde un móvil.
    /// </summary>
    public partial class PaginaCompartir : UserControl
    {
        private readonly ConfiguracionCompartir _compartir;
        private readonly Func<ServidorDeRedLocal?> _servidor;
        private readonly Func<Task<string?>> _aplicar;
        private readonly Func<string?> _ipDeLaImpresora;
        private readonly Func<string?> _idDelEvento;
        private readonly Action<bool> _mantenerEncendido;
        private readonly Func<string?> _ultimaSesion;
        private readonly Action? _guardarEvento;

        private bool _cargando = true;
        private bool _comprobando;

        public PaginaCompartir(ConfiguracionCompartir compartir, Func<ServidorDeRedLocal?>? servidor = null,
                               Func<Task<string?>>? aplicar = null, Func<string?>? ipDeLaImpresora = null,
                               Action? guardarEvento = null, Func<string?>? idDelEvento = null,
                               Action<bool>? mantenerEncendido = null, Func<string?>? ultimaSesion = null)
        {
            InitializeComponent();
            _compartir = compartir;
            // Missing callbacks become no-ops returning null, so the rest of the class calls them
            // without checks. _guardarEvento is the exception and is invoked with ?.
            _servidor = servidor ?? (() => null);
            _aplicar = aplicar ?? (() => Task.FromResult<string?>(null));
            _ipDeLaImpresora = ipDeLaImpresora ?? (() => null);
            _idDelEvento = idDelEvento ?? (() => null);
            _mantenerEncendido = mantenerEncendido ?? (_ => { });
            _ultimaSesion = ultimaSesion ?? (() => null);
            _guardarEvento = guardarEvento;

            // Los interruptores y los datos se ponen ANTES de suscribirse a ningún evento: si no, poner
            // IsChecked por código dispararía el aplicar y comprobaría la red al abrir la página.
            InterruptorQrLocal.IsChecked = compartir.QrLocal;
            InterruptorGaleria.IsChecked = compartir.GaleriaWifi;
            InterruptorMando.IsChecked = compartir.MandoMovil;
            // If there is no stored key, or it cannot be decrypted, the field starts empty.
            CampoClaveWifi.Password = Secreto.Desproteger(compartir.ContrasenaDelWifiCifrada) ?? string.Empty;
            CampoPuerto.Text = App.Ajustes.RedLocal.Puerto.ToString();
            _cargando = false;

            Suscribir();
            // This uses the constructor argument, not the factory. A factory passed in that
            // returns null still leaves the card visible.
            TarjetaQrLocal.Visibility = servidor is null ? Visibility.Collapsed : Visibility.Visible;

            Loaded += async (_, _) => await AlAbrirAsync();
            Unloaded += AlCerrar;
        }

        // ---------------------------------------------------- al abrir y al cerrar

        private void Suscribir()
        {
            InterruptorQrLocal.Click += async (_, _) =>
                await AlPulsarUnInterruptorAsync(InterruptorQrLocal, b => _compartir.QrLocal = b, TextoAvisoQrLocal, AvisoQrLocal);
            InterruptorGaleria.Click += async (_, _) =>
                await AlPulsarUnInterruptorAsync(InterruptorGaleria, b => _compartir.GaleriaWifi = b, TextoGaleria, null);
            InterruptorMando.Click += async (_, _) =>
                await AlPulsarUnInterruptorAsync(InterruptorMando, b => _compartir.MandoMovil = b, TextoMando, null);
            CampoClaveWifi.PasswordChanged += (_, _) => GuardarLaClaveDelWifi();
            CampoPuerto.LostFocus += async (_, _) => await GuardarElPuertoAsync();
            CampoPuerto.KeyDown += async (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                e.Handled = true;
                await GuardarElPuertoAsync();
            };
        }

        private ComprobacionDeRedLocal? NuevaComprobacion()
        {
            var servidor = _servidor();
            // A new check object is built on each call so it uses the current server from the
            // factory.
            return servidor is null ? null : new ComprobacionDeRedLocal(servidor, ipDeLaImpresora: _ipDeLaImpresora);
        }

        private async Task AlAbrirAsync()
        {
            var servidor = _servidor();
            if (servidor is null)
            {
                RegistroEnDisco.Anotar("red-local", "Compartir: la ventana no tiene servidor de red local.");
                return;
            }

            // -= antes de +=: si la misma página se abre dos veces sin cerrarse, no queremos contar cada
            // prueba dos veces.
            servidor.PruebaRecibida -= AlRecibirLaPrueba;
            servidor.PruebaRecibida += AlRecibirLaPrueba;
            servidor.EstadoCambiado -= AlCambiarElServidor;
            servidor.EstadoCambiado += AlCambiarElServidor;
            PintarLaPrueba();

            RellenarLasRedes();
            OpcionesQrLocal.Visibility = Visibility.Visible;
            PintarLosEnlaces();

            // La red sólo se comprueba al abrirla, al pulsar "Comprobar" o al tocar un interruptor; al
            // abrirla, sólo si alguno de los tres QR está encendido.
            if (_compartir.QrLocal || _compartir.GaleriaWifi || _compartir.MandoMovil)
                await ComprobarAsync(mostrarSiempre: true);
        }

        // ------------------------------------------------------------- las redes

        /// <summary>
        /// El estado del servidor ha cambiado: se repintan los enlaces en el hilo de la página.
        /// </summary>
        private void AlCambiarElServidor(object? remitente, EventArgs e) =>
            Dispatcher.BeginInvoke(PintarLosEnlaces);

        private void RellenarLasRedes()
        {
            var comprobacion = NuevaComprobacion();
            if (comprobacion is null)
                return;
            var preferida = App.Ajustes.RedLocal.DireccionPreferida;
            var opciones = comprobacion.Opciones(preferida);
            RegistroEnDisco.Anotar("red-local", $"Compartir: {opciones.Count} red(es) para elegir.");
            // Raised around the refill so the SelectionChanged from setting ItemsSource and
            // SelectedIndex is ignored by AlElegirRed. Without it, every refill would save the
            // first option as the preferred address and start another check.
            _cargando = true;
            ListaDeRedes.ItemsSource = opciones;
            // With no networks, nothing is selected and the list is disabled.
            ListaDeRedes.SelectedIndex = opciones.Count > 0 ? 0 : -1;
            ListaDeRedes.IsEnabled = opciones.Count > 0;
            TextoSinRedes.Visibility = opciones.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            _cargando = false;
        }

        private async void AlElegirRed(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando || ListaDeRedes.SelectedItem is not OpcionDeRed eleccion)
                return;
            App.Ajustes.RedLocal.DireccionPreferida = eleccion.Direccion.ToString();
            // Saved immediately because the check below can take a while, and the choice should
            // survive a close before it ends.
            App.GuardarAjustesAhora();   // no debe perderse si el programa se cierra antes del aplicado
            await ComprobarAsync(true);
        }

        private async void AlComprobar(object sender, RoutedEventArgs e) => await ComprobarAsync(true);

        // ------------------------------------------------------------ el puerto

        private async Task GuardarElPuertoAsync()
        {
            if (_cargando)
                return;
            var ajustes = App.Ajustes.RedLocal;
            // A port is accepted only when NormalizarPuerto returns it unchanged. Any value it
            // would alter is refused instead of silently replaced.
            if (!int.TryParse(EntradaNumerica.Normalizar(CampoPuerto.Text), out var puerto) ||
                TorvoTec.Core.Modelo.RedLocal.NormalizarPuerto(puerto) != puerto)
            {
                AvisoPuerto.Visibility = Visibility.Visible;
                // The field goes back to the saved port, so it never shows a value that was not
                // accepted.
                CampoPuerto.Text = ajustes.Puerto.ToString();   // vuelve al vivo: lo guardado manda
                return;
            }
            AvisoPuerto.Visibility = Visibility.Collapsed;
            // If the port is unchanged, nothing is saved or applied.
            if (puerto == ajustes.Puerto)
                return;
            ajustes.Puerto = puerto;
            App.GuardarAjustesAhora();   // no debe perderse si el programa se cierra antes del aplicado
            await _aplicar();
            PintarLosEnlaces();
        }

        // ---------------------------------------- qué puede y qué falta, en concreto

        /// <summary>
        /// Comprueba la red, aplica la configuración y repinta las redes y los enlaces. Mientras dura,
        /// el botón y los tres interruptores quedan desactivados; si ya había una comprobación en
        /// marcha, no hace nada. Con <paramref name="mostrarSiempre"/> pinta los pasos del resultado.
        /// </summary>
        private async Task<ResultadoDeComprobacion?> ComprobarAsync(bool mostrarSiempre)
        {
            // A second call while one is running returns null at once, as it does when there is no
            // server. Callers must treat null as "no result", not as a failed check.
            if (_comprobando)
                return null;
            var comprobacion = NuevaComprobacion();
            if (comprobacion is null)
                return null;
            _comprobando = true;
            BotonComprobar.IsEnabled = false;
            // The switches are disabled during the check so another click cannot start a second
            // check or change a setting halfway through.
            InterruptorQrLocal.IsEnabled = InterruptorGaleria.IsEnabled = InterruptorMando.IsEnabled = false;
            ListaDePasos.Children.Clear();
            ListaDePasos.Children.Add(new TextBlock { Text = Textos.T("Qrl_Comprobando"), Style = (Style)FindResource("Explicacion") });

            try
            {
                var resultado = await comprobacion.EjecutarAsync(App.Ajustes.RedLocal);
                if (mostrarSiempre)
                    PintarLosPasos(resultado);
                await _aplicar();
                // Refilling resets the selection to the first option and re-shows or hides the "no
                // networks" text.
                RellenarLasRedes(); // una red pudo aparecer mientras comprobaba
                PintarLosEnlaces();
                return resultado;
            }
            finally
            {
                _comprobando = false;
                BotonComprobar.IsEnabled = true;
                InterruptorQrLocal.IsEnabled = InterruptorGaleria.IsEnabled = InterruptorMando.IsEnabled = true;
            }
        }

        private void PintarLosPasos(ResultadoDeComprobacion resultado)
        {
            ListaDePasos.Children.Clear();
            foreach (var paso in resultado.Pasos)
            {
                var (icono, color) = paso.Estado switch
                {
                    EstadoDelPaso.Correcto => (MaterialIconKind.CheckCircle, "PincelExito"),
                    EstadoDelPaso.Aviso => (MaterialIconKind.Alert, "PincelAviso"),
                    _ => (MaterialIconKind.CloseCircle, "PincelError"),
                };
                var fila = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                fila.Children.Add(new MaterialIcon
                {
                    Kind = icono,
                    Width = 18, Height = 18,
                    Foreground = (System.Windows.Media.Brush)FindResource(color),
                    Margin = new Thickness(0, 1, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                });
                var texto = new TextBlock { Text = paso.Detalle, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(texto, 1);
                fila.Children.Add(texto);
                ListaDePasos.Children.Add(fila);
            }
        }

        // -------------------------------------------- los interruptores de encenderlo

        /// <summary>
        /// Al apagar un interruptor se guarda y se aplica sin comprobar nada. Al encenderlo se comprueba
        /// la red antes: si no se puede, el interruptor vuelve a apagarse y se avisa con el paso que
        /// falla; si se puede, se guarda, se aplica y se trae a la vista su enlace. El cambio lo hace
        /// <paramref name="llamado"/>.
        /// </summary>
        private async Task AlPulsarUnInterruptorAsync(CheckBox interruptor, Action<bool> llamado,
                                                      TextBlock aviso, Border? caja)
        {
            if (_cargando)
                return;
            if (interruptor.IsChecked != true)
            {
                llamado(false);
                // Any earlier notice is hidden when the switch is turned off.
                caja?.SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
                _guardarEvento?.Invoke();
                await _aplicar();
                PintarLosEnlaces();
                return;
            }
            var resultado = await ComprobarAsync(mostrarSiempre: true);
            // This also catches null, so a check skipped because another was running, or because
            // there is no server, turns the switch back off.
            if (resultado is not { PuedeActivarse: true })
            {
                // Setting IsChecked from code does not raise Click, so this does not re-enter the
                // handler.
                interruptor.IsChecked = false;
                // El paso que dijo que no, no uno cualquiera: el aviso tiene que decir lo que va mal.
                var motivo = resultado?.Pasos.FirstOrDefault(p => p.Estado == EstadoDelPaso.Fallo)?.Detalle
                             ?? Textos.T("Qrl_SinRedes");
                MostrarElAviso(aviso, caja, Textos.T("Qrl_NoSePuede", motivo));
                return;
            }
            llamado(true);
            caja?.SetCurrentValue(VisibilityProperty, Visibility.Collapsed);
            _guardarEvento?.Invoke();
            // If applying fails, the switch stays on and the setting stays saved. Only the notice
            // reports the error.
            var error = await _aplicar();
            if (error is not null)
            {
                MostrarElAviso(aviso, caja, Textos.T("Qrl_NoEncendido", error));
                return;
            }
            PintarLosEnlaces();
            // Any switch other than gallery or mando falls through to the session link.
            var quedaALaVista = interruptor == InterruptorGaleria ? EnlaceGaleria
                              : interruptor == InterruptorMando ? EnlaceMando
                              : EnlaceSesion;
            quedaALaVista?.BringIntoView();
        }

        /// <summary>
        /// Pone el mensaje en el texto del aviso y, si la hay, enseña la caja que lo contiene.
        /// </summary>
        private static void MostrarElAviso(TextBlock texto, Border? caja, string mensaje)
        {
            texto.Text = mensaje;
            if (caja is not null)
                caja.Visibility = Visibility.Visible;
        }

        // ----------------------------------------------------------- los enlaces

        /// <summary>
        /// Pinta los tres enlaces del servidor: cada uno sólo si su interruptor está encendido y hay
        /// servidor y evento.
        /// </summary>
        private void PintarLosEnlaces()
        {
            var servidor = _servidor();
            var id = _idDelEvento();
            var url = _compartir.GaleriaWifi && servidor is not null && id is not null ? servidor.EnlaceDeGaleria(id) : null;
            var mando = _compartir.MandoMovil && servidor is not null && id is not null ? servidor.EnlaceDelMando(id) : null;
            // Si todavía no hay ninguna sesión en el evento, el QR de la sesión se pinta con una de
            // ejemplo, y el texto lo avisa.
            var ultima = _ultimaSesion();
            var deEjemplo = ultima is null;
            // With no last session, the link is built with "ejemplo" as the session. The false
            // passed below marks it as an example.
            var url_sesion = _compartir.QrLocal && servidor is not null && id is not null
                ? servidor.EnlaceDeSesion(id, ultima ?? "ejemplo") : null;

            EnlaceGaleria.Mostrar(url, true);
            EnlaceMando.Mostrar(mando, true);
            EnlaceSesion.Mostrar(url_sesion, !deEjemplo);
            // Off takes precedence over "generating", and "generating" takes precedence over
            // example or real, matching the order of the checks.
            TextoQrLocal.Text = !_compartir.QrLocal ? Textos.T("Red_EnciendeParaQr")
                : url_sesion is null ? Textos.T("Red_QrGenerando")
                : deEjemplo ? Textos.T("Qrl_QrDeEjemplo") : Textos.T("Qrl_QrDeLaUltimaSesion");
            TextoGaleria.Text = TextoDelEnlace(_compartir.GaleriaWifi, url);
            TextoMando.Text = TextoDelEnlace(_compartir.MandoMovil, mando);
        }

        private static string TextoDelEnlace(bool encendido, string? enlace)
        {
            if (encendido)
                return enlace is null ? Textos.T("Red_QrGenerando") : string.Empty;
            return Textos.T("Red_EnciendeParaQr");
        }

        // ----------------------------------------------------- los botones

        private void GuardarLaClaveDelWifi()
        {
            if (_cargando)
                return;
            // Cifrada, y vacía como "ninguna".
            _compartir.ContrasenaDelWifiCifrada = string.IsNullOrEmpty(CampoClaveWifi.Password)
                ? null
                : Secreto.Proteger(CampoClaveWifi.Password);
            _guardarEvento?.Invoke();
        }

        private async void AlRegenerar(object sender, RoutedEventArgs e)
        {
            var servidor = _servidor();
            if (servidor is null)
                return;
            if (await DialogoTexto.ConfirmarAsync(this, Textos.T("Red_Regenerar"), Textos.T("Red_Regenerar_Pregunta")) is false)
                return;
            // If regeneration fails, nothing is applied and the links keep the old key.
            if (!servidor.RegenerarClave())
            {
                Alertas.Error(Textos.T("Red_Regenerar_Fallo"), Textos.T("Red_Regenerar"));
                return;
            }
            await _aplicar();
            PintarLosEnlaces();
            Alertas.Exito(Textos.T("Red_Regenerar_Hecho"), Textos.T("Red_Regenerar"));
        }

        private async void AlProbarConElMovil(object sender, RoutedEventArgs e)
        {
            var servidor = _servidor();
            if (servidor is null)
                return;
            BotonProbarMovil.IsEnabled = false;
            try
            {
                // The server is kept on for the test before checking, so the test link can be
                // obtained.
                _mantenerEncendido(true);
                await ComprobarAsync(mostrarSiempre: true);
                var url = servidor.EnlaceDePrueba();
                if (url is null)
                {
                    // With no test link, keep-on is released and the configuration is re-applied
                    // so the server goes back to what the switches say.
                    _mantenerEncendido(false);
                    await _aplicar();
                    return;   // el aviso dice por qué: ComprobarAsync ya pintó los pasos
                }
                EnlaceDePrueba.Mostrar(url, true);
                PanelDePrueba.Visibility = Visibility.Visible;
                PintarLaPrueba();
            }
            finally
            {
                // The button is re-enabled even if the check throws.
                BotonProbarMovil.IsEnabled = true;
            }
        }

        private async void AlCerrarLaPrueba(object sender, RoutedEventArgs e)
        {
            CerrarLaPrueba();
            await _aplicar();
            PintarLosEnlaces();
        }

        private void CerrarLaPrueba()
        {
            PanelDePrueba.Visibility = Visibility.Collapsed;
            // El QR se quita al esconderlo.
            EnlaceDePrueba.Mostrar(null, true);
            _mantenerEncendido(false);
        }

        // -------------------------------------------- lo que llega del móvil de prueba

        private void AlRecibirLaPrueba(object? remitente, EventArgs e) =>
            Dispatcher.BeginInvoke(PintarLaPrueba);

        private void PintarLaPrueba()
        {
            var prueba = _servidor()?.UltimaPruebaExterna;
            if (prueba is not null)
            {
                // "t" is the short time pattern of the current culture.
                TextoDeLaPrueba.Text = Textos.T("Qrl_PruebaHecha", prueba.Cliente, prueba.Cuando.ToString("t"));
                TextoDeLaPrueba.Foreground = (System.Windows.Media.Brush)FindResource("PincelExito");
            }
            else
            {
                TextoDeLaPrueba.Text = Textos.T("Qrl_PruebaPendiente");
                // A resource reference follows later changes to the brush. The success branch
                // above only takes its current value.
                TextoDeLaPrueba.SetResourceReference(TextBlock.ForegroundProperty, "PincelTextoTenue");
            }
        }

        /// <summary>
        /// Al cerrar: la propia página se quita de los eventos del servidor, y no quien la abrió — así no
        /// hay que recordar quitar un suscriptor en cada sitio por el que se sale. Si la prueba con el
        /// móvil seguía abierta, la cierra.
        /// </summary>
        private void AlCerrar(object sender, RoutedEventArgs e)
        {
            var servidor = _servidor();
            if (servidor is null)
                return;
            servidor.PruebaRecibida -= AlRecibirLaPrueba;
            servidor.EstadoCambiado -= AlCambiarElServidor;
            // The test is closed only if its panel is open, so keep-on is not released when it was
            // never requested.
            if (PanelDePrueba.Visibility == Visibility.Visible)
                CerrarLaPrueba();
        }
    }
}
