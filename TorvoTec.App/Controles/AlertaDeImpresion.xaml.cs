using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Material.Icons;
using Material.Icons.WPF;
using TorvoTec.App.Cabina;
using TorvoTec.App.Idiomas;
using TorvoTec.Printing;

namespace TorvoTec.App.Controles;

/// <summary>
/// El aviso grande de imprimir, que cuenta el trabajo por etapas. En Windows son
/// dos; en el labión, cinco, porque allí el WCM le dice al mundo qué le hace a
/// cada copia. Cada impresora tiene sus etapas, y la lista se arma aquí según
/// el mundo.
/// </summary>
/// <remarks>
/// Se cierra sola al cabo de un rato de no decir nada el WCM, y la puede cerrar
/// el operador: mientras haya papel hay foto, y el aviso no es un candado. No es
/// un diálogo, así que no tiene Abrir: se le mira, no se le posee.
/// </remarks>
public partial class AlertaDeImpresion : UserControl
{
    // Cuánto se queda la tarjeta de pie después de imprimir — y cuánto sin decir
    // nada antes de marcharse, por si se olvida.
    private static readonly TimeSpan CierreTrasTerminar = TimeSpan.FromSeconds(3.5);
    private static readonly TimeSpan CierreSinNoticias = TimeSpan.FromSeconds(75);

    private readonly List<(Border Punto, TextBlock Texto, MaterialIcon Marca, Ellipse Cargando)> _filas = [];
    private readonly (EtapaDelTrabajo Etapa, string Texto, MaterialIconKind Icono)[] _pasos;
    private DispatcherTimer? _cierre;
    /// <summary>
    /// -1 means nothing has been painted yet, so the first Avanzar call (step 0) always counts as a
    /// move and paints.
    /// </summary>
    private int _actual = -1;
    private bool _cerrado;

    public AlertaDeImpresion(bool esWcm)
    {
        InitializeComponent();
        Etiqueta.Text = Textos.T("Imp_Prog_Titulo");

        // El camino del labión tiene cinco hitos a la vista; en Windows solo hay
        // dos, y ahí sí vale decir que está en marcha.
        _pasos = esWcm
            ? [(EtapaDelTrabajo.Subiendo, Textos.T("Imp_Prog_Subiendo"), MaterialIconKind.CloudUploadOutline),
               (EtapaDelTrabajo.Recibido, Textos.T("Imp_Prog_Recibido"), MaterialIconKind.PrinterCheck),
               (EtapaDelTrabajo.Enviado, Textos.T("Imp_Prog_Enviado"), MaterialIconKind.PrinterOutline),
               (EtapaDelTrabajo.Imprimiendo, Textos.T("Imp_Prog_Imprimiendo"), MaterialIconKind.Printer),
               (EtapaDelTrabajo.Listo, Textos.T("Imp_Prog_Listo"), MaterialIconKind.Check)]
            : [(EtapaDelTrabajo.Subiendo, Textos.T("Imp_Prog_SubiendoWindows"), MaterialIconKind.PrinterOutline),
               (EtapaDelTrabajo.Listo, Textos.T("Imp_Prog_ListoWindows"), MaterialIconKind.Check)];

        foreach (var (_, texto, _) in _pasos)
            Pasos.Children.Add(CrearLaFila(texto));

        Loaded += (_, _) => AlEntrar();
        // Unloading stops the timer. A card taken off screen before the timer fires will not raise
        // Cerrado on its own.
        Unloaded += (_, _) => PararAnimaciones();

        // This runs before the control is loaded. It paints step 0 and starts the 75-second timer,
        // so the card can close itself even if no notice ever arrives.
        Avanzar(EtapaDelTrabajo.Subiendo, null);
    }

    /// <summary>Salta una sola vez, cuando la tarjeta se marcha.</summary>
    public event EventHandler? Cerrado;

    /// <summary>Si lo quitó el operador, y no el tiempo.</summary>
    public bool CerradoPorElOperador { get; private set; }

