using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Material.Icons;
using TorvoTec.App.Cabina;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;

namespace TorvoTec.App.Vistas;

/// <summary>
/// La página «Filtros» de la cabina.
/// La interruptora de los filtros, el resumen de lo que se aplica, la rejilla con los filtros
/// y la vista en vivo de la prueba, que se arranca y se para con su pulsador. También
/// la interruptora de si el filtro se aplica a la vista en vivo.
/// Edita <see cref="Efectos"/> y salta un Guardar al hacerlo.
/// </summary>
public partial class PaginaEfectos
{
    /// <summary>
    /// Edited in place: the page writes the switches into this object and asks its owner to save
    /// through GuardarElEvento.
    /// </summary>
    private readonly Efectos _efectos;
    private readonly ServicioDeCamara? _camara;
    private readonly PantallaCaptura? _pantallaCaptura;
    private readonly CromaEnVivo _vista;
    /// <summary>
    /// True while the constructor copies the stored values into the controls. Guardar and
    /// PedirGuardado do nothing while it is set, so the values just loaded are neither written back
    /// nor saved.
    /// </summary>
    private bool _cargando = true;

    /// <summary>Queda a true mientras esta página tiene el vivo del filtro arrancado; lo arranca y lo para ella.</summary>
    private bool _vistaEnVivoActiva;

    /// <summary>Evita que el pulsador se pise con su propio arranque o parada aún en curso.</summary>
    private bool _cambiandoLaVistaEnVivo;

    /// <summary>
    /// With no camera the live test view can never start, because AlAlternarVistaEnVivo returns at
    /// once when _camara is null.
    /// </summary>
    public PaginaEfectos(Efectos efectos) : this(efectos, null, null)
    {
    }

    /// <param name="camara">La de la cabina, que la vista en vivo de la prueba comparte con el disparo.</param>
    /// <param name="pantallaCaptura">La que da el giro y el espejo de esa vista.</param>
    public PaginaEfectos(Efectos efectos, ServicioDeCamara? camara, PantallaCaptura? pantallaCaptura)
    {
        InitializeComponent();
        _efectos = efectos;
        _camara = camara;
        _pantallaCaptura = pantallaCaptura;
        // The live view gets its own copy of the filters. It sees a later change only when
        // ActualizarEfectos is called with a fresh copy.
        _vista = new CromaEnVivo(new PantallaVerde(), FiltroParaLaPrueba(), false, 0);

        InterruptorFiltros.IsChecked = efectos.Filtros.Habilitado;
        InterruptorFiltroEnVivo.IsChecked = efectos.Filtros.AplicarEnVistaEnVivo;
        GaleriaFiltros.Cargar(efectos.Filtros);
        // Lowered only after every control holds its stored value.
        _cargando = false;

        // Handlers are attached after loading, so setting the controls above does not run them.
        Suscribir();
        PintarElEstado();

        // Cada vez que llega un estado de la cámara se repinta el aviso de la vista en vivo, por si se enchufa o se apaga estando en esta página.
        if (_camara is not null) _camara.EstadoCambiado += AlCambiarElEstadoDeLaCamara;
        // On unload the page drops the camera state handler and stops the live view if it started
        // it.
        Unloaded += AlDescargar;
        Textos.AlCambiarElIdioma(this, PintarElEstado);
    }

    private void Suscribir()
    {
        InterruptorFiltros.Click += (_, _) =>
        {
            Guardar();
            PintarElEstado();
        };
        InterruptorFiltroEnVivo.Click += (_, _) => Guardar();

        GaleriaFiltros.Cambiado += () =>
        {
            // El efecto elegido se ve al momento en la vista en vivo de la prueba.
            _vista.ActualizarEfectos(FiltroParaLaPrueba());
            PedirGuardado();
            PintarElResumen();
        };
    }

    /// <summary>Una copia de los filtros actuales para la vista en vivo de la prueba.</summary>
    private Efectos FiltroParaLaPrueba()
    {
        // A new Filtros object, so the live view never holds the instance this page keeps editing.
        return new Efectos
        {
            Filtros = new Filtros
            {
                Habilitado = _efectos.Filtros.Habilitado,
                FiltroPorDefecto = _efectos.Filtros.FiltroPorDefecto,
                Intensidad = _efectos.Filtros.Intensidad,
                AplicarEnVistaEnVivo = _efectos.Filtros.AplicarEnVistaEnVivo
            }
        };
    }

    private void Guardar()
    {
        if (_cargando) return;
        // IsChecked is a bool?, and == true turns null into false.
        _efectos.Filtros.Habilitado = InterruptorFiltros.IsChecked == true;
        _efectos.Filtros.AplicarEnVistaEnVivo = InterruptorFiltroEnVivo.IsChecked == true;

        // Switching filters on or off, or switching live application on or off, must reach the
        // live test view as well.
        _vista.ActualizarEfectos(FiltroParaLaPrueba());
        PedirGuardado();
    }

