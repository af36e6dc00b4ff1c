using Material.Icons;
using Material.Icons.WPF;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;

namespace TorvoTec.App.Controles;

/// <summary>
/// La tarjeta de la cámara: qué modelo está conectado, en qué estado, con qué carga, y un botón
/// de «buscar». Con más de una cámara conectada muestra una lista para elegir cuál usar.
/// </summary>
public partial class TarjetaDeCamara : UserControl
{
    /// <summary>
    /// Se pidió buscar la cámara a mano. La tarjeta muestra que está buscando y, si en doce
    /// segundos no llega un estado nuevo, vuelve a «sin cámara» para poder probar otra vez.
    /// </summary>
    public event Action? BuscarSolicitado;

    /// <summary>
    /// Se eligió en la lista qué cámara usar, entre varias conectadas; lleva su identificador.
    /// </summary>
    public event Action<string>? CamaraElegida;

    bool _cargando;
    bool _buscandoAMano;
    DispatcherTimer? _finDeLaEspera;
    EstadoDeCamara? _ultimoEstado;
    /// <summary>
    /// This is separate from _ultimoEstado because null is itself a state to show. Before the first
    /// Mostrar, a language change repaints nothing.
    /// </summary>
    bool _pintado;
    CamaraConectada[] _camaras = [];

    public TarjetaDeCamara()
    {
        InitializeComponent();
        // Al cambiar el idioma se repinta el último estado mostrado.
        Textos.AlCambiarElIdioma(this, () => { if (_pintado) Mostrar(_ultimoEstado); });
    }

    /// <summary>Sin la zona de textos y con márgenes laterales más estrechos.</summary>
    public bool Compacto
    {
        set
        {
            ZonaDeTextos.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            Raiz.Margin = value ? new Thickness(2, 6, 2, 6) : new Thickness(6, 6, 6, 6);
        }
    }

    public void Mostrar(EstadoDeCamara? estado)
    {
        _ultimoEstado = estado;
        _pintado = true;
        // Any new state ends a manual search and cancels its twelve-second wait.
        _finDeLaEspera?.Stop();
        _buscandoAMano = false;
        var buscando = EstadoDeCamara.SeEstaBuscando(estado);
        Buscando(buscando);

        if (estado is { Conectada: true })
        {
            Nombre.Text = $"{estado.Fabricante} {estado.Nombre}".Trim();
            // The text is shown without the parentheses around it.
            PonerEstado("PincelExito", Textos.T("Edi_Estado_Conectada").Trim('(', ')'));
            Icono.Kind = MaterialIconKind.CameraIris;
            PintarBateria(estado.Bateria);
            BotonBuscar.Visibility = Visibility.Collapsed;
            ToolTip = $"{Nombre.Text}: {Estado.Text}";
        }
        else
        {
            // Mientras se busca, el botón sigue a la vista pero apagado.
            Nombre.Text = Textos.T(buscando ? "Hud_Camara_Buscando" : "Edi_Sin_Camara");
            PonerEstado(buscando ? "PincelAviso" : "PincelError",
                Textos.T(buscando ? "Hud_Camara_Buscando_Detalle" : "Hud_Camara_Sin_Conexion"));
            Icono.Kind = MaterialIconKind.CameraOffOutline;
            CajaBateria.Visibility = Visibility.Collapsed;
            BotonBuscar.Visibility = Visibility.Visible;
            BotonBuscar.IsEnabled = !buscando;
            // The hint appears only for a known state. With a null state, or while searching,
            // there is no tooltip.
            ToolTip = !buscando && estado != null ? Textos.T("Hud_Camara_Pista") : null;
        }
        MostrarLista(estado);
    }

    void PonerEstado(string pincel, string texto)
    {
        Punto.SetResourceReference(Shape.FillProperty, pincel);
        Estado.Text = texto;
    }
    // El icono de cámara y el aro giratorio se turnan; el giro corre solo mientras se muestra.
    void Buscando(bool buscando)
    {
        Icono.Visibility = buscando ? Visibility.Collapsed : Visibility.Visible;
        Girador.Visibility = buscando ? Visibility.Visible : Visibility.Collapsed;
        Giro.BeginAnimation(RotateTransform.AngleProperty,
            buscando ? new DoubleAnimation(0, 360, System.TimeSpan.FromSeconds(1))
                { RepeatBehavior = RepeatBehavior.Forever } : null);
    }

