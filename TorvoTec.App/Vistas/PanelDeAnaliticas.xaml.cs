/*
 * Builds a read-only analytics view for one event. The constructor reads that event's sessions for
 * the current account from the activity history and computes the aggregate figures once. Pintar
 * then rebuilds every section from those stored values: the figure cards, the hour histogram, the
 * per-mode breakdown and the latest sessions table. Pintar runs at construction and again on each
 * language change. The hour and mode painters are static and work only on the controls and
 * resource element they are given. The close handlers only raise Cerrado and leave removing the
 * panel to whoever listens.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Media;
using TorvoTec.Storage;
using Material.Icons;
using Material.Icons.WPF;

namespace TorvoTec.App.Vistas;

/// Las analíticas de un evento elegido: las cifras, un histograma de sus
/// horas punta, el reparto por modos y las últimas sesiones, leídos del
/// historial.
///
/// Se cierra con «×», «Cerrar», Escape o un toque fuera de la tarjeta.
public partial class PanelDeAnaliticas : UserControl
{
    /// <summary>
    /// The event, its computed figures and its session list are set once in the constructor. A
    /// language change repaints from these same values without rereading the history.
    /// </summary>
    private readonly Evento _evento;
    private readonly AnaliticaDelEvento _datos;
    private readonly IReadOnlyList<Sesion> _sesiones;

    /// Los pasos de la guía paso a paso. Son las cifras, las barras, el
    /// reparto y las sesiones por donde el operador da los resultados de un acto.
    public IReadOnlyList<PasoDeGuia> PasosDeLaGuia() => new[]
    {
        new PasoDeGuia(Cifras, Textos.T("GuiaAna_Cifras_Titulo"), Textos.T("GuiaAna_Cifras_Texto")),
        new PasoDeGuia(Barras, Textos.T("GuiaAna_Barras_Titulo"), Textos.T("GuiaAna_Barras_Texto")),
        new PasoDeGuia(Reparto, Textos.T("GuiaAna_Reparto_Titulo"), Textos.T("GuiaAna_Reparto_Texto")),
        new PasoDeGuia(FilasDeSesiones, Textos.T("GuiaAna_Sesiones_Titulo"), Textos.T("GuiaAna_Sesiones_Texto")),
    };

    /// Se lanza cuando el panel pide cerrarse.
    public event Action? Cerrado;

    public PanelDeAnaliticas(Evento evento)
    {
        // Must run before anything else, because it creates the named elements (Cifras, Barras,
        // Reparto, FilasDeSesiones, Titulo…) that Pintar fills.
        InitializeComponent();
        _evento = evento;
        var todas = HistorialDeActividad.DelEvento(
            new RegistroDeActividad(App.CarpetaDeDatosEnUso), evento, RepositorioDeEventos.CuentaActual);
        // The figures are computed from the same list that feeds the sessions table, so the cards
        // and the rows describe the same history.
        _datos = AnaliticaDelEvento.Calcular(todas);
        _sesiones = todas;
        Pintar(_datos, _sesiones);

        // Cambiar de idioma encima refresca los rótulos y los formatos de fecha.
        Textos.AlCambiarElIdioma(this, () => Pintar(_datos, _sesiones));
    }

    /// <summary>
    /// Pintar can run more than once because it empties the four containers before refilling them.
    /// </summary>
    private void Pintar(AnaliticaDelEvento datos, IReadOnlyList<Sesion> sesiones)
    {
        // Without these clears, each language change would stack a second set of cards, bars, mode
        // rows and session rows under the first.
        Cifras.Children.Clear();
        Barras.Items.Clear();
        Reparto.Children.Clear();
        FilasDeSesiones.Children.Clear();

        Titulo.Text = Textos.T("Vis_AnaliticasDe", _evento.Nombre);
        // The date range appears only when both the first and the last session exist. The average
        // duration is appended only when present, in minutes with at most one decimal in the
        // current culture: 12.0 gives "12" and 7.5 gives "7.5".
        Subtitulo.Text = datos.Primera is { } primera && datos.Ultima is { } ultima
            ? Textos.T("Vis_RangoDeFechas", Textos.DiaYHora(primera.LocalDateTime), Textos.DiaYHora(ultima.LocalDateTime)) +
              (datos.DuracionMedia is { } media ? Textos.T("Vis_DuracionMedia", media.TotalMinutes.ToString("0.#")) : "")
            : Textos.T("Vis_SinSesionesTodavia");

        // Las cifras grandes: sesiones, fotos, hojas impresas y animaciones.
        Cifra(MaterialIconKind.ViewGrid, datos.Sesiones, Textos.T("Vis_CifraSesiones"));
        Cifra(MaterialIconKind.Image, datos.Fotos, Textos.T("Ui_Fotos_2"));
        Cifra(MaterialIconKind.Printer, datos.HojasImpresas, Textos.T("Ui_Hojas_Impresas"));
        Cifra(MaterialIconKind.ContentSave, datos.Animaciones, Textos.T("Vis_CifraGifYVideos"));

        PintarHoras(this, datos, Barras, TextoHoraPunta, SinDatosHora);
        PintarReparto(this, datos, Reparto);

        PintarSesiones(sesiones);
    }

    /// Una cifra grande en su tarjeta.
    private void Cifra(MaterialIconKind icono, object valor, string rotulo)
    {
        // A fresh card is built on every paint. The 12-unit right margin separates it from the
        // next card in Cifras.
        var caja = new Border
        {
            Style = (Style)FindResource("Tarjeta"),
            Background = (Brush)FindResource("PincelFondo"),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 12, 0),
        };
        // The square behind the icon is the accent colour at 16% opacity. SetResourceReference
        // keeps it tied to the resource if that resource changes later, unlike the brushes read
        // once with FindResource.
        var circulo = new Border { CornerRadius = new CornerRadius(10), Opacity = 0.16 };
        circulo.SetResourceReference(Border.BackgroundProperty, "PincelAcento");
        var marca = new Grid { Width = 36, Height = 36, HorizontalAlignment = HorizontalAlignment.Left };
        marca.Children.Add(circulo);
        marca.Children.Add(new MaterialIcon
        {
            Kind = icono,
            Width = 18,
            Height = 18,
            Foreground = (Brush)FindResource("PincelMarcaSobreOscuro"),
        });

        var pila = new StackPanel();
        pila.Children.Add(marca);
        // The value arrives as object, so Convert.ToString formats whatever numeric type the
        // figure has using the current culture.
        pila.Children.Add(new TextBlock
        {
            Text = Convert.ToString(valor, CultureInfo.CurrentCulture),
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 10, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, // un número largo se recorta: no empuja la tarjeta
        });
        pila.Children.Add(new TextBlock { Text = rotulo, Style = (Style)FindResource("TextoPequeno") });
        caja.Child = pila;
        Cifras.Children.Add(caja);
    }

    /// Las horas punta como un histograma: una barra por hora del día, desde
    /// la primera hora con sesiones hasta la última. Las horas intermedias sin
    /// sesiones cuentan cero y dejan su barra mínima. La hora punta va en acento.
    internal static void PintarHoras(FrameworkElement recursos, AnaliticaDelEvento datos,
        ItemsControl barras, TextBlock horaPunta, UIElement sinDatos)
    {
        barras.Items.Clear();
        horaPunta.Text = string.Empty;
        // The "no data" element shows only when there are no sessions, and then no bars are drawn.
        sinDatos.Visibility = datos.Sesiones == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (datos.Sesiones == 0)
        {
            return;
        }

        const double alturaMaxima = 120;
        // First and Last throw when no hour has a positive count, so they sit after the
        // zero-sessions return. PorHora is indexed by hour from 0 to 23.
        var primera = Enumerable.Range(0, 24).First(h => datos.PorHora[h] > 0);
        var ultima = Enumerable.Range(0, 24).Last(h => datos.PorHora[h] > 0);
        // The tallest hour sets the scale. Example: with a peak of 10, an hour with 5 sessions
        // gets 120 × 5 / 10 = 60 units of height.
        var cuantas = datos.PorHora.Max();
        horaPunta.Text = Textos.T("Vis_MasCola", $"{datos.HoraPunta:00}");

        // The range includes both ends. If sessions fall only at 14h and 18h, five columns 14h to
        // 18h are drawn, and 15h to 17h get the 4-unit minimum bar with no number above.
        for (var hora = primera; hora <= ultima; hora++)
        {
            var valor = datos.PorHora[hora];
            var columna = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(3, 0, 3, 0),
            };
            columna.Children.Add(new TextBlock
            {
                Text = valor == 0 ? "" : valor.ToString(CultureInfo.CurrentCulture),
                Style = (Style)recursos.FindResource("TextoPequeno"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            // Math.Max keeps a zero hour visible as a 4-unit stub instead of vanishing. Only the
            // column equal to HoraPunta is painted with the accent brush.
            columna.Children.Add(new Border
            {
                Height = Math.Max(4, alturaMaxima * valor / cuantas),
                CornerRadius = new CornerRadius(6, 6, 2, 2),
                Background = (Brush)recursos.FindResource(hora == datos.HoraPunta ? "PincelAcento" : "PincelBorde"),
                Margin = new Thickness(0, 4, 0, 6),
                ToolTip = Textos.T("Vis_HoraSesiones", hora.ToString("00"), valor),
            });
            columna.Children.Add(new TextBlock
            {
                Text = $"{hora:00}h",
                Style = (Style)recursos.FindResource("TextoPequeno"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            barras.Items.Add(columna);
        }
    }

    /// El reparto del historial entre los modos, uno por fila con su barra y
    /// su número. El modo animado se rotula «GIF».
    internal static void PintarReparto(FrameworkElement recursos, AnaliticaDelEvento datos, Panel reparto)
    {
        // The method clears its target first, so repeated calls do not duplicate rows.
        reparto.Children.Clear();
        // The list order fixes the row order. A mode absent from PorModo reads as 0 and still gets
        // its row.
        var modos = new List<(MaterialIconKind Icono, string Nombre, int Cuantas)>
        {
            (MaterialIconKind.Image, Textos.T("Ui_Foto"), datos.PorModo.GetValueOrDefault(ModoCaptura.Foto)),
            (MaterialIconKind.Robot, Textos.T("Ui_FotoIa"), datos.PorModo.GetValueOrDefault(ModoCaptura.AiPhoto)),
            (MaterialIconKind.ContentSave, "GIF", datos.PorModo.GetValueOrDefault(ModoCaptura.Gif)),
            (MaterialIconKind.Loop, Textos.T("Ui_Boomerang"), datos.PorModo.GetValueOrDefault(ModoCaptura.Boomerang)),
            (MaterialIconKind.Video, Textos.T("Ui_Video"), datos.PorModo.GetValueOrDefault(ModoCaptura.Video)),
            (MaterialIconKind.EmojiHappyOutline, Textos.T("Ui_Sticker"), datos.PorModo.GetValueOrDefault(ModoCaptura.Sticker)),
            (MaterialIconKind.BrushVariant, Textos.T("Ui_Caricatura"), datos.PorModo.GetValueOrDefault(ModoCaptura.Caricatura)),
        };
        // The floor of 1 keeps the divisor non-zero when every mode is 0, so all fills get width 0
        // rather than an invalid width. Example: Foto 8 and Gif 2 give a maximum of 8, so the Gif
        // fill covers a quarter of its lane.
        var maximo = Math.Max(1, modos.Max(m => m.Cuantas));

        foreach (var (icono, nombre, cuantas) in modos)
        {
            // The columns are icon (28), name (90), bar (remaining width) and count (40).
            var fila = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

            fila.Children.Add(new MaterialIcon
            {
                Kind = icono,
                Width = 18,
                Height = 18,
                Foreground = (Brush)recursos.FindResource("PincelTextoTenue"),
            });
            var etiqueta = new TextBlock { Text = nombre, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(etiqueta, 1);
            fila.Children.Add(etiqueta);

            // La barra, a su anchura dentro de su columna: la del modo que más
            // ha hecho es la que llena el carril.
            var carril = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = (Brush)recursos.FindResource("PincelBorde"),
            };
            var relleno = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = (Brush)recursos.FindResource("PincelAcento"),
            };
            var barra = new Grid { VerticalAlignment = VerticalAlignment.Center };
            barra.Children.Add(carril);
            barra.Children.Add(relleno);
            // The width of the star column is only known after layout, so the fill is sized
            // whenever the bar's grid changes size. Each lambda captures its own row's count and
            // the shared maximum.
            barra.SizeChanged += (_, e) => relleno.Width = e.NewSize.Width * cuantas / maximo;
            Grid.SetColumn(barra, 2);
            fila.Children.Add(barra);

            var numero = new TextBlock
            {
                Text = cuantas.ToString(CultureInfo.CurrentCulture),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
            };
            Grid.SetColumn(numero, 3);
            fila.Children.Add(numero);

            reparto.Children.Add(fila);
        }
    }

    /// Cada sesión como una fila de la tabla: cuándo, modo, fotos e hojas.
    private void PintarSesiones(IReadOnlyList<Sesion> sesiones)
    {
        // With an empty list the placeholder is shown and no rows are added.
        if (sesiones.Count == 0)
        {
            SinSesiones.Visibility = Visibility.Visible;
            return;
        }

        // Only the 30 most recent sessions are listed, newest first by start time.
        foreach (var sesion in sesiones.OrderByDescending(s => s.Inicio).Take(30))
        {
            var fila = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            // The date, mode and photos columns have fixed widths. The sheets column takes
            // whatever width remains.
            foreach (var ancho in new[] { 150, 120, 90 })
            {
                fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ancho) });
            }

            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Celda(fila, 0, Textos.DiaYHora(sesion.Inicio.LocalDateTime));
            Celda(fila, 1, Textos.ModeName(sesion.Modo));
            Celda(fila, 2, sesion.NumeroDeFotos.ToString(CultureInfo.CurrentCulture));
            Celda(fila, 3, sesion.HojasImpresas.ToString(CultureInfo.CurrentCulture));
            FilasDeSesiones.Children.Add(fila);
        }
    }

    /// <summary>
    /// Places one trimmed text cell in the given column of a row. With tenue set, it dims the text
    /// using an application-level brush rather than the panel's resources.
    /// </summary>
    private static void Celda(Grid fila, int columna, string texto, bool tenue = false)
    {
        var celda = new TextBlock { Text = texto, TextTrimming = TextTrimming.CharacterEllipsis };
        if (tenue)
        {
            celda.Foreground = (Brush)Application.Current.FindResource("PincelTextoTenue");
        }

        Grid.SetColumn(celda, columna);
        fila.Children.Add(celda);
    }

    /// Abre la carpeta del material del evento en el Explorador.
    private void AlAbrirCarpeta(object sender, RoutedEventArgs e)
    {
        var carpeta = _evento.CarpetaDeDatos;
        // The method does nothing when the event has no data folder or that folder is gone.
        if (carpeta is null || !Directory.Exists(carpeta))
        {
            return;
        }

        // It also stops silently when the folder structure yields no visible material folder.
        var materiales = new EstructuraDeCarpetas(carpeta).CarpetaVisibleDeMaterial();
        if (materiales is null)
        {
            return;
        }

        AbrirEnWindows.Abrir(materiales);
    }

    /// <summary>
    /// Only raises Cerrado. The panel does not detach or hide itself.
    /// </summary>
    private void AlCerrar(object sender, RoutedEventArgs e) => Cerrado?.Invoke();

    /// Un toque fuera de la tarjeta también cierra.
    private void AlPulsarFuera(object sender, MouseButtonEventArgs e) => Cerrado?.Invoke();

    /// Los toques dentro de la tarjeta no llegan al fondo.
    private void AlPulsarTarjeta(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// Escape cierra: el operador no tiene que ir a buscar la «×».
    private void AlPulsarTecla(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Marking the key as handled keeps Escape from reaching other handlers after the panel has
        // asked to close.
        e.Handled = true;
        Cerrado?.Invoke();
    }
}