    public void Avanzar(EtapaDelTrabajo etapa, string? incidencia)
    {
        // Once closed, later notices change nothing and no new timer is scheduled.
        if (_cerrado) return;

        // The comparison uses the enum's declared order. On the Windows list, Enviado or
        // Imprimiendo land on index 1 (Listo).
        var punto = Array.FindIndex(_pasos, p => p.Etapa == etapa);
        // Una etapa que no está en la línea de esta impresora cae en el último
        // paso si va más allá de Subiendo, y si no en el primero.
        if (punto < 0) punto = etapa > EtapaDelTrabajo.Subiendo ? _pasos.Length - 1 : 0;

        // Nunca hacia atrás: una tarjeta que se encoge porque unos avisos llegaran
        // fuera de orden desmentiría lo que el operador acaba de leer.
        if (punto >= _actual)
        {
            // A repeated stage does not repaint, but it still refreshes the incident box and
            // restarts the timer below.
            var mueve = punto != _actual;
            _actual = punto;
            if (mueve) PintarLaEtapa();
        }

        CajaDeIncidencia.Visibility = string.IsNullOrWhiteSpace(incidencia) ? Visibility.Collapsed : Visibility.Visible;
        // A null incident leaves the text empty. A whitespace-only incident still goes through
        // Describir, but its box stays collapsed.
        TextoDeLaIncidencia.Text = incidencia is null ? "" : IncidenciasDelWcm.Describir(incidencia);

        // Cada aviso reinicia la cuenta: el WCM sigue contestando, así que la
        // tarjeta sigue viva.
        ProgramarElCierre(etapa == EtapaDelTrabajo.Listo ? CierreTrasTerminar : CierreSinNoticias);
    }

    /// <summary>El llamador pudo dar por buena la foto sin que nadie contestara: ya está, hasta luego.</summary>
    public void Terminar() => Avanzar(EtapaDelTrabajo.Listo, null);

