using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

using MaterialIconKind = Material.Icons.MaterialIconKind;
using MaterialIcon = Material.Icons.WPF.MaterialIcon;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Ayuda;

namespace TorvoTec.App.Vistas;

/// <summary>
/// El pupitre de respuestas: buscador, pastillas de tema y el acordeón de preguntas. Cada
/// acordeón es una tarjeta que se abre y vuelve a cerrarse en su sitio.
///
/// Las preguntas viven en <see cref="PreguntasFrecuentes"/>.
/// </summary>
public partial class CentroDeAyuda : UserControl
{
    /// <summary>
    /// La pantalla se cierra.
    /// </summary>
    public event Action? Cerrado;

    /// <summary>
    /// Se pide la guía inicial: el botón que la vuelve a lanzar.
    /// </summary>
    public event Action? GuiaSolicitada;

    // El tema de la pastilla marcada; nulo cuando están todos. Junto con el texto de la
    // búsqueda decide qué preguntas se pintan.
    private string? _categoria;

    public CentroDeAyuda(bool hayGuia)
    {
        InitializeComponent();

        // El botón de la guía aparece solo si de verdad hay una sección que lanzar.
        BotonGuia.Visibility = hayGuia ? Visibility.Visible : Visibility.Collapsed;

        AnadirCategoria(Textos.T("Vis_Todas"), null, marcada: true);

        foreach (string categoria in PreguntasFrecuentes.Categorias)
        {
            AnadirCategoria(categoria, categoria, marcada: false);
        }

        Pintar();
        Loaded += (_, _) => CampoBusqueda.Focus();
    }

    /// <summary>El botón que cierra, el de la esquina.</summary>
    private void AlCerrar(object sender, RoutedEventArgs e) => Cerrado?.Invoke();

    /// <summary>El botón del pie: pide arrancar o repetir la guía inicial.</summary>
    private void AlLanzarGuia(object sender, RoutedEventArgs e) => GuiaSolicitada?.Invoke();

    /// <summary>
    /// Un clic en el velo —fuera de la tarjeta— también lo cierra. El del cartel no le llega:
    /// la tarjeta marca el evento como atendido en <see cref="AlPulsarTarjeta"/>.
    /// </summary>
    private void AlPulsarFuera(object sender, MouseButtonEventArgs e) => Cerrado?.Invoke();

    /// <summary>
    /// Marca el clic del cartel como atendido para que no llegue hasta el velo y cierre todo.
    /// </summary>
    private void AlPulsarTarjeta(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// Añade una pastilla al panel de temas. Marcarla fija su tema y vuelve a pintar la lista;
    /// la de todas lleva el tema nulo.
    /// </summary>
    private void AnadirCategoria(string texto, string? categoria, bool marcada)
    {
        RadioButton pastilla = new()
        {
            Content = texto,
            Style = (Style)FindResource("PastillaDeCategoria"),
            IsChecked = marcada
        };

        // The handler is attached after IsChecked is set, so the "all" pill starting out checked
        // does not fire it. The first list comes from the explicit call at the end of the
        // constructor.
        pastilla.Checked += (_, _) =>
        {
            // Pills that share a panel behave as one group: checking one unchecks the rest. Only
            // Checked needs handling, and a null topic means every topic.
            _categoria = categoria;
            Pintar();
        };

        Categorias.Children.Add(pastilla);
    }
    #region El buscador y las pastillas

    /// <summary>Escribir filtra por palabras; la pastilla marcada, por tema. Se combinan.</summary>
    private void AlBuscar(object sender, TextChangedEventArgs e)
    {
        // The hint shows only when the field is truly empty. Spaces count as text and hide it.
        PistaBusqueda.Visibility = CampoBusqueda.Text.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        Pintar();
    }

    /// <summary>
    /// Vuelve a montar la lista entera según el tema marcado y lo escrito.
    /// </summary>
    private void Pintar()
    {
        // Does nothing if called before the named elements are connected. The constructor repaints
        // once they exist.
        if (Lista is null)
        {
            return;
        }

        // Every card is rebuilt from scratch on each repaint, so changing the search text or the
        // topic closes any answer that was open.
        Lista.Children.Clear();

        IReadOnlyList<PreguntaFrecuente> preguntas = PreguntasFrecuentes.Buscar(CampoBusqueda.Text, _categoria);

        foreach (PreguntaFrecuente pregunta in preguntas)
        {
            Lista.Children.Add(CrearPregunta(pregunta));
        }

        SinResultados.Visibility = preguntas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    #endregion

    #region El acordeón

    /// <summary>
    /// Una tarjeta con su tema, su pregunta y, debajo, la respuesta. Al abrirse la respuesta
    /// aparece fundiéndose, la flecha apunta hacia arriba y el borde se enciende en acento;
    /// otro clic la vuelve a cerrar.
    /// </summary>
    private Border CrearPregunta(PreguntaFrecuente pregunta)
    {
        MaterialIcon flecha = new()
        {
            Kind = MaterialIconKind.ChevronDown,
            Width = 20,
            Height = 20,
            Foreground = (System.Windows.Media.Brush)FindResource("PincelTextoTenue")
        };

        TextBlock respuesta = new()
        {
            Text = pregunta.Respuesta,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource("PincelTextoTenue"),
            Margin = new Thickness(0, 10, 0, 0),
            LineHeight = 22,
            Visibility = Visibility.Collapsed
        };

        // The star column takes the leftover width so a long question wraps, and the auto column
        // fits the arrow.
        Grid pregunta2 = new();
        pregunta2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pregunta2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel titulo = new();
        titulo.Children.Add(new TextBlock
        {
            Text = pregunta.Categoria.ToUpperInvariant(),
            Style = (Style)FindResource("CabeceraDeColumna"),
            Margin = new Thickness(0, 0, 0, 4)
        });

        titulo.Children.Add(new TextBlock
        {
            Text = pregunta.Pregunta,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        pregunta2.Children.Add(titulo);

        Grid.SetColumn(flecha, 1);
        pregunta2.Children.Add(flecha);

        StackPanel tarjeta = new();
        tarjeta.Children.Add(pregunta2);
        tarjeta.Children.Add(respuesta);

        Border tarjeta_ = new()
        {
            Style = (Style)FindResource("Tarjeta"),
            Background = (System.Windows.Media.Brush)FindResource("PincelFondo"),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = tarjeta
        };

        tarjeta_.MouseLeftButtonUp += (_, _) =>
        {
            // This is the new state. It is true when the answer is hidden now, so this click opens
            // it.
            bool abierta = respuesta.Visibility != Visibility.Visible;

            respuesta.Visibility = abierta ? Visibility.Visible : Visibility.Collapsed;
            flecha.Kind = abierta ? MaterialIconKind.ChevronUp : MaterialIconKind.ChevronDown;

            tarjeta_.BorderBrush = (System.Windows.Media.Brush)FindResource(abierta ? "PincelAcento" : "PincelBorde");

            if (abierta)
            {
                // Only opening fades in, from 0 to 1 over 180 ms. Closing collapses at once with
                // no animation.
                respuesta.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            }
        };

        return tarjeta_;
    }
    #endregion

    /// <summary>Escape cierra la pantalla.</summary>
    private void AlPulsarTecla(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Escape is handled. Every other key goes on unmarked.
        if (e.Key is not System.Windows.Input.Key.Escape)
        {
            return;
        }

        e.Handled = true;
        Cerrado?.Invoke();
    }
}
