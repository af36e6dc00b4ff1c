/*
 * Shows a chosen file path as a file name, with an image preview when the file loads as one, plus
 * buttons to pick or clear it. Ruta is a two-way dependency property, and every change to it, from
 * binding, code or the user, repaints through AlCambiarRuta and Mostrar. The pick and clear
 * handlers set Ruta first and only then raise RutaCambiada, so the event marks user actions only.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TorvoTec.App.Cabina;
using TorvoTec.App.Idiomas;

namespace TorvoTec.App.Controles;

/// <summary>Una ruta de fichero con su vista previa y su botón "Elegir...".</summary>
public partial class BarraDeFichero : UserControl
{
    public static readonly DependencyProperty RutaProperty = DependencyProperty.Register(
        nameof(Ruta), typeof(string), typeof(BarraDeFichero),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, AlCambiarRuta));

    public static readonly DependencyProperty FiltroProperty = DependencyProperty.Register(
        nameof(Filtro), typeof(string), typeof(BarraDeFichero), new PropertyMetadata(Textos.T("Edi_Todos_Los_Ficheros")));

    public static readonly DependencyProperty TextoVacioProperty = DependencyProperty.Register(
        nameof(TextoVacio), typeof(string), typeof(BarraDeFichero), new PropertyMetadata(Textos.T("Edi_Sin_Fichero")));

    public static readonly DependencyProperty TituloProperty = DependencyProperty.Register(
        nameof(Titulo), typeof(string), typeof(BarraDeFichero), new PropertyMetadata(Textos.T("Edi_Elegir_Fichero")));

    public BarraDeFichero()
    {
        InitializeComponent();
        Mostrar();

        // Los bindings evaluados en el constructor pueden llegar después de la primera presentación.
        // Pintamos de nuevo cuando el control se carga.
        Loaded += (_, _) => Mostrar();
    }

    /// <summary>Se dispara cuando el usuario elige o quita el fichero (no cuando se cambia por código).</summary>
    public event EventHandler? RutaCambiada;

    public string Ruta { get => (string)GetValue(RutaProperty)!; set => SetValue(RutaProperty, value); }
    public string Filtro { get => (string)GetValue(FiltroProperty)!; set => SetValue(FiltroProperty, value); }
    public string TextoVacio { get => (string)GetValue(TextoVacioProperty)!; set => SetValue(TextoVacioProperty, value); }
    public string Titulo { get => (string)GetValue(TituloProperty)!; set => SetValue(TituloProperty, value); }

    /// <summary>
    /// Runs on every value change, including changes made by code or binding, unlike RutaCambiada.
    /// </summary>
    private static void AlCambiarRuta(DependencyObject objeto, DependencyPropertyChangedEventArgs args)
    {
        if (objeto is BarraDeFichero barra)
        {
            barra.Mostrar();
        }
    }

    private void Mostrar()
    {
        // A path of only whitespace counts as no file.
        bool hay = !string.IsNullOrWhiteSpace(Ruta);

        // Only the name is shown, e.g. "C:\fotos\pieza.png" shows "pieza.png".
        TextoFichero.Text = hay ? Path.GetFileName(Ruta) : TextoVacio;
        // FindResource throws if these brushes cannot be found from this control.
        TextoFichero.Foreground = hay
            ? (Brush)FindResource("PincelTexto")
            : (Brush)FindResource("PincelTextoTenue");

        BotonQuitar.Visibility = hay ? Visibility.Visible : Visibility.Collapsed;

        // Si se puede cargar como imagen se pinta su vista previa; si no, se queda el icono.
        BitmapImage? imagen = hay ? PintorDePantalla.Cargar(Ruta, 64) : null;
        // Cargar yields null when the file cannot be read as an image, which switches the display
        // to the generic icon.
        VistaPrevia.Source = imagen;
        // The preview frame and generic icon are kept mutually exclusive.
        MarcoDeVistaPrevia.Visibility = imagen is not null ? Visibility.Visible : Visibility.Collapsed;
        IconoGenerico.Visibility = imagen is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AlElegir(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialogo = new()
        {
            Title = Titulo,
            Filter = Filtro,
        };

        // ShowDialog returns null or false on cancel, so the path and event are left untouched.
        if (dialogo.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // Setting Ruta repaints via the property callback before listeners are told.
        Ruta = dialogo.FileName;
        RutaCambiada?.Invoke(this, EventArgs.Empty);
    }

    private void AlQuitar(object sender, RoutedEventArgs e)
    {
        // Cleared to an empty string, matching the registered default, rather than null.
        Ruta = string.Empty;
        RutaCambiada?.Invoke(this, EventArgs.Empty);
    }
}