    /// <summary>Pinta lo que cambia con cada etapa: el mensaje, el icono y la barra.</summary>
    private void PintarLaEtapa()
    {
        var (_, texto, icono) = _pasos[_actual];
        var final = _pasos[_actual].Etapa == EtapaDelTrabajo.Listo;

        Icono.Kind = icono;
        EscalaDelIcono.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut } });
        EscalaDelIcono.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut } });

        TituloDeLaEtapa.Text = texto;
        TituloDeLaEtapa.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));

        // Nunca del todo vacía: una barra que arrancara en cero parecería no
        // haberse movido nunca.
        var avance = Math.Clamp((double)_actual / Math.Max(1, _pasos.Length - 1), 0.06, 1);
        EscalaDeLaBarra.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(avance, TimeSpan.FromMilliseconds(400)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

        // Al terminar, el anillo completo sustituye al que gira.
        AnilloCompleto.Visibility = final ? Visibility.Visible : Visibility.Collapsed;
        Anillo.Visibility = final ? Visibility.Collapsed : Visibility.Visible;
        // Clearing the animation stops the spin, so the hidden ring no longer runs once the job is
        // done.
        if (final) GiroDelAnillo.BeginAnimation(RotateTransform.AngleProperty, null);

        for (var i = 0; i < _filas.Count; i++)
        {
            var (punto, texto_fila, marca, cargando) = _filas[i];
            // On the final stage every row, including the current one, is marked done. A row is
            // therefore never done and current at the same time.
            var hecho = final || i < _actual;
            var este = !hecho && i == _actual;

            punto.Background = hecho ? (Brush)FindResource("PincelAcento") : Brushes.Transparent;
            punto.BorderBrush = (Brush)FindResource(hecho ? "PincelAcento" : "PincelTextoTenue");
            punto.BorderThickness = new Thickness(hecho ? 0 : 1.5);
            punto.Opacity = hecho || este ? 1 : 0.5;
            marca.Visibility = hecho ? Visibility.Visible : Visibility.Collapsed;
            cargando.Visibility = este ? Visibility.Visible : Visibility.Collapsed;
            texto_fila.FontWeight = este ? FontWeights.SemiBold : FontWeights.Normal;
            texto_fila.Foreground = (Brush)FindResource(hecho || este ? "PincelTexto" : "PincelTextoTenue");
        }
    }

    /// <summary>
    /// La fila de un paso: su punto y su texto, y dentro del punto las dos marcas
    /// que se reparten el estado — el icono del visto y el anillo punteado que
    /// gira mientras ese paso está en marcha.
    /// </summary>
    private UIElement CrearLaFila(string texto)
    {
        var marca = new MaterialIcon { Kind = MaterialIconKind.Check, Width = 14, Height = 14, Foreground = Brushes.White, Visibility = Visibility.Collapsed };

        var cargando = new Ellipse { Width = 18, Height = 18, StrokeThickness = 2.5, StrokeDashCap = PenLineCap.Round, Stroke = (Brush)FindResource("PincelAcento"), Visibility = Visibility.Collapsed, RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform() };
        cargando.StrokeDashArray = new DoubleCollection { 4, 3.2 };
        // Each row's dashed ring starts spinning when it loads and runs for as long as the row
        // exists. Only its visibility follows the stage.
        cargando.Loaded += (_, _) => ((RotateTransform)cargando.RenderTransform).BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });

        var punto = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Margin = new Thickness(0, 0, 12, 0), Child = new Grid { Children = { marca, cargando } } };
        ((Grid)punto.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((Grid)punto.Child).VerticalAlignment = VerticalAlignment.Center;

        var etiqueta = new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(etiqueta, 1);

        var fila = new Grid { Margin = new Thickness(0, 5, 0, 5) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.Children.Add(punto);
        fila.Children.Add(etiqueta);
        // Rows are added in the same order as _pasos, so index i in _filas is step i in
        // PintarLaEtapa.
        _filas.Add((punto, etiqueta, marca, cargando));
        return fila;
    }

    /// <summary>
    /// Entra fundiéndose y creciendo un poco, y arranca el giro del anillo.
    /// </summary>
    private void AlEntrar()
    {
        // Gira desde la entrada: el operador tiene que poder ver de un vistazo
        // que hay algo en marcha, aunque le haya dado por mirar hacia otro lado.
        GiroDelAnillo.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.4)) { RepeatBehavior = RepeatBehavior.Forever });

        Opacity = 0;
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

        EscalaDeEntrada.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        EscalaDeEntrada.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    /// <summary>Cuenta y espera: al final de la cuenta la tarjeta se marcha sola.</summary>
    private void ProgramarElCierre(TimeSpan en)
    {
        // The old timer is stopped before it is replaced, so only the latest interval can close
        // the card.
        _cierre?.Stop();
        _cierre = new DispatcherTimer { Interval = en };
        _cierre.Tick += (_, _) => Cerrar(porElOperador: false);
        _cierre.Start();
    }

    private void PararAnimaciones()
    {
        _cierre?.Stop();
        GiroDelAnillo.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    /// <summary>La tarjeta se marcha sola al cabo de un rato; esto es para el que prefiere quitarla ya.</summary>
    private void AlCerrar(object sender, RoutedEventArgs e) => Cerrar(porElOperador: true);

    /// <summary>
    /// A close requested by code is reported as not done by the operator.
    /// </summary>
    public void CerrarAhora() => Cerrar(porElOperador: false);

    private void Cerrar(bool porElOperador)
    {
        // The flag makes Cerrado fire once, whichever path arrives first: timer, button or code.
        // Later calls keep the first CerradoPorElOperador value.
        if (_cerrado) return;
        _cerrado = true;
        CerradoPorElOperador = porElOperador;
        PararAnimaciones();
        Cerrado?.Invoke(this, EventArgs.Empty);
    }
}
