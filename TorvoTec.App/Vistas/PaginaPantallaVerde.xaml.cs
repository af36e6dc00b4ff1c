using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorvoTec.App.Cabina;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;
using TorvoTec.Media;
using TorvoTec.Storage;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfControl = System.Windows.Controls.Control;
using WpfImage = System.Windows.Controls.Image;
using WpfKey = System.Windows.Input.Key;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;

namespace TorvoTec.App.Vistas;

// La pantalla verde aparta del fondo el color que el operador le marca y pone otra pared detrás.
public partial class PaginaPantallaVerde : UserControl
{
    private readonly PantallaVerde _verde;
    private readonly ServicioDeCamara? _camara;
    private readonly PantallaCaptura? _pantallaCaptura;
    private readonly CromaEnVivo _cromaEnVivo;
    private bool _vistaEnVivoActiva;
    private bool _cambiandoLaVistaEnVivo;
    private byte[]? _ultimoFotogramaCrudo;
    private bool _cuentagotasArmado;
    private bool _cargando = true;

    /// <summary>El filtro de los diálogos de abrir y guardar imágenes, en el idioma del operador.</summary>
    private static string FiltroDeImagen => Textos.T("Vis_FiltroImagenesTodos");

    public PaginaPantallaVerde(PantallaVerde verde)
        : this(verde, null) { }

    public PaginaPantallaVerde(
        PantallaVerde verde,
        ServicioDeCamara? camara,
        PantallaCaptura? pantallaCaptura = null)
    {
        InitializeComponent();

        _verde = verde;
        _camara = camara;
        _pantallaCaptura = pantallaCaptura;
        _cromaEnVivo = new CromaEnVivo(
            verde,
            espejo: pantallaCaptura?.CapturaEnEspejo ?? false,
            grados: pantallaCaptura?.RotacionVistaEnVivo ?? 0);

        AplicarTransformacionDeVista();

        foreach (var (ajuste, etiqueta) in Encajes)
        {
            ListaEncaje.Items.Add(new ComboBoxItem { Content = etiqueta, Tag = ajuste });
        }

        InterruptorVerde.IsChecked = verde.Habilitado;
        ListaEncaje.SelectedIndex = Array.FindIndex(Encajes, x => x.Ajuste == verde.Encaje);
        
        verde.SinFlash = AjustesDeCroma.Copia(verde.ConFlash);

        RellenarLaTira();
        MostrarLosAjustes();
        _cargando = false;

        ActualizarDisponibilidad();
        Suscribir();

        if (_camara is not null) _camara.EstadoCambiado += AlCambiarElEstadoDeLaCamara;
        Unloaded += AlDescargar;
        PreviewKeyDown += AlPulsarTecla;
        PintarElEstadoDeLaCamara();
        ActualizarElCuentagotas();

        Textos.AlCambiarElIdioma(this, Repintar);
    }

    // Se pinta tras tener los textos del ajuste nuevo, y la lista vuelve a construirse.
    private void Repintar()
    {
        var antes = _cargando;
        _cargando = true;
        var elegido = ListaEncaje.SelectedIndex;
        ListaEncaje.Items.Clear();
        foreach (var (ajuste, etiqueta) in Encajes)
            ListaEncaje.Items.Add(new ComboBoxItem { Content = etiqueta, Tag = ajuste });
        ListaEncaje.SelectedIndex = elegido;
        _cargando = antes;

        PonerLosRotulos();
        PintarElEstadoDeLaCamara();
        PintarBotonDeVistaEnVivo();
        PintarElCuentagotas();
        RellenarLaTira();
    }

    private static (AjusteDeImagen Ajuste, string Etiqueta)[] Encajes => new[]
    {
        (AjusteDeImagen.Rellenar, Textos.T("Vis_EncajeRellenar")),
        (AjusteDeImagen.Estirar, Textos.T("Vis_EncajeEstirar")),
        (AjusteDeImagen.Ajustar, Textos.T("Vis_EncajeAjustar")),
    };

    // Los ajustes de color de la pantalla verde.
    private AjustesDeCroma Ajustes => _verde.ConFlash;

