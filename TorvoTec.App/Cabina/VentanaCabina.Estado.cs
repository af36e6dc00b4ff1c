using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorvoTec.App.Controles;
using TorvoTec.App.VistaModelo;
using TorvoTec.App.Vistas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Media;
using TorvoTec.RedLocal;
using TorvoTec.Storage;

namespace TorvoTec.App.Cabina;

/// <summary>
/// Lo que la ventana recuerda mientras vive: el evento abierto y sus carpetas, la sesión en curso,
/// lo que hay en pantalla, los relojes y las medidas fijas de la cabina.
/// </summary>
public partial class VentanaCabina
{
    // ---------------------------------------------------------------- medidas

    /// <summary>El ancho al que se cargan las miniaturas de las fotos.</summary>
    private const int AnchoDeMiniatura = 440;

    /// <summary>El ancho al que se carga la foto que se repasa.</summary>
    private const int AnchoDeRevision = 1920;

    /// <summary>Por debajo de este ancho de ventana el panel del operador va compacto.</summary>
    private const double AnchoParaElPanelCompleto = 1280;

    /// <summary>El hueco de arriba del inicio y de la sección de la cámara.</summary>
    private const double HuecoDeArriba = 37;

    /// <summary>Los segundos de cada paso del splash y del artista, y de cada latido de la llamada a empezar.</summary>
    private const double SegundosPorPaso = 6;

    /// <summary>El lado de cada ficha de la galería.</summary>
    private const double LadoDeFicha = 240;

    /// <summary>El lado de la llamada a empezar del inicio.</summary>
    private const double LadoDeLlamadaAEmpezar = 180;

    /// <summary>Lo que se ve el candado.</summary>
    private const double OpacidadDelCandado = 0.6;

    /// <summary>La parte de la pantalla a partir de la cual una capa del inicio cuenta como grande.</summary>
    private const double ParteDeUnaCapaGrande = 0.6;

    /// <summary>Los segundos del latido del icono del splash.</summary>
    private const double SegundosDelLatidoDelSplash = 0.6;

    /// <summary>Lo que se deja el teclado del PIN abierto sin que nadie lo toque.</summary>
    private static readonly TimeSpan EsperaDelPin = TimeSpan.FromSeconds(30);

    // ---------------------------------------------------------------- servicios

    private readonly RepositorioDeEventos _repositorio;
    private readonly IFuenteDeCamara _camara;
    private readonly VistaDeEventos _vistaDeEventos;
    /// <summary>
    /// A null event means none is open, and most screen methods return early when it is null.
    /// </summary>
    private Evento? _evento;
    private Plantilla? _plantilla;
    private EstructuraDeCarpetas? _carpetas;
    private RepositorioDeSesiones? _sesiones;
    private AccionesDeCabina? _acciones;
    private MotorDeSesion? _motor;
    /// <summary>
    /// The cross cancels this; the failure alert is skipped once it is cancelled or null.
    /// </summary>
    private CancellationTokenSource? _sesionEnCurso;
    private ServidorDeRedLocal? _redLocal;
    private PanelDeAjustesGenerales? _ajustesGenerales;
    /// <summary>
    /// Null whenever there is nothing for the live chroma to process.
    /// </summary>
    private CromaEnVivo? _cromaEnVivo;
    private GrabadorDeVistaEnVivo? _grabador;

    // ---------------------------------------------------------------- relojes

    private DispatcherTimer? _relojDeLaMarca;
    private DispatcherTimer? _relojDeLaLicencia;
    private DispatcherTimer? _relojDeLaRed;
    private DispatcherTimer? _relojDeGrabacion;
    private DispatcherTimer? _relojDelPlan;
    private DispatcherTimer? _relojDeActualizaciones;
    private DispatcherTimer? _printConfirmationTimer;
    private DispatcherTimer? _vigilanteDeBloqueo;
    private DispatcherTimerLigero? _temporizadorFinal;
    private DispatcherTimerLigero? _relojDelMensaje;
    private DispatcherTimerLigero? _relojDelSplash;
    private DispatcherTimerLigero? _relojDelArtista;

    // ---------------------------------------------------------------- respuestas que se esperan

    private TaskCompletionSource<bool>? _respuestaDeConfirmacion;
    private TaskCompletionSource<string?>? _respuestaDeTexto;
    /// <summary>
    /// Set only while waiting for a manual approval, and cleared on every exit from that wait.
    /// </summary>
    private TaskCompletionSource? _photoApproval;
    private Action? _alAceptarPin;

    // ---------------------------------------------------------------- banderas

    private bool _arrancandoSesion;
    private bool _entrandoEnSesion;
    private bool _approveOnItsOwn;
    private bool _pantallaCompleta;
    private bool _configuracionDesdeEventos;
    /// <summary>
    /// Set when a review photo is shown, so capture frames do not replace it.
    /// </summary>
    private bool _vistaCongelada;
    private bool _vistaDeInicioPedida;
    private bool _filtroDelInicio;
    /// <summary>
    /// While set, the cross keeps its cross icon and cancelling does not return to the start
    /// screen.
    /// </summary>
    private bool _retomandoFoto;
    private bool _sonarAlDisparar;
    private bool _eligioSeguir;
    private bool _balanceRead;
    private bool _proConocido;
    private bool _planDelInicio;

    // ---------------------------------------------------------------- lo que hay en pantalla

    private string? _tiraMostrada;
    private string? _gifMostrado;
    /// <summary>
    /// When this differs from _printSession, showing a result resets the print button.
    /// </summary>
    private string? _sesionMostrada;
    private string? _printSession;
    /// <summary>
    /// Null when the QR has no local link; enlarging the QR then shows a notice.
    /// </summary>
    private string? _urlDelQr;
    private OrigenDelQr _origenDelQr;
    /// <summary>
    /// When set, it replaces the real local link.
    /// </summary>
    private string? _enlaceDeMuestra;
    /// <summary>
    /// Drives the result title when there is no active session.
    /// </summary>
    private ModoCaptura _modoDeLaMuestra;
    private int _hojasDeLaSesion;
    /// <summary>
    /// Increases with every clip opening, so a late 4-second check for an older clip is ignored.
    /// </summary>
    private int _aperturaDelGif;
    private int _copyFitRetries;
    private string? _ultimaFoto;
    private byte[]? _ultimoFotograma;
    private BitmapImage? _fotogramaPendiente;
    private int _pintadoPedido;
    private Transform? _giroDeVista;
    private (bool Espejo, int Giro)? _claveDelGiroDeVista;
    private UIElement? _pantallaAntesDelPin;
    private UIElement? _ultimaPantallaApuntada;
    /// <summary>
    /// Null until the cross exists; until then, updating it does nothing.
    /// </summary>
    private Grid? _botonAspa;
    private Func<(string Arriba, string Ventana)>? _titulo;
    private int _freeTrials;
    private string? _versionAvisada;

    // ---------------------------------------------------------------- cámara

    private EstadoDeCamara? _estadoDeLaCamara;
    private string? _ultimoAvisoDeCamara;
    private (string? Guardada, string Adoptada)? _camaraAdoptada;
    private string? _elegidaVista;
    private (string Id, long Cuando)? _ultimaCamaraPedida;

    // ---------------------------------------------------------------- cuenta atrás, grabación, splash

    private int _ultimaCuenta;
    private double _largoDelBorde;
    private TimeSpan _duracionDeLaToma;
    private int _pasoDelSplash;
}
