using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Material.Icons;
using Material.Icons.WPF;
using Microsoft.Win32;
using TorvoTec.App.Idiomas;
using TorvoTec.App.Temas;
using TorvoTec.Storage;

namespace TorvoTec.App.Controles;

/// <summary>
/// Biblioteca de fondos y marcos para el recuadro de la captura.
///
/// Muestra en <b>miniatura</b> lo que hay en el catálogo, deja <b>importar</b> uno propio y
/// <b>elegir</b> un fondo, un marco o ninguno. Si el catálogo rechaza lo importado, se dice por qué.
/// </summary>
public partial class BibliotecaDeFondosYMarcos : UserControl
{
    /// <summary>Margen de cada casilla; lo descuenta el cálculo del alto de la cuadrícula.</summary>
    private const double MargenDeCasilla = 4;

    /// <summary>Categoría de la entrada «todas».</summary>
    private const string TodasLasCategorias = "";

    /// <summary>Avisa de lo elegido: el tipo (fondo o marco) y la ruta, o null si ninguno.</summary>
    public event Action<string, string?>? Elegido;

    /// <summary>El catálogo que se enseña; por defecto, el de la instalación.</summary>
    public CatalogoDeFondosYMarcos Catalogo { get; set; } = CatalogoDeFondosYMarcos.PorDefecto;

    private int _anchoPx;
    private int _altoPx;
    private string? _rutaFondo;
    private string? _rutaMarco;
    private IReadOnlyList<RecursoDeBiblioteca> _recursos = Array.Empty<RecursoDeBiblioteca>();

    /// <summary>
    /// Como mucho dos miniaturas decodificándose a la vez, para que el panel no se pare.
    /// </summary>
    private static readonly SemaphoreSlim Decodificadores = new(2);

    /// <summary>Las casillas aún sin miniatura, con su imagen y la ruta del recurso.</summary>
    private readonly List<(Border casilla, Image imagen, string ruta)> _pendientes = [];

    /// <summary>Se sube al pintar o al descargarse: una miniatura que llega tarde no se pone.</summary>
    private int _generacion;

    private bool _rellenandoCategorias;
    // El visor que contiene el panel; null si no está en ninguno (entonces se cargan todas).
    private ScrollViewer? _desplazador;

    /// <summary>Hay ya una recarga pedida y sin hacer, para no barrer el panel dos veces.</summary>
    private bool _cargaProgramada;