    // Cada interruptor y cada deslizador de estos ajustes se guarda en cuanto
    // se mueve, sin botón de guardar.
    private void Suscribir()
    {
        InterruptorVerde.Click += (_, _) => { Guardar(); ActualizarDisponibilidad(); };
        ListaEncaje.SelectionChanged += (_, _) => Guardar();
        
        SelectorColor.ValorCambiado += _ => { Guardar(); PonerLosRotulos(); };
        BarraTolerancia.ValueChanged += (_, _) => { Guardar(); PonerLosRotulos(); };
    }

    // Vuelca los ajustes a las cajas sin guardarlos: al llegar a la
    // pantalla no hay nada que guardar.
    private void MostrarLosAjustes()
    {
        var cargando = _cargando;
        _cargando = true;
        var a = Ajustes;
        SelectorColor.Valor = a.ColorDelTelon;
        BarraTolerancia.Value = a.Tolerancia;
        _cargando = cargando;
        PonerLosRotulos();
        ActualizarDisponibilidad();
    }

    // Lo que pesa la barra de cada ajuste, a la vista.
    private void PonerLosRotulos()
    {
        RotuloTolerancia.Text = Textos.T("Vis_RotuloTolerancia", (int)BarraTolerancia.Value);

        var hayColor = EsUnColor(Ajustes.ColorDelTelon);
        AvisoSinColor.Visibility = hayColor ? Visibility.Collapsed : Visibility.Visible;
        BotonQuitarColor.IsEnabled = hayColor;
    }

    private void AlQuitarColor(object sender, RoutedEventArgs e)
    {
        Ajustes.ColorDelTelon = string.Empty;
        _verde.SinFlash = AjustesDeCroma.Copia(Ajustes);
        MostrarLosAjustes();
    }

    // Con la pantalla apagada no hay nada que poner en orden, y lo que se sepa
    // se queda guardado para cuando se vuelva a encender.
    private void ActualizarDisponibilidad()
    {
        var activa = InterruptorVerde.IsChecked == true;
        PanelAjustes.IsEnabled = activa;
        PanelFondos.IsEnabled = activa;
        PanelAjustes.Opacity = PanelFondos.Opacity = activa ? 1.0 : 0.5;

        BotonQuitarFondo.IsEnabled = activa && _verde.Fondos.Count > 0;

        _cromaEnVivo.Fondo = FondoElegido();
        ActualizarElCuentagotas();
        PintarElEstadoDeLaCamara();
    }

    // El fondo con el que previsualizar es el que se aplica de verdad: el
    // primero de la tanda, el que el operador tiene en lo alto de la lista.
    private string? FondoElegido()
    {
        var ruta = _verde.Fondo;
        return ruta is not null && File.Exists(ruta) ? ruta : null;
    }

    // La miniatura que el operador eliga pasa a encabezar la tanda. Se cambia el
    // orden de la misma lista de la que sale el fondo que cae: no hay una imagen
    // aparte con ese nombre.
    private void PonerDePrimero(int indice)
    {
        var ruta = _verde.Fondos[indice];
        _verde.Fondos.RemoveAt(indice);
        _verde.Fondos.Insert(0, ruta);
    }

    private void Guardar()
    {
        if (_cargando) return;

        _verde.Habilitado = InterruptorVerde.IsChecked == true;
        
        if (ListaEncaje.SelectedItem is ComboBoxItem { Tag: AjusteDeImagen ajuste })
        {
            _verde.Encaje = ajuste;
        }

        var a = Ajustes;
        a.Tolerancia = (int)BarraTolerancia.Value;
        // Un color que no se entiende no chafa valores buenos con otros rotos:
        // se queda el que había.
        if (EsUnColor(SelectorColor.Valor)) a.ColorDelTelon = SelectorColor.Valor.Trim();
        _verde.SinFlash = AjustesDeCroma.Copia(a);
    }