    // La lista solo aparece con más de una cámara: con una, el rótulo de siempre. Nunca se
    // toca con la desplegable abierta — se la llevaría a medio clic — y al rellenarla no se
    // toma la selección como una elección (`_cargando`).
    void MostrarLista(EstadoDeCamara? estado)
    {
        if (ListaCamaras.IsDropDownOpen) return;
        // A null state counts as having no cameras.
        _camaras = estado?.Camaras ?? [];
        if (_camaras.Length < 2)
        {
            ListaCamaras.Visibility = Visibility.Collapsed;
            Nombre.Visibility = Visibility.Visible;
            return;
        }
        _cargando = true;
        try
        {
            ListaCamaras.ItemsSource = EleccionDeCamara.Rotulos(_camaras);
            // estado is non-null here, since two or more cameras came from it. A disconnected
            // state leaves nothing selected, and an Id missing from the list also gives -1.
            ListaCamaras.SelectedIndex = !estado.Conectada ? -1
                : System.Array.FindIndex(_camaras, c => c.Id == estado.Id);
            ListaCamaras.Visibility = Visibility.Visible;
            Nombre.Visibility = Visibility.Collapsed;
        }
        finally { _cargando = false; }
    }

    // Por debajo del 20 % en error, por debajo del 40 % en aviso, y si no, en éxito.
    // `carga < 0` es que no hay dato de batería y oculta el indicador entero.
    void PintarBateria(int carga)
    {
        if (carga < 0) { CajaBateria.Visibility = Visibility.Collapsed; return; }
        // For example, 19 gives error and Battery10, 35 gives warning and Battery30, 55 gives
        // Battery50, and 70 or more gives Battery90.
        var (pincel, icono) = carga < 20 ? ("PincelError", MaterialIconKind.Battery10)
            : carga < 40 ? ("PincelAviso", MaterialIconKind.Battery30)
            : carga < 70 ? ("PincelExito", MaterialIconKind.Battery50)
            : ("PincelExito", MaterialIconKind.Battery90);
        CajaBateria.Visibility = Visibility.Visible;
        TextoBateria.Text = $"{carga} %";
        IconoBateria.Kind = icono;
        TextoBateria.SetResourceReference(TextBlock.ForegroundProperty, pincel);
        IconoBateria.SetResourceReference(Control.ForegroundProperty, pincel);
        // El fondo, el mismo tono al 16 %: una copia del pincel, que el recurso no se toca.
        if (FindResource(pincel) is SolidColorBrush brocha)
            CajaBateria.Background = new SolidColorBrush(brocha.Color) { Opacity = 0.16 };
        CajaBateria.ToolTip = Textos.T("Edi_Bateria_De_La_Camara", Textos.T("Ui_Camara"), carga);
    }

    void AlBuscar(object sender, RoutedEventArgs e)
    {
        // Further clicks are ignored until a new state arrives or the wait runs out.
        if (_buscandoAMano) return;
        // Repinta y espera; se da por vencido a los doce segundos para volver a poder probar.
        _buscandoAMano = true;
        BotonBuscar.IsEnabled = false;
        Buscando(true);
        Nombre.Text = Textos.T("Hud_Camara_Buscando");
        PonerEstado("PincelAviso", Textos.T("Hud_Camara_Buscando_Detalle"));
        (_finDeLaEspera ?? (_finDeLaEspera = new() { Interval = System.TimeSpan.FromSeconds(12) }))
            .Tick -= AlAcabarLaEspera;
        _finDeLaEspera.Tick += AlAcabarLaEspera;
        _finDeLaEspera.Start();
        // Raised last, so a handler that calls Mostrar right away replaces this searching view and
        // stops the timer.
        BuscarSolicitado?.Invoke();
    }

    void AlAcabarLaEspera(object? remitente, System.EventArgs e)
    {
        // A DispatcherTimer keeps ticking until stopped, so stopping it here makes the wait fire
        // only once.
        _finDeLaEspera?.Stop();
        _buscandoAMano = false;
        Buscando(false);
        Nombre.Text = Textos.T("Edi_Sin_Camara");
        PonerEstado("PincelError", Textos.T("Hud_Camara_Sin_Conexion"));
        BotonBuscar.IsEnabled = true;
        ToolTip = Textos.T("Hud_Camara_Pista");
    }

    void AlElegir(object sender, SelectionChangedEventArgs e)
    {
        if (_cargando) return;
        var indice = ListaCamaras.SelectedIndex;
        // SelectedIndex is -1 when the selection is cleared. The upper bound guards against an
        // index past the current list.
        if (indice < 0 || indice >= _camaras.Length) return;
        CamaraElegida?.Invoke(_camaras[indice].Id);
    }
}