    /// <summary>Salta cuando esta página cambia algo para guardar.</summary>
    public event Action? GuardarElEvento;

    private void PedirGuardado()
    {
        if (!_cargando) GuardarElEvento?.Invoke();
    }

    /// <summary>Si la cámara está conectada: sólo entonces la vista en vivo de la prueba puede arrancar.</summary>
    private bool HayCamaraActiva => _camara?.UltimoEstado is { Conectada: true };

    /// <summary>
    /// De un vistazo, debajo de la interruptora: si el filtro se aplica y cuál, y dónde más se aplica.
    /// Son textos de uso fijo —aquí se lee, no se elige—, así que se arman en el código.
    /// </summary>
    private void PintarElResumen()
    {
        ResumenFiltro.Children.Clear();

        var vigente = CatalogoDeFiltros.Vigente(_efectos.Filtros.FiltroPorDefecto);

        // "Original" gets the same summary as filters switched off.
        if (InterruptorFiltros.IsChecked == true && vigente is not null && vigente != "Original")
        {
            var texto = Textos.T("Efe_Resumen_Filtro", NombresDeFiltros.Filtro(vigente), _efectos.Filtros.Intensidad);
            Linea(MaterialIconKind.Palette, "PincelMarcaSobreOscuro", texto);
            Linea(MaterialIconKind.InformationOutline, "PincelMarcaSobreOscuro", Textos.T("Efe_Resumen_Donde"));
        }
        else
        {
            Linea(MaterialIconKind.Palette, "PincelTextoTenue", Textos.T("Efe_Resumen_SinFiltro"));
        }

        // This line is added in both cases.
        Linea(MaterialIconKind.ShieldCheckOutline, "PincelExito", Textos.T("Efe_Resumen_Original"));
    }

    private void Linea(MaterialIconKind icono, string pincel, string texto)
    {
        ResumenFiltro.Children.Add(LineaDeEstado.Crear(icono, pincel, texto));
    }

    private void PintarElEstado()
    {
        PintarElResumen();

        var habilitada = InterruptorFiltros.IsChecked == true;
        var hayCamara = HayCamaraActiva;
        ZonaDeVista.IsEnabled = habilitada;
        TarjetaGaleria.IsEnabled = habilitada;
        ZonaDeVista.Opacity = TarjetaGaleria.Opacity = habilitada ? 1 : 0.5;
        TarjetaEnVivo.IsEnabled = habilitada;
        TarjetaEnVivo.Opacity = habilitada ? 1 : 0.5;
        // El pulsador sólo se pulsa si hay cámara o si la vista en vivo ya está arrancada (para poder pararla); en otro caso el aviso basta.
        BotonVistaEnVivo.IsEnabled = !_cambiandoLaVistaEnVivo && habilitada && (hayCamara || _vistaEnVivoActiva);
        IconoVistaEnVivo.Kind = _vistaEnVivoActiva ? MaterialIconKind.VideoOff : MaterialIconKind.VideoOutline;
        TextoVistaEnVivo.Text = Textos.T(_vistaEnVivoActiva ? "Edi_Parar_Vista_En_Vivo" : "Ui_Iniciar_Vista_En_Vivo");

        // Si se apagan los filtros con la vista en vivo arrancada, se para.
        if (_vistaEnVivoActiva && !_cambiandoLaVistaEnVivo && !habilitada) _ = PararVistaEnVivoAsync();

        // Con la vista en vivo en marcha es el encuadre el que muestra si hay señal; el aviso se estaría solapando.
        if (_vistaEnVivoActiva) return;

        // Reached only while the live view is stopped. With no camera, a null state is passed.
        AvisoSinSenal.Mostrar(_camara?.UltimoEstado, EstadoDeVista.Apagada);
    }

    private void AlCambiarElEstadoDeLaCamara(EstadoDeCamara estado)
    {
        // The camera event is posted to the dispatcher before any control is touched.
        Dispatcher.BeginInvoke(PintarElEstado);
    }

    // ----- Vista en vivo de la prueba (arranca y para con su pulsador) -----