    // Un texto que el color del telón se deja poner: nombre o #RRGGBB.
    private static bool EsUnColor(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return false;
        try
        {
            _ = ColorConverter.ConvertFromString(texto.Trim());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // La tanda se reconstruye entera al añadir, quitar o mover una miniatura:
    // son pocas y caben todas, ni llega el desplazamiento horizontal.
    private void RellenarLaTira()
    {
        TiraDeFondos.Items.Clear();
        for (var indice = 0; indice < _verde.Fondos.Count; indice++)
        {
            TiraDeFondos.Items.Add(Miniatura(indice, _verde.Fondos[indice]));
        }
        ActualizarDisponibilidad();
    }

    private UIElement Miniatura(int indice, string ruta)
    {
        var elegido = indice == 0;
        var falta = !File.Exists(ruta);
        var borde = new Border
        {
            Width = 150,
            Height = 112,
            Margin = new Thickness(0, 0, 10, 0),
            CornerRadius = (CornerRadius)FindResource("RadioDeIcono"),
            BorderThickness = new Thickness(elegido ? 3 : 1),
            BorderBrush = elegido ? (Brush)FindResource("PincelAcento") : (Brush)FindResource("PincelBorde"),
            Background = (Brush)FindResource("PincelSuperficie"),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = falta ? Textos.T("Vis_RutaNoSeEncuentra", ruta) : ruta,
            Tag = indice,
        };

        borde.Child = falta
            ? new TextBlock
            {
                Text = Textos.T("Vis_NoSeEncuentra"),
                Foreground = (Brush)FindResource("PincelError"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
            }
            : new WpfImage
            {
                Source = CargarMiniatura(ruta),
                Stretch = Stretch.UniformToFill,
                Margin = new Thickness(2),
            };

        borde.MouseLeftButtonUp += (_, _) =>
        {
            if (indice == 0) return;
            PonerDePrimero(indice);
            RellenarLaTira();
            Guardar();
        };

        return borde;
    }

    // La miniatura se reduce al decodificar: la tira no necesita la resolución de
    // la foto puesta. Un fondo que no se pueda leer no debe dejar la tanda entera
    // sin pintar.
    private static BitmapImage? CargarMiniatura(string ruta)
    {
        try
        {
            var imagen = new BitmapImage();
            imagen.BeginInit();
            imagen.UriSource = new Uri(ruta);
            imagen.DecodePixelWidth = 300;
            imagen.CacheOption = BitmapCacheOption.OnLoad;
            imagen.EndInit();
            imagen.Freeze();

            return imagen;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException or ArgumentException or UnauthorizedAccessException or FileFormatException)
        {
            return null;
        }
    }

    // Al añadir, el fondo que entra pasa a encabezar la tanda: es el que cae
    // cuando no se ha marcado ninguna miniatura, y donde el operador lo
    // busque. Si ya estaba en la tanda, solo se sube.
    private void AlAnadirFondo(object sender, RoutedEventArgs e)
    {
        var elegir = new Microsoft.Win32.OpenFileDialog
        {
            Title = Textos.T("Vis_Fondos"),
            Filter = FiltroDeImagen,
            Multiselect = true,
        };
        if (elegir.ShowDialog() != true) return;

        // Cada imagen elegida entra en la tanda; la última de las nuevas acaba como fondo que cae.
        string? ultimaPuesta = null;
        foreach (var origen in elegir.FileNames)
        {
            try
            {
                var puesto = MaterialDelOperador.Guardar(origen, "FondosDeCroma");
                if (!_verde.Fondos.Contains(puesto)) _verde.Fondos.Add(puesto);
                ultimaPuesta = puesto;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Alertas.Error(ex.Message, Textos.T("Ui_Eliminacion_Del_Fondo"));
            }
        }
        if (ultimaPuesta is not null) PonerDePrimero(_verde.Fondos.IndexOf(ultimaPuesta));
        RellenarLaTira();
        Guardar();
    }

    // Quitar el primero sube el siguiente en lugar suyo y Fondo pasa a ser
    // ese.
    private void AlQuitarFondo(object sender, RoutedEventArgs e)
    {
        if (_verde.Fondos.Count == 0) return;
        var quitado = _verde.Fondos[0];
        _verde.Fondos.RemoveAt(0);
        MaterialDelOperador.Retirar(quitado, "FondosDeCroma");
        RellenarLaTira();
        Guardar();
    }

    // PantallaVerde no tiene cámara propia: en vivo pinta lo que echa la de la
    // cabina, que se da de alta aparte.
    private async void AlAlternarVistaEnVivo(object sender, RoutedEventArgs e)
    {
        if (_camara is null || _cambiandoLaVistaEnVivo) return;

        // Encender sin cámara detrás solo daba pantalla negra; parar se deja siempre.
        if (!_vistaEnVivoActiva && !HayCamaraActiva)
        {
            ResultadoPrueba.Text = Textos.T("Ver_SinCamara");
            PintarElEstadoDeLaCamara();
            return;
        }

        _cambiandoLaVistaEnVivo = true;
        BotonVistaEnVivo.IsEnabled = false;
        try
        {
            if (_vistaEnVivoActiva)
            {
                await PararVistaEnVivoAsync();
            }
            else
            {
                _vistaEnVivoActiva = true;
                AvisoDeLaPrueba.Mostrar(_camara.UltimoEstado, EstadoDeVista.Arrancando);
                ResultadoPrueba.Text = Textos.T("Vis_VistaEnVivoActiva");
                _camara.FotogramaRecibido += AlRecibirFotogramaEnVivo;
                await _camara.IniciarVistaEnVivoAsync();
                PintarBotonDeVistaEnVivo();
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            _vistaEnVivoActiva = false;
            _camara.FotogramaRecibido -= AlRecibirFotogramaEnVivo;
            ResultadoPrueba.Text = Textos.T("Ver_SinCamara");
            PintarBotonDeVistaEnVivo();
        }
        finally
        {
            _cambiandoLaVistaEnVivo = false;
            PintarElEstadoDeLaCamara();
            ActualizarElCuentagotas();
        }
    }

    private async Task PararVistaEnVivoAsync()
    {
        if (!_vistaEnVivoActiva || _camara is null) return;

        _vistaEnVivoActiva = false;
        _camara.FotogramaRecibido -= AlRecibirFotogramaEnVivo;
        
        try
        {
            await _camara.PararVistaEnVivoAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            RegistroEnDisco.Anotar("camara", $"Al salir de pantalla verde no se pudo parar la vista en vivo: {ex.Message}");
        }

        PintarBotonDeVistaEnVivo();
        ActualizarElCuentagotas();
        VistaPrueba.Source = null;
        ResultadoPrueba.Text = string.Empty;
        PintarLaPantallaSinSenal();
    }
    
    private void PintarElEstadoDeLaCamara()
    {
        var hayCamara = HayCamaraActiva;
        var activa = InterruptorVerde.IsChecked == true;
        EstadoDeLaCamara.Text = Textos.T(hayCamara ? "Ver_CamaraLista" : "Ver_SinCamara");
        EstadoDeLaCamara.Visibility = Visibility.Visible;

        // Apagada no hay nada que poner detrás: la zona de vista y la barra de
        // debajo se atenúan para que no compitan con el resto de la página.
        ZonaDeVista.IsEnabled = BarraDeVista.IsEnabled = activa;
        ZonaDeVista.Opacity = BarraDeVista.Opacity = activa ? 1.0 : 0.5;

        // No se deja cambiar la vista en vivo mientras dura el cambio anterior;
        // con el interruptor apagado se para y no compite por la cámara con lo que siga.
        BotonVistaEnVivo.IsEnabled = !_cambiandoLaVistaEnVivo && activa && (hayCamara || _vistaEnVivoActiva);
        if (_vistaEnVivoActiva && !_cambiandoLaVistaEnVivo && !activa)
        {
            _ = PararVistaEnVivoAsync();
        }

        // Sin fondo la pantalla verde aplasta y no mete nada: la toma se llevaría
        // solo a la persona sobre el verde del telón. Se lo dice en la propia
        // pantalla.
        AvisoSinFondo.Visibility = _verde.FaltaElFondo ? Visibility.Visible : Visibility.Collapsed;
        
        PintarLaPantallaSinSenal();
    }

    private bool HayCamaraActiva => _camara?.UltimoEstado is { Conectada: true };
    
    private void PintarLaPantallaSinSenal()
    {
        // En vivo pinta el último fotograma capturado y su estado no manda: si hay
        // cámara y deja de dar fotogramas, se queda el anterior y no se le llama
        // "Sin señal".
        if (_vistaEnVivoActiva) return;
        AvisoDeLaPrueba.Mostrar(_camara?.UltimoEstado, EstadoDeVista.Apagada);
    }

    private void AlCambiarElEstadoDeLaCamara(EstadoDeCamara estado)
    {
        // Llega en un hilo de fondo; se pinta en el de la pantalla.
        Dispatcher.BeginInvoke(new Action(PintarElEstadoDeLaCamara));
    }

    private void PintarBotonDeVistaEnVivo()
    {
        IconoVistaEnVivo.Kind = _vistaEnVivoActiva
            ? Material.Icons.MaterialIconKind.VideoOff
            : Material.Icons.MaterialIconKind.VideoOutline;
        TextoVistaEnVivo.Text = _vistaEnVivoActiva
            ? Textos.T("Edi_Parar_Vista_En_Vivo")
            : Textos.T("Ui_Iniciar_Vista_En_Vivo");
    }

    private void AlRecibirFotogramaEnVivo(byte[] jpeg)
    {
        if (!_vistaEnVivoActiva) return;

        _ultimoFotogramaCrudo = jpeg;

        // El croma corre en un hilo de fondo y no se para el UI con él.
        _cromaEnVivo.Encolar(jpeg, resultado => Dispatcher.Invoke(() =>
        {
            if (!_vistaEnVivoActiva) return;
            
            if (AvisoDeLaPrueba.Visibility == Visibility.Visible)
            {
                AvisoDeLaPrueba.Mostrar(_camara?.UltimoEstado, EstadoDeVista.EnVivo);
            }
            
            VistaPrueba.Source = DecodificarJpeg(resultado);
            AplicarTransformacionDeVista();
        }));
    }

    private void AplicarTransformacionDeVista()
    {
        var captura = _pantallaCaptura;
        VistaPrueba.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        VistaPrueba.RenderTransform = new TransformGroup
        {
            Children =
            {
                new ScaleTransform(captura?.CapturaEnEspejo == true ? -1 : 1, 1),
                new RotateTransform(captura?.RotacionVistaEnVivo ?? 0),
            }
        };
    }

    // Un fotograma se descodifica al mostrarlo y el siguiente lo sustituye: nada se
    // tiene prestado, así que el fotograma puede seguir viniendo del SDK detrás.
    private static BitmapImage DecodificarJpeg(byte[] jpeg)
    {
        var imagen = new BitmapImage();
        imagen.BeginInit();
        imagen.CacheOption = BitmapCacheOption.OnLoad;
        imagen.StreamSource = new MemoryStream(jpeg);
        imagen.EndInit();
        imagen.Freeze();
        return imagen;
    }

    private async void AlDescargar(object sender, RoutedEventArgs e)
    {
        DesarmarElCuentagotas();
        var estabaEnVivo = _vistaEnVivoActiva;
        await PararVistaEnVivoAsync();
        if (_camara is not null) _camara.EstadoCambiado -= AlCambiarElEstadoDeLaCamara;

        // El croma en vivo se suelta con la página.
        _cromaEnVivo.Dispose();

        // Si la vista en vivo estaba encendida, se avisa de que la cámara queda
        // libre: quien monte la página decide a quién engancha.
        if (estabaEnVivo) VistaEnVivoSoltada?.Invoke();
    }

    public event Action? VistaEnVivoSoltada;

    // Basta con que se vea algo que medir en el visor: en vivo vale el último
    // fotograma. Parada no se tira de la cámara solo por este botón.
    private bool HayImagenQueMedir => _vistaEnVivoActiva && _ultimoFotogramaCrudo is not null;

    // Se deja disponible en vivo con la pantalla encendida y se desarma al
    // pararla; armado, deja el clic del visor para tomar el color.
    private void ActualizarElCuentagotas()
    {
        var vivo = _camara is not null && _vistaEnVivoActiva;
        BotonCuentagotas.IsEnabled = vivo && InterruptorVerde.IsChecked == true;
        if (!BotonCuentagotas.IsEnabled && _cuentagotasArmado) DesarmarElCuentagotas();
    }

    private void AlAlternarCuentagotas(object sender, RoutedEventArgs e)
    {
        if (_cuentagotasArmado)
        {
            DesarmarElCuentagotas();
            return;
        }

        if (!HayImagenQueMedir && !_vistaEnVivoActiva)
        {
            ResultadoPrueba.Text = Textos.T("Ver_CuentagotasSinImagen");
            return;
        }

        _cuentagotasArmado = true;
        VistaPrueba.Cursor = System.Windows.Input.Cursors.Cross;
        PintarElCuentagotas();
        ResultadoPrueba.Text = Textos.T("Ver_CuentagotasArmado");
    }

    private void DesarmarElCuentagotas()
    {
        _cuentagotasArmado = false;
        VistaPrueba.Cursor = System.Windows.Input.Cursors.Arrow;
        PintarElCuentagotas();
    }

    // Armado, el botón toma el estilo primario para que se vea que está activo.
    private void PintarElCuentagotas()
    {
        BotonCuentagotas.Style = (Style)FindResource(_cuentagotasArmado ? "BotonPrimario" : "BotonSecundario");
        TextoCuentagotas.Text = Textos.T(_cuentagotasArmado ? "Ver_CuentagotasCancelar" : "Ver_Cuentagotas");
    }

    private void AlPulsarTecla(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != WpfKey.Escape || !_cuentagotasArmado) return;
        e.Handled = true;
        DesarmarElCuentagotas();
        ResultadoPrueba.Text = string.Empty;
    }

    // Se lee el fotograma en crudo, el que entra a la pantalla verde, y no la
    // vista previa con el verde ya aplastado: el color que se toma es el que el
    // operador viene a derribar, no el que le queda después de derribarlo.
    private void AlTomarElColorDeLaImagen(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_cuentagotasArmado) return;

        if (VistaPrueba.Source is null
            || VistaPrueba.ActualWidth < 1 || VistaPrueba.ActualHeight < 1)
        {
            return;
        }

        byte[]? fotogramaCrudo = _vistaEnVivoActiva ? _ultimoFotogramaCrudo : null;

        SkiaSharp.SKBitmap? fotogramaEnDisco = null;
        try
        {
            fotogramaEnDisco = fotogramaCrudo is not null ? SkiaSharp.SKBitmap.Decode(fotogramaCrudo) : null;
            if (fotogramaEnDisco is null)
            {
                ResultadoPrueba.Text = Textos.T("Ver_CuentagotasSinImagen");
                return;
            }

            var punto = e.GetPosition(VistaPrueba);
            var color = MuestreoDeColor.HexBajoElClic(fotogramaEnDisco, punto.X, punto.Y,
                VistaPrueba.ActualWidth, VistaPrueba.ActualHeight);

            // Sobre las barras negras de la imagen ampliada no hay nada que tomar:
            // no se deja puesto un color cualquiera sin que se haya medido.
            if (color is null)
            {
                ResultadoPrueba.Text = Textos.T("Ver_CuentagotasFuera");
                return;
            }

            SelectorColor.Valor = color;
            Guardar();
            PonerLosRotulos();
            DesarmarElCuentagotas();
            ResultadoPrueba.Text = Textos.T("Ver_CuentagotasHecho", color);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or InvalidOperationException or OutOfMemoryException or NotSupportedException)
        {
            DesarmarElCuentagotas();
            ResultadoPrueba.Text = Textos.T("Vis_NoSePudoHacerPrueba", ex.Message);
        }
        finally
        {
            fotogramaEnDisco?.Dispose();
        }
    }
}