    public BibliotecaDeFondosYMarcos()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            EngancharDesplazador();
            if (Rejilla.Children.Count > 0) Pintar(); // las miniaturas soltadas al descargarse
        };
        Unloaded += (_, _) =>
        {
            _generacion++;
            _pendientes.Clear();
            if (_desplazador is not null) _desplazador.ScrollChanged -= AlDesplazar;
            _desplazador = null;
        };
        IsVisibleChanged += (_, _) => ProgramarCarga();
    }

    /// <summary>Enseña la biblioteca para la captura, con lo que hay elegido ahora mismo.</summary>
    /// <param name="anchoPx">Ancho de la captura.</param>
    /// <param name="altoPx">Alto de la captura.</param>
    /// <param name="rutaFondoActual">El fondo elegido ahora (null = ninguno).</param>
    /// <param name="rutaMarcoActual">El marco elegido ahora (null = ninguno).</param>
    public void Mostrar(int anchoPx, int altoPx, string? rutaFondoActual, string? rutaMarcoActual)
    {
        _anchoPx = anchoPx;
        _altoPx = altoPx;
        _rutaFondo = rutaFondoActual;
        _rutaMarco = rutaMarcoActual;
        Recargar();
    }

    /// <summary>La pestaña elegida, en nombre de catálogo.</summary>
    private string TipoActual => PestanaMarcos?.IsChecked == true ? "marco" : "fondo";

    /// <summary>El recurso elegido de la pestaña enseñada; null, ninguno.</summary>
    private string? RutaActual => TipoActual == "marco" ? _rutaMarco : _rutaFondo;

    private void Recargar()
    {
        _recursos = _anchoPx <= 0 || _altoPx <= 0
            ? Array.Empty<RecursoDeBiblioteca>()
            : Catalogo.Listar(TipoActual, _anchoPx, _altoPx);
        RellenarCategorias();
        Pintar();
    }

    /// <summary>Al cambiar de pestaña se vuelve a listar el catálogo del tipo elegido.</summary>
    private void AlCambiarDePestana(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || Rejilla is null) return; // el de la inicialización del XAML
        Recargar();
    }

    private void AlCambiarDeCategoria(object sender, SelectionChangedEventArgs e)
    {
        if (!_rellenandoCategorias) Pintar();
    }

    /// <summary>
    /// Las categorías que hay en lo que se va a enseñar, con la que estaba elegida si aún está
    /// —cambiar de pestaña no pierde el filtro—. «propios» va primero; luego, el orden del
    /// catálogo, y el resto por nombre.
    /// </summary>
    private void RellenarCategorias()
    {
        var elegida = (Categorias.SelectedItem as ComboBoxItem)?.Tag as string ?? BibliotecaDeFondosYMarcos.TodasLasCategorias;
        var orden = Catalogo.Categorias;
        var categorias = _recursos.Select(r => r.Categoria)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => !c.Equals("propios", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(c => Posicion(orden, c))
            .ThenBy(c => NombreDeCategoria(c), StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        _rellenandoCategorias = true;
        Categorias.Items.Clear();
        Categorias.Items.Add(new ComboBoxItem { Content = Textos.T("Vis_Todas"), Tag = BibliotecaDeFondosYMarcos.TodasLasCategorias });
        foreach (var categoria in categorias)
            Categorias.Items.Add(new ComboBoxItem { Content = BibliotecaDeFondosYMarcos.NombreDeCategoria(categoria), Tag = categoria });
        Categorias.SelectedItem = Categorias.Items.Cast<ComboBoxItem>()
                                      .FirstOrDefault(i => string.Equals((string?)i.Tag, elegida, StringComparison.OrdinalIgnoreCase))
                                  ?? Categorias.Items[0];
        _rellenandoCategorias = false;

        var visible = categorias.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        Categorias.Visibility = visible;
        RotuloCategoria.Visibility = visible;
    }

    /// <summary>El puesto de la categoría en el orden del catálogo; las que no están, al final.</summary>
    private static int Posicion(IReadOnlyList<string> orden, string categoria)
    {
        for (var i = 0; i < orden.Count; i++)
            if (orden[i].Equals(categoria, StringComparison.OrdinalIgnoreCase)) return i;
        return int.MaxValue;
    }

    /// <summary>
    /// El nombre que ve el usuario de una categoría, en su idioma: se busca la clave
    /// <c>Bib_Cat_…</c> de la categoría; si no la hay, el código con mayúsculas iniciales.
    /// </summary>
    public static string NombreDeCategoria(string categoria)
    {
        var partes = categoria.Split(['-', '_', ' '], StringSplitOptions.RemoveEmptyEntries);
        var clave = "Bib_Cat_" + string.Concat(partes.Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
        return Textos.Buscar(clave)
               ?? CultureInfo.CurrentCulture.TextInfo.ToTitleCase(string.Join(' ', partes));
    }

    /// <summary>Pinta las miniaturas y la última casilla de <b>añadir</b>; ninguna está decodificada —eso se pide al verlas en el visor—.</summary>
    private void Pintar()
    {
        _generacion++;
        _pendientes.Clear();
        Rejilla.Children.Clear();
        var categoria = (Categorias.SelectedItem as ComboBoxItem)?.Tag as string ?? BibliotecaDeFondosYMarcos.TodasLasCategorias;
        var recursos = categoria.Length == 0
            ? _recursos
            : _recursos.Where(r => r.Categoria.Equals(categoria, StringComparison.OrdinalIgnoreCase)).ToList();
        var elegido = RutaActual;

        Rejilla.Children.Add(CasillaDeAccion(MaterialIconKind.ImageOff, Textos.T("Bib_Ninguno"),
                                             string.IsNullOrEmpty(elegido), () => Elegir(null)));
        foreach (var recurso in recursos)
            Rejilla.Children.Add(CasillaDeRecurso(recurso, BibliotecaDeFondosYMarcos.MismaRuta(recurso.Ruta, elegido)));
        Rejilla.Children.Add(CasillaDeAccion(MaterialIconKind.ImagePlus, Textos.T("Ui_Anadir"), false, Importar));
        AjustarAlto();
        ProgramarCarga();
    }

    /// <summary>Una casilla con la miniatura (que llega aparte); pulsarla elige el recurso.</summary>
    private Border CasillaDeRecurso(RecursoDeBiblioteca recurso, bool elegida)
    {
        var imagen = new Image
        {
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true,
        };
        RenderOptions.SetBitmapScalingMode(imagen, BitmapScalingMode.HighQuality);
        var casilla = Casilla(imagen, elegida, () => Elegir(recurso.Ruta));
        casilla.Padding = new Thickness(6);
        casilla.ToolTip = recurso.EsDelOperador ? Path.GetFileName(recurso.Ruta) : BibliotecaDeFondosYMarcos.NombreDeCategoria(recurso.Categoria);
        BibliotecaDeFondosYMarcos.AutomationPropertiesNombre(casilla, (string)casilla.ToolTip);

        _pendientes.Add((casilla, imagen, recurso.Ruta));
        return casilla;
    }

    /// <summary>La casilla de <b>ninguno</b> o de <b>añadir</b>: un icono encima del texto, no es una foto.</summary>
    private Border CasillaDeAccion(MaterialIconKind icono, string texto, bool elegida, Action accion)
    {
        var contenido = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var marca = new MaterialIcon { Kind = icono, Width = 22, Height = 22, HorizontalAlignment = HorizontalAlignment.Center };
        marca.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "PincelTextoTenue");
        var rotulo = new TextBlock { Text = texto, Margin = new Thickness(0, 6, 0, 0), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        rotulo.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "PincelTexto");
        contenido.Children.Add(marca);
        contenido.Children.Add(rotulo);
        var casilla = Casilla(contenido, elegida, accion);
        casilla.Padding = new Thickness(4);
        BibliotecaDeFondosYMarcos.AutomationPropertiesNombre(casilla, texto);
        return casilla;
    }

    private Border Casilla(UIElement contenido, bool elegida, Action accion)
    {
        var casilla = new Border
        {
            Margin = new Thickness(BibliotecaDeFondosYMarcos.MargenDeCasilla),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(elegida ? 2 : 1),
            Cursor = Cursors.Hand,
            Focusable = true,
            FocusVisualStyle = null,
            Child = contenido,
        };
        casilla.SetResourceReference(Border.BackgroundProperty, "PincelSuperficieAlta");
        BibliotecaDeFondosYMarcos.PonerBorde(casilla, elegida ? "PincelAcento" : "PincelBorde");
        casilla.GotKeyboardFocus += (_, _) => { if (!elegida) BibliotecaDeFondosYMarcos.PonerBorde(casilla, "PincelTextoTenue"); };
        casilla.LostKeyboardFocus += (_, _) => { if (!elegida) BibliotecaDeFondosYMarcos.PonerBorde(casilla, "PincelBorde"); };
        casilla.MouseLeftButtonUp += (_, e) => { e.Handled = true; accion(); };
        casilla.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Enter or Key.Space)) return;
            e.Handled = true;
            accion();
        };
        return casilla;
    }

    /// <summary>El pincel del borde, como recurso del tema: el de acento marca la elegida.</summary>
    private static void PonerBorde(Border casilla, string pincel) => casilla.SetResourceReference(Border.BorderBrushProperty, pincel);

    /// <summary>El nombre que leen los lectores de pantalla.</summary>
    private static void AutomationPropertiesNombre(DependencyObject elemento, string nombre) => AutomationProperties.SetName(elemento, nombre);

    /// <summary>Las casillas son cuadradas: su alto sigue al ancho de la columna.</summary>
    private void AlCambiarDeTamano(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged) return;
        AjustarAlto();
    }

    private void AjustarAlto()
    {
        if (Rejilla.ActualWidth <= 0) return;
        // El ancho de una columna menos los márgenes de la casilla.
        var lado = Math.Max(0, Rejilla.ActualWidth / Rejilla.Columns - BibliotecaDeFondosYMarcos.MargenDeCasilla * 2);
        foreach (var casilla in Rejilla.Children.OfType<FrameworkElement>()) casilla.Height = lado;
        ProgramarCarga();
    }

    private static bool MismaRuta(string a, string? b)
        => !string.IsNullOrEmpty(b) && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Elegir un recurso (o «ninguno», <c>null</c>) y avisar; el recuadro lo actualiza quien escucha.</summary>
    private void Elegir(string? ruta)
    {
        var tipo = TipoActual;
        if (tipo == "marco") _rutaMarco = ruta;
        else _rutaFondo = ruta;
        Pintar();
        Elegido?.Invoke(tipo, ruta);
    }

    /// <summary>Importa una imagen del operador y, si el catálogo la acepta, la elige; si no, dice por qué.</summary>
    private void Importar()
    {
        var dialogo = new OpenFileDialog { Title = Textos.T("Bib_Importar_Titulo"), Filter = Textos.T("Bib_Filtro_Imagenes") };
        if (dialogo.ShowDialog(Window.GetWindow(this)) != true) return;

        var resultado = Catalogo.Importar(dialogo.FileName, TipoActual, _anchoPx, _altoPx);
        if (!resultado.Correcto || resultado.Ruta is null)
        {
            Alertas.Error(TextoDelRechazo(resultado), Textos.T("Bib_Importar_Fallo_Titulo"));
            return;
        }

        var tipo = TipoActual;
        if (tipo == "marco") _rutaMarco = resultado.Ruta;
        else _rutaFondo = resultado.Ruta;
        Recargar();
        Elegido?.Invoke(tipo, resultado.Ruta);
    }

    /// <summary>La razón del rechazo; en el de proporción, con los tamaños que hacen falta para entenderlo.</summary>
    private string TextoDelRechazo(ResultadoDeImportacion resultado)
        => resultado.Motivo switch
        {
            MotivoDeRechazo.Formato => Textos.T("Bib_Importar_Formato"),
            MotivoDeRechazo.Proporcion => Textos.T("Bib_Importar_Proporcion", resultado.AnchoPx, resultado.AltoPx, _anchoPx, _altoPx),
            _ => Textos.T("Bib_Importar_Error"),
        };

    // ----- las miniaturas, cuando se ven -----

    /// <summary>
    /// Se engancha al visor que contiene el panel: cuando se desplaza, lo que aparece se pide.
    /// Fuera de un visor se piden de entrada todas.
    /// </summary>
    private void EngancharDesplazador()
    {
        if (_desplazador is not null) _desplazador.ScrollChanged -= AlDesplazar;
        _desplazador = BibliotecaDeFondosYMarcos.Antecesor<ScrollViewer>(this);
        if (_desplazador is not null) _desplazador.ScrollChanged += AlDesplazar;
        ProgramarCarga();
    }

    private void AlDesplazar(object sender, ScrollChangedEventArgs e) => ProgramarCarga();

    /// <summary>
    /// Una recarga por ciclo, y tarde: los ajustes y tamaños seguidos pedirían todos las mismas.
    /// </summary>
    private void ProgramarCarga()
    {
        if (_cargaProgramada) return;
        _cargaProgramada = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _cargaProgramada = false;
            CargarLasVisibles();
        });
    }

    private void CargarLasVisibles()
    {
        // Con el panel escondido no se cargan: IsVisibleChanged las vuelve a pedir al enseñarse.
        if (!IsVisible || !IsLoaded || _pendientes.Count == 0) return;
        var generacion = _generacion;
        foreach (var pendiente in _pendientes.Where(p => CercaDeLaVista(p.casilla)).ToList())
        {
            _pendientes.Remove(pendiente);
            CargarMiniatura(pendiente.imagen, pendiente.ruta, generacion);
        }
    }

    private bool CercaDeLaVista(FrameworkElement casilla)
    {
        if (_desplazador is null) return true;
        if (!casilla.IsVisible || casilla.ActualHeight <= 0) return false;
        try
        {
            var lugar = casilla.TransformToAncestor(_desplazador).TransformBounds(new Rect(casilla.RenderSize));
            var vista = _desplazador.ViewportHeight;
            return lugar.Bottom >= -vista && lugar.Top <= 2 * vista;
        }
        catch (InvalidOperationException) { return true; } // Todavía sin trazar: se prueba en la pasada siguiente.
    }

    private async Task CargarMiniatura(Image destino, string ruta, int generacion)
    {
        await BibliotecaDeFondosYMarcos.Decodificadores.WaitAsync();
        try
        {
            if (generacion != _generacion) return;
            var imagen = await Task.Run(() => ImagenesDeBiblioteca.Miniatura(ruta));
            if (generacion == _generacion) destino.Source = imagen;
        }
        finally { BibliotecaDeFondosYMarcos.Decodificadores.Release(); }
    }

    private static T? Antecesor<T>(DependencyObject? elemento) where T : DependencyObject
    {
        for (elemento = elemento is null ? null : VisualTreeHelper.GetParent(elemento); elemento is not null; elemento = VisualTreeHelper.GetParent(elemento))
            if (elemento is T encontrado) return encontrado;
        return null;
    }
}