    private async void AlAlternarVistaEnVivo(object sender, RoutedEventArgs e)
    {
        // A second click is ignored while a start or stop is still being awaited.
        if (_camara is null || _cambiandoLaVistaEnVivo) return;

        // Sin cámara no hay nada que arrancar; sólo se puede parar si ya estaba en marcha.
        if (!_vistaEnVivoActiva && !HayCamaraActiva) { PintarElEstado(); return; }

        _cambiandoLaVistaEnVivo = true;
        BotonVistaEnVivo.IsEnabled = false;

        try
        {
            if (_vistaEnVivoActiva)
            {
                await PararVistaEnVivoAsync();
                return;
            }

            // Set before awaiting the start, so frames that arrive during IniciarVistaEnVivoAsync
            // are not dropped by AlRecibirFotograma.
            _vistaEnVivoActiva = true;
            AvisoSinSenal.Mostrar(_camara.UltimoEstado, EstadoDeVista.Arrancando);
            // Removing first leaves exactly one subscription, even if the handler is already
            // attached.
            _camara.FotogramaRecibido -= AlRecibirFotograma;
            _camara.FotogramaRecibido += AlRecibirFotograma;
            await _camara.IniciarVistaEnVivoAsync();
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException)
        {
            // Only these three exception types undo the start. Any other exception escapes this
            // async void handler.
            _vistaEnVivoActiva = false;
            _camara.FotogramaRecibido -= AlRecibirFotograma;
        }
        finally
        {
            // Also runs after the stop branch returns, so the button is always unlocked and
            // repainted.
            _cambiandoLaVistaEnVivo = false;
            PintarElEstado();
        }
    }

    private async Task PararVistaEnVivoAsync()
    {
        if (!_vistaEnVivoActiva || _camara is null) return;

        // The flag is cleared and the handler removed before the await. Results still queued in
        // _vista are then discarded by the checks in AlRecibirFotograma.
        _vistaEnVivoActiva = false;
        _camara.FotogramaRecibido -= AlRecibirFotograma;

        try
        {
            await _camara.PararVistaEnVivoAsync();
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException)
        {
            // A failed stop is only logged. The image is still cleared and the page repainted.
            RegistroEnDisco.Anotar("camara", $"Al salir de Filtros no se pudo parar la vista en vivo: {error.Message}");
        }

        VistaFiltro.Source = null;
        PintarElEstado();
    }

    /// <summary>
    /// Pasa cada fotograma al filtro en vivo y pinta el resultado cuando vuelve, con el espejo y el giro
    /// de la pantalla de captura, mientras la vista en vivo siga activa.
    /// </summary>
    private void AlRecibirFotograma(byte[] jpeg)
    {
        if (!_vistaEnVivoActiva) return;

        _vista.Encolar(jpeg, (byte[] resultado) => Dispatcher.BeginInvoke(() =>
        {
            // Checked again on the UI thread, because the view can stop between queueing a frame
            // and getting its result.
            if (!_vistaEnVivoActiva) return;
            // Con el primer resultado, el aviso pasa a mostrar el estado de la vista en vivo.
            if (AvisoSinSenal.Visibility == Visibility.Visible) AvisoSinSenal.Mostrar(_camara?.UltimoEstado, EstadoDeVista.EnVivo);
            VistaFiltro.Source = Decodificar(resultado);
            // El espejo y el giro de la pantalla de captura.
            VistaFiltro.RenderTransformOrigin = new Point(0.5, 0.5);
            // Rebuilt on every frame, so a change to the mirror or rotation applies from the next
            // frame. With the origin at the centre, a scale of -1 flips the image in place.
            VistaFiltro.RenderTransform = new TransformGroup
            {
                Children =
                {
                    new ScaleTransform(_pantallaCaptura?.CapturaEnEspejo == true ? -1 : 1, 1),
                    new RotateTransform(_pantallaCaptura?.RotacionVistaEnVivo ?? 0)
                }
            };
        }));
    }

    /// <summary>
    /// Decodifica el JPEG del resultado.
    /// Va congelada y con caché, para que no dependa del flujo del que se leyó.
    /// </summary>
    private static BitmapImage Decodificar(byte[] jpeg)
    {
        var imagen = new BitmapImage();
        imagen.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
        // afterwards. Freeze then makes the image read-only.
        imagen.CacheOption = BitmapCacheOption.OnLoad;
        imagen.StreamSource = new MemoryStream(jpeg);
        imagen.EndInit();
        imagen.Freeze();
        return imagen;
    }

    private async void AlDescargar(object sender, RoutedEventArgs e)
    {
        if (_camara is not null) _camara.EstadoCambiado -= AlCambiarElEstadoDeLaCamara;
        // Captured before stopping, because PararVistaEnVivoAsync clears the flag.
        var estabaEnVivo = _vistaEnVivoActiva;
        await PararVistaEnVivoAsync();
        // Disposed only after the stop has been awaited and the frame handler removed.
        _vista.Dispose();
        // Sólo se avisa si esta página tenía la vista en vivo arrancada.
        if (estabaEnVivo) VistaEnVivoSoltada?.Invoke();
    }

    /// <summary>Salta cuando la vista en vivo se para al quitar la página.</summary>
    public event Action? VistaEnVivoSoltada;
}
