using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Material.Icons;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App.Controles;

public partial class PanelDeCamara : UserControl
  {
    private readonly ServicioDeCamara _camara;
    private readonly PantallaCaptura _pantalla;
    private readonly Action<string> _elegirCamara;
    private readonly Action _guardar;

    /// <summary>
    /// Cuatro estados del panel.
    /// </summary>
    private enum EstadoDeLaVista
    {
        /// <summary>No se ve ninguna cámara.</summary>
        SinCamara,

        /// <summary>La cámara está conectada y la vista en vivo está parada.</summary>
        Apagada,

        /// <summary>Orden de arrancar mandada a la cámara, esperando a que lleguen imágenes.</summary>
        Arrancando,

        /// <summary>Las imágenes llegan: el cuadro está en vivo.</summary>
        EnVivo,
    }

    /// <summary>Cuánto aguanta la vista «buscando» antes de decir que no hay cámara.</summary>
    private static readonly TimeSpan EsperaDeBusqueda = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Cuánto espera el panel una foto de prueba antes de avisar. El comando puede morir por su cuenta
    /// y el evento no llegar nunca: sin este límite, el texto del botón se quedaría «tomando foto»
    /// para siempre.
    /// </summary>
    private static readonly TimeSpan EsperaDeLaFoto = TimeSpan.FromSeconds(20);
    private long _ultimoRecuento = Environment.TickCount64;
    private DateTime _fotoHasta = DateTime.MinValue;
    private bool _cargandoValores;
    private CamaraConectada[] _camaras = [];
    private bool _vistaEnVivoActiva;
    private int _fotogramas;
    private ScrollViewer? _visor;
    private EstadoDeLaVista _estadoDeLaVista;
    private DispatcherTimer? _finDeBusqueda;
    private BitmapImage? _fotogramaPendiente;
    private int _pintadoPedido;
    private bool _cambiandoLaVista;
    private bool _tomandoFoto;
    private DispatcherTimer? _finDeLaFoto;

    public PanelDeCamara(ServicioDeCamara camara, PantallaCaptura pantalla,
                         Action<string> elegirCamara, Action guardar)
    {
      _pantalla = pantalla;
      _elegirCamara = elegirCamara;
      _guardar = guardar;
      _cargandoValores = true;
      InitializeComponent();
      _camara = camara;
      CasillaEspejo.IsChecked = pantalla.CapturaEnEspejo;
      ListaRotacion.SelectedIndex = pantalla.RotacionVistaEnVivo switch
        {
          90 => 1,
          180 => 2,
          270 => 3,
          _ => 0
        };
      _cargandoValores = false;
      Loaded += AlCargar;
      Unloaded += AlDescargar;

      // Al cambiar el idioma se vuelven a pintar los textos del panel.
      Textos.AlCambiarElIdioma(this, Repintar);
    }

    /// <summary>
    /// Vuelve a pintar los textos del panel a partir del último estado del servicio.
    /// </summary>
    private void Repintar()
    {
      var estado = _camara.UltimoEstado;
      if (estado is not null) AlCambiarEstado(estado);
      else PintarVista(_estadoDeLaVista);
      TextoFotoDePrueba.Text = Textos.T(_tomandoFoto
        ? "Edi_Tomando_Foto"
        : "Ui_Tomar_Una_Foto_De_Prueba");
    }

    private async void AlCargar(object sender, RoutedEventArgs e)
    {
      // Los eventos se sueltan y se vuelven a enganchar en cada entrada a la página porque el servicio
      // vive mientras dure la aplicación y la página no.
      _camara.EstadoCambiado -= AlCambiarEstado;
      _camara.FotogramaRecibido -= AlRecibirFotograma;
      _camara.FotoTomada -= AlRecibirFoto;
      _camara.EstadoCambiado += AlCambiarEstado;
      _camara.FotogramaRecibido += AlRecibirFotograma;
      _camara.FotoTomada += AlRecibirFoto;
      Buscando(true);
      PintarVista(_camara.Conectado ? EstadoDeLaVista.Apagada : EstadoDeLaVista.SinCamara);

      // Los ajustes solo se ven cuando ya hay una cámara con la que trabajar.
      ZonaAjustesDeCamara.Visibility = _camara.Conectado ? Visibility.Visible : Visibility.Collapsed;

      AjustarseAlVisor();

      // El estado que ya hubiera manda lo que se pinta al llegar.
      var ultimo = _camara.UltimoEstado;
      if (ultimo is not null) AlCambiarEstado(ultimo);
      await _camara.IniciarAsync();
    }

    /// <summary>
    /// La vista en vivo no tiene un tamaño natural con el que el cuadro se midiera: su altura sale del visor
    /// de la página que lo envuelve y se vuelve a mirar en cada cambio de tamaño del visor.
    /// </summary>
    private void AjustarseAlVisor()
    {
      if (_visor is null)
      {
        // Se sube por el árbol visual hasta dar con el visor que envuelve al panel.
        DependencyObject? cursor = this;
        while (cursor is not null && cursor is not ScrollViewer)
        {
          cursor = VisualTreeHelper.GetParent(cursor);
        }
        _visor = cursor as ScrollViewer;
        if (_visor is null)
        {
          return;
        }

        _visor.SizeChanged += AlCambiarElVisor;
      }
      Height = Math.Max(MinHeight, _visor.ViewportHeight - 2);
    }

    private void AlCambiarElVisor(object sender, SizeChangedEventArgs e) => AjustarseAlVisor();

    /// <summary>Reparte las capas según el estado.</summary>
    private void PintarVista(EstadoDeLaVista estado)
    {
      _estadoDeLaVista = estado;
      // La foto de prueba se queda en pantalla mientras dura su plazo.
      if (estado != EstadoDeLaVista.EnVivo && DateTime.Now >= _fotoHasta)
      {
        Previsualizacion.Source = null;
      }
      var vivo = estado is EstadoDeLaVista.Arrancando or EstadoDeLaVista.EnVivo;

      CapaSinVista.Mostrar(estado == EstadoDeLaVista.SinCamara && _camara.UltimoEstado is { Conectada: true }
        ? null
        : _camara.UltimoEstado, estado switch
      {
        EstadoDeLaVista.Arrancando => EstadoDeVista.Arrancando,
        EstadoDeLaVista.EnVivo => EstadoDeVista.EnVivo,
        _ => EstadoDeVista.Apagada
      });

      IconoBotonVista.Kind = vivo ? MaterialIconKind.StopCircle : MaterialIconKind.PlayCircle;
      TextoBotonVista.Text = Textos.T(vivo
        ? "Edi_Parar_Vista_En_Vivo"
        : "Ui_Iniciar_Vista_En_Vivo");
      BotonVistaEnVivo.IsEnabled = estado != EstadoDeLaVista.SinCamara;
      if (!vivo) PonerFps(string.Empty);
      BotonFotoDePrueba.IsEnabled = estado != EstadoDeLaVista.SinCamara && !_tomandoFoto;
    }

    private void PonerFps(string texto)
    {
      TextoFps.Text = texto;
      CajaFps.Visibility = string.IsNullOrEmpty(texto) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Busca de nuevo la cámara. Mientras busca pinta girador, texto y botón sin activo; cuando acaba
    /// decide el estado de la cámara.
    ///
    /// El giro del girador se anima sobre su <see cref="RotateTransform.AngleProperty"/>.
    /// </summary>
    private void Buscando(bool buscando, bool conEspera = true)
    {
      Girador.Visibility = buscando ? Visibility.Visible : Visibility.Collapsed;
      IconoEstadoCamara.Visibility = buscando ? Visibility.Collapsed : Visibility.Visible;
      BotonBuscar.IsEnabled = !buscando;
      TextoBotonBuscar.Text = Textos.T(buscando ? "Ui_Buscando_Camaras" : "Ui_Buscar_Camara_De_Nuevo");
      GiroDelGirador.BeginAnimation(RotateTransform.AngleProperty, buscando
        ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
        : null);
      _finDeBusqueda?.Stop();
      if (!buscando)
      {
        return;
      }
      ZonaSinCamara.Visibility = Visibility.Visible;
      TextoModelo.Text = Textos.T("Ui_Buscando_Camaras");
      TextoEstadoCamara.Visibility = Visibility.Collapsed;

      // Sin espera, el fin de la búsqueda lo avisa el servicio.
      if (!conEspera)
      {
        return;
      }

      _finDeBusqueda ??= new DispatcherTimer { Interval = EsperaDeBusqueda };
      _finDeBusqueda.Tick -= AlAcabarLaEspera;
      _finDeBusqueda.Tick += AlAcabarLaEspera;
      _finDeBusqueda.Start();
    }

    private void AlAcabarLaEspera(object? sender, EventArgs e)
    {
      Buscando(false);
      if (_camara.Conectado)
      {
        return;
      }
      TextoModelo.Text = Textos.T("Edi_Camara_No_Conectada");
      PintarDesconectada();
    }

    private void PintarDesconectada()
    {
      IconoEstadoCamara.Kind = MaterialIconKind.CamcorderOff;
      IconoEstadoCamara.SetResourceReference(Control.ForegroundProperty, "PincelError");
      TextoEstadoCamara.Text = Textos.T("Edi_Estado_Desconectada");
      TextoEstadoCamara.SetResourceReference(TextBlock.ForegroundProperty, "PincelError");
      TextoEstadoCamara.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Al salir de la página se sueltan los eventos, se paran los temporizadores y, si estaba en marcha,
    /// se para la vista en vivo.
    /// </summary>
    private async void AlDescargar(object sender, RoutedEventArgs e)
    {
      _camara.EstadoCambiado -= AlCambiarEstado;
      _camara.FotogramaRecibido -= AlRecibirFotograma;
      _camara.FotoTomada -= AlRecibirFoto;
      _finDeBusqueda?.Stop();
      if (_visor is not null)
      {
        _visor.SizeChanged -= AlCambiarElVisor;
      }
      _visor = null;

      // La espera de la foto de prueba en marcha se deja caer.
      TomandoFoto(false);
      var estabaEnVivo = _vistaEnVivoActiva;
      try
      {
        if (estabaEnVivo)
        {
          await _camara.PararVistaEnVivoAsync();
        }
      }
      catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException)
      {
        RegistroEnDisco.Anotar("camara", "Al salir de la página de cámara no se pudo parar la vista en vivo: " + error.Message);
      }
      _vistaEnVivoActiva = false;
      if (estabaEnVivo)
      {
        VistaEnVivoSoltada?.Invoke();
      }
    }

    /// <summary>Avisa de que la página deja de estar delante y se ha parado la vista en vivo.</summary>
    public event Action? VistaEnVivoSoltada;

    /// <summary>
    /// Puede llegar desde otro hilo: por eso se pasa al hilo de la interfaz antes de tocar ningún control.
    /// </summary>
    private void AlCambiarEstado(EstadoDeCamara estado) => Dispatcher.Invoke(() =>
    {
      _cargandoValores = true;
      try
      {
        var buscando = EstadoDeCamara.SeEstaBuscando(estado);
        Buscando(buscando, false);
        MostrarCamaras(estado);
        ZonaSinCamara.Visibility = estado.Conectada ? Visibility.Collapsed : Visibility.Visible;
        ZonaAjustesDeCamara.Visibility = estado.Conectada ? Visibility.Visible : Visibility.Collapsed;
        if (!estado.Conectada)
        {
          _vistaEnVivoActiva = false;
          PintarVista(EstadoDeLaVista.SinCamara);
          // Si se está buscando todavía, no se dice que no haya cámara.
          TextoModelo.Text = Textos.T(buscando ? "Ui_Buscando_Camaras" : "Edi_Camara_No_Conectada");
          TextoSerie.Text = estado.Mensaje ?? string.Empty;
          TextoModo.Text = "—";
          ZonaBateria.Visibility = Visibility.Collapsed;
          if (!buscando)
          {
            PintarDesconectada();
          }
          return;
        }

        if (_estadoDeLaVista == EstadoDeLaVista.SinCamara)
        {
          PintarVista(EstadoDeLaVista.Apagada);
        }

        // El nombre del fabricante y el del modelo llegan por separado.
        TextoModelo.Text = $"{estado.Fabricante} {estado.Nombre}".Trim();

        TextoEstadoCamara.Text = Textos.T("Edi_Estado_Conectada");
        TextoEstadoCamara.SetResourceReference(TextBlock.ForegroundProperty, "PincelExito");
        TextoEstadoCamara.Visibility = Visibility.Visible;
        IconoEstadoCamara.Kind = MaterialIconKind.Camera;
        IconoEstadoCamara.SetResourceReference(Control.ForegroundProperty, "PincelExito");

        var elegida = estado.Camaras.FirstOrDefault(c => c.Id == estado.Id);
        var esWebcam = elegida?.EsWebcam == true;
        TextoSerie.Text = esWebcam || string.IsNullOrWhiteSpace(estado.NumeroDeSerie)
          ? string.Empty
          : Textos.T("Edi_Numero_De_Serie", estado.NumeroDeSerie);
        TextoModo.Text = estado.Modo ?? "—";
        PintarElDial(estado.Modo);
        PintarLaBateria(estado.Bateria);
        AvisoDeRaw.Visibility = estado.GuardaEnRaw ? Visibility.Visible : Visibility.Collapsed;

        // La webcam tiene su propio texto de flash.
        TextoFlash.Text = Textos.T(esWebcam
          ? "Cam_FlashWebcam"
          : estado.FlashControlable ? "Cam_FlashControlable" : "Cam_FlashNoControlable");
      }
      finally { _cargandoValores = false; }
    });

    /// <summary>
    /// Llena el desplegable de cámaras cuando hay más de una y marca la que está en uso.
    /// </summary>
    private void MostrarCamaras(EstadoDeCamara estado)
    {
      // Un ItemsSource nuevo, mientras el desplegable está abierto, lo cerraría.
      if (ListaCamaras.IsDropDownOpen)
      {
        return;
      }

      if (estado.Camaras.Length < 2)
      {
        ZonaCamaras.Visibility = Visibility.Collapsed;
        return;
      }
      ZonaCamaras.Visibility = Visibility.Visible;
      _camaras = estado.Camaras;
      var rotulos = EleccionDeCamara.Rotulos(_camaras);
      var indice = Array.FindIndex(_camaras, c => c.Id == estado.Id);
      Rellenar(ListaCamaras, rotulos, indice < 0 ? null : rotulos[indice]);
    }

    /// <summary>
    /// Nombra el modo en el que está el dial de la cámara y, si es uno de los automáticos, lo pinta
    /// con el color de aviso.
    /// </summary>
    private void PintarElDial(string? modo)
    {
      if (string.IsNullOrWhiteSpace(modo))
      {
        TextoDelDial.Visibility = Visibility.Collapsed;
        return;
      }

      var clave = modo.Trim().ToUpperInvariant() switch
      {
        "MANUAL" or "M" => "Cam_DialM",
        "AV" or "TV" or "PROGRAM" or "A" or "P" or "S" => "Cam_DialSemi",
        _ => "Cam_DialAuto",
      };
      TextoDelDial.Text = Textos.T(clave, modo);
      TextoDelDial.SetResourceReference(TextBlock.ForegroundProperty,
        clave == "Cam_DialAuto" ? "PincelAviso" : "PincelTextoTenue");
      TextoDelDial.Visibility = Visibility.Visible;
    }

    /// <summary>Rehace la lista solo si ha cambiado, para no perder la selección.</summary>
    private static void Rellenar(ComboBox lista, string[] valores, string? seleccionado)
    {
      if (!lista.Items.Cast<object>().Select(o => o.ToString()).SequenceEqual(valores))
      {
        lista.ItemsSource = valores;
      }
      lista.SelectedItem = seleccionado;
    }

    /// <summary>
    /// Solo cuando la elección la ha hecho la persona: las que pone el código al pintar llegan con
    /// <see cref="_cargandoValores"/>, y reaccionar a ellas repetiría en bucle.
    /// </summary>
    private void AlElegirCamara(object sender, SelectionChangedEventArgs e)
    {
      if (_cargandoValores || ListaCamaras.SelectedIndex < 0 || ListaCamaras.SelectedIndex >= _camaras.Length)
        return;

      _elegirCamara(_camaras[ListaCamaras.SelectedIndex].Id);
    }

    /// <summary>
    /// Puede llegar desde otro hilo a un ritmo mayor del que pinta la pantalla: solo se guarda el último
    /// fotograma y se pide un único pintado. El intercambio con Interlocked es lo único que comparten
    /// los dos hilos.
    /// </summary>
    private void AlRecibirFotograma(byte[] jpeg)
    {
      if (!_vistaEnVivoActiva)
      {
        return;
      }

      BitmapImage imagen;
      try
      {
        imagen = new BitmapImage();
        imagen.BeginInit();
        imagen.CacheOption = BitmapCacheOption.OnLoad;
        imagen.StreamSource = new MemoryStream(jpeg);
        imagen.EndInit();
        imagen.Freeze();
      }
      catch (Exception error) when (error is NotSupportedException or FileFormatException or ArgumentException or IOException or InvalidOperationException)
      {
        // Un fotograma suelto que no se deja pintar se salta.
        return;
      }

      Interlocked.Exchange(ref _fotogramaPendiente, imagen);
      if (Interlocked.Exchange(ref _pintadoPedido, 1) == 1)
      {
        return;
      }
      Dispatcher.InvokeAsync(PintarElPendiente, DispatcherPriority.Render);
    }

    private void PintarElPendiente()
    {
      _pintadoPedido = 0;
      var imagen = Interlocked.Exchange(ref _fotogramaPendiente, null);
      if (imagen is null)
      {
        return;
      }

      // Mientras se muestra la foto de prueba, los fotogramas nuevos no se pintan.
      if (DateTime.Now < _fotoHasta)
      {
        return;
      }

      if (!_vistaEnVivoActiva)
      {
        return;
      }

      CajaFotoDePrueba.Visibility = Visibility.Collapsed;
      Previsualizacion.Source = imagen;
      AplicarElGiroYElEspejo();
      if (_estadoDeLaVista != EstadoDeLaVista.EnVivo)
      {
        PintarVista(EstadoDeLaVista.EnVivo);
      }
      ContarFotograma();
    }

    /// <summary>
    /// Gira y refleja la previsualización según la pantalla de captura. Se aplica también a la foto
    /// de prueba.
    /// </summary>
    private void AplicarElGiroYElEspejo()
    {
      var transformaciones = new TransformGroup();
      transformaciones.Children.Add(new ScaleTransform(_pantalla.CapturaEnEspejo ? -1 : 1, 1));
      transformaciones.Children.Add(new RotateTransform(_pantalla.RotacionVistaEnVivo));
      Previsualizacion.LayoutTransform = transformaciones;
    }

    /// <summary>
    /// Cuenta los fotogramas que entran y pinta la media por segundo.
    /// </summary>
    private void ContarFotograma()
    {
      _fotogramas += 1;
      var ahora = Environment.TickCount64;
      var tiempo = ahora - _ultimoRecuento;
      if (tiempo < 1000)
      {
        return;
      }

      PonerFps(Textos.T("Edi_Fotogramas_Por_Segundo", _fotogramas * 1000d / tiempo));
      _fotogramas = 0;
      _ultimoRecuento = ahora;
    }

    private async void AlAlternarVistaEnVivo(object sender, RoutedEventArgs e)
    {
      if (_cambiandoLaVista)
      {
        return;
      }
      _cambiandoLaVista = true;
      BotonVistaEnVivo.IsEnabled = false;
      try
      {
        if (_vistaEnVivoActiva)
        {
          _vistaEnVivoActiva = false;
          PintarVista(EstadoDeLaVista.Apagada);
          await _camara.PararVistaEnVivoAsync();
        }
        else
        {
          _vistaEnVivoActiva = true;
          PintarVista(EstadoDeLaVista.Arrancando);
          await _camara.IniciarVistaEnVivoAsync();
        }
      }
      catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException)
      {
        RegistroEnDisco.Anotar("camara", "La orden de vista en vivo falló: " + error.Message);
        _vistaEnVivoActiva = false;
        PintarVista(_camara.Conectado ? EstadoDeLaVista.Apagada : EstadoDeLaVista.SinCamara);
        Alertas.Error(error.Message, Textos.T("Edi_Vista_Orden_Fallida"));
      }
      finally
      {
        _cambiandoLaVista = false;
        BotonVistaEnVivo.IsEnabled = _estadoDeLaVista != EstadoDeLaVista.SinCamara;
      }
    }

    /// <summary>Pinta el estado del botón de foto de prueba mientras se espera a la respuesta.</summary>
    private void TomandoFoto(bool tomando)
    {
      _tomandoFoto = tomando;
      BotonFotoDePrueba.IsEnabled = !tomando && _estadoDeLaVista != EstadoDeLaVista.SinCamara;
      IconoFotoDePrueba.Kind = tomando ? MaterialIconKind.ProgressClock : MaterialIconKind.Camera;
      TextoFotoDePrueba.Text = Textos.T(tomando ? "Edi_Tomando_Foto" : "Ui_Tomar_Una_Foto_De_Prueba");
      _finDeLaFoto?.Stop();
      if (!tomando)
      {
        return;
      }
      _finDeLaFoto ??= new DispatcherTimer { Interval = EsperaDeLaFoto };
      _finDeLaFoto.Tick -= AlAcabarLaEsperaDeLaFoto;
      _finDeLaFoto.Tick += AlAcabarLaEsperaDeLaFoto;
      _finDeLaFoto.Start();
    }

    private void AlAcabarLaEsperaDeLaFoto(object? sender, EventArgs e)
    {
      TomandoFoto(false);
      Alertas.Error(Textos.T("Edi_Foto_Sin_Respuesta"), Textos.T("Edi_No_Se_Pudo_Tomar_La"));
    }

    private async void AlTomarFoto(object sender, RoutedEventArgs e)
    {
      if (_tomandoFoto)
      {
        return;
      }
      TomandoFoto(true);
      try
      {
        await _camara.TomarFotoDePruebaAsync();
      }
      catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException)
      {
        RegistroEnDisco.Anotar("camara", "La orden de foto de prueba falló: " + error.Message);
        TomandoFoto(false);
        Alertas.Error(error.Message, Textos.T("Edi_No_Se_Pudo_Tomar_La"));
      }
    }

    /// <summary>
    /// La foto de prueba se muestra sobre la vista unos segundos; si la vista en vivo no está en marcha,
    /// después se vuelve a pintar el estado de la vista.
    /// </summary>
    private void AlRecibirFoto(FotoTomada foto)
    {
      Dispatcher.Invoke(() =>
      {
        TomandoFoto(false);
        if (!string.IsNullOrEmpty(foto.Error))
        {
          Alertas.Error(foto.Error, Textos.T("Edi_No_Se_Pudo_Tomar_La"));
          return;
        }
        if (!File.Exists(foto.Ruta))
        {
          return;
        }

        var imagen = new BitmapImage();
        imagen.BeginInit();
        imagen.CacheOption = BitmapCacheOption.OnLoad;
        imagen.UriSource = new Uri(foto.Ruta);
        imagen.EndInit();
        imagen.Freeze();
        Previsualizacion.Source = imagen;
        AplicarElGiroYElEspejo();
        CapaSinVista.Visibility = Visibility.Collapsed;
        if (!_vistaEnVivoActiva)
        {
          var volver = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.2) };
          volver.Tick += (_, _) =>
          {
            volver.Stop();
            if (!_vistaEnVivoActiva)
            {
              PintarVista(_estadoDeLaVista);
            }
          };
          volver.Start();
        }
        _fotoHasta = DateTime.Now.AddSeconds(4);
        CajaFotoDePrueba.Visibility = Visibility.Visible;
      });
    }

    private void PintarLaBateria(int carga)
    {
      if (carga < 0)
      {
        ZonaBateria.Visibility = Visibility.Collapsed;
        return;
      }
      ZonaBateria.Visibility = Visibility.Visible;
      TextoBateria.Text = $"{carga} %";
      var recurso = carga < 20 ? "PincelError" : carga < 40 ? "PincelAviso" : "PincelExito";
      TextoBateria.SetResourceReference(TextBlock.ForegroundProperty, recurso);
      IconoBateria.SetResourceReference(Control.ForegroundProperty, recurso);
      IconoBateria.Kind = carga switch
      {
        < 20 => MaterialIconKind.Battery10,
        < 40 => MaterialIconKind.Battery30,
        < 70 => MaterialIconKind.Battery50,
        < 95 => MaterialIconKind.Battery80,
        _ => MaterialIconKind.Battery90
      };
    }

    /// <summary>
    /// Busca la cámara otra vez: pinta «buscando» enseguida y el servicio avisará con un estado nuevo.
    /// </summary>
    private async void AlRefrescar(object sender, RoutedEventArgs e)
    {
      Buscando(true);
      await _camara.RefrescarAsync();
    }

    /// <summary>
    /// Guarda el espejo elegido en la pantalla de captura.
    /// </summary>
    private void AlCambiarEspejo(object sender, RoutedEventArgs e)
    {
      if (_cargandoValores)
      {
        return;
      }
      _pantalla.CapturaEnEspejo = CasillaEspejo.IsChecked == true;
      AplicarElGiroYElEspejo();
      _guardar();
    }

    private void AlCambiarRotacion(object sender, SelectionChangedEventArgs e)
    {
      if (_cargandoValores || ListaRotacion.SelectedIndex < 0) return;
      _pantalla.RotacionVistaEnVivo = ListaRotacion.SelectedIndex switch
      {
        1 => 90,
        2 => 180,
        3 => 270,
        _ => 0
      };
      AplicarElGiroYElEspejo();
      _guardar();
    }
  }
