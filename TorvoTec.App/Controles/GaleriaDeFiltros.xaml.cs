using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;

namespace TorvoTec.App.Controles;

/// <summary>
/// Selector visual de filtros: familias en tarjetas + deslizador de intensidad + filtro por defecto.
/// Los cambios se comunican por eventos.
/// </summary>
/// <remarks>
/// Cada tarjeta es una «vista previa» real del filtro con la intensidad actual aplicada, hecha con
/// <see cref="VistaPreviaDeFiltros"/> sobre la foto-muestra fija: el operador compara de verdad en
/// vez de adivinar el nombre del algoritmo. Se calcula una vez por filtro/intensidad y se cachea.
/// </remarks>
public partial class GaleriaDeFiltros : UserControl
{
    public event Action? Cambiado;

    private static string Todas => Textos.T("Ui_Todos");

    private Filtros _filtros = new();
    private VistaPreviaDeFiltros? _vistas;
    /// <summary>
    /// The key includes the intensity because each preview is rendered with it. Null results are
    /// stored too, so a preview that failed is not retried until the cache is cleared.
    /// </summary>
    private readonly Dictionary<(string Filtro, int Intensidad), byte[]?> _miniaturas = new();
    private string _familia = Todas;
    /// <summary>
    /// This remembers the localized "all" label that was in use, so a language change can tell
    /// whether _familia was holding that label.
    /// </summary>
    private string _todasVisto = Todas;

    // Mover el deslizador dispararía un re-render por cada instante; se agrupa dejándolo reposar un cuarto de segundo.
    private readonly DispatcherTimer _repintar = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public GaleriaDeFiltros()
    {
        InitializeComponent();
        // Clearing drops previews for intensities no longer shown, so the cache holds only the
        // current one after each repaint.
        _repintar.Tick += (_, _) => { _repintar.Stop(); _miniaturas.Clear(); PintarTarjetas(); };

        Intensidad.ValorCambiado += (_, _) =>
        {
            // The model and Cambiado update immediately. Only the costly repaint waits.
            _filtros.Intensidad = (int)Intensidad.Valor;
            Cambiado?.Invoke();
            // Stop before Start restarts the 250 ms countdown, so it fires only after the slider
            // has been still that long.
            _repintar.Stop();
            _repintar.Start();
        };
        // Disposed on unload. PintarTarjetas recreates it through ??= if the control is shown
        // again.
        Unloaded += (_, _) => { _vistas?.Dispose(); _vistas = null; _miniaturas.Clear(); };
        Idiomas.Textos.AlCambiarElIdioma(this, Repintar);
    }

    private void Repintar()
    {
        // If "all" was selected under the old language, move the selection to the new label.
        // Otherwise PintarFamilias would find no match and reset it anyway.
        if (_familia == _todasVisto)
        {
            _familia = Todas;
        }

        _todasVisto = Todas;
        Refrescar();
    }

    public void Cargar(Filtros filtros)
    {
        _filtros = filtros;
        Intensidad.Valor = filtros.Intensidad;
        PintarFamilias();
        PintarTarjetas();
    }

    /// <summary>Repinta las familias y las tarjetas.</summary>
    public void Refrescar()
    {
        PintarFamilias();
        PintarTarjetas();
    }

    /// <summary>Las pastillas de familia salen del propio catálogo: filtro nuevo, pastilla nueva.</summary>
    private void PintarFamilias()
    {
        Familias.Children.Clear();
        List<string> tipos = new() { Todas };
        tipos.AddRange(CatalogoDeFiltros.Familias);
        // A family that is no longer in the catalog falls back to "all" rather than leaving no
        // pastilla checked.
        if (!tipos.Contains(_familia))
        {
            _familia = Todas;
        }

        foreach (string familia in tipos)
        {
            RadioButton boton = new()
            {
                Content = Idiomas.NombresDeFiltros.Familia(familia),
                Style = (Style)FindResource("Familia"),
                IsChecked = familia == _familia
            };
            // Subscribed after IsChecked is set in the initializer, so building the buttons does
            // not trigger a repaint.
            boton.Checked += (_, _) =>
            {
                _familia = familia;
                PintarTarjetas();
            };
            Familias.Children.Add(boton);
        }
    }

    private void PintarTarjetas()
    {
        if (Tarjetas == null)
        {
            return;
        }

        Tarjetas.Children.Clear();
        _vistas ??= CrearVistas();
        // With no current default, "Original" is shown and marked as the chosen card.
        string vigente = CatalogoDeFiltros.Vigente(_filtros.FiltroPorDefecto) ?? "Original";
        TextoElegido.Text = Idiomas.NombresDeFiltros.Filtro(vigente);

        foreach (FiltroDeFabrica f in CatalogoDeFiltros.Todos.Where(f => _familia == Todas || f.Familia == _familia))
        {
            (string Filtro, int Intensidad) clave = (f.Nombre, _filtros.Intensidad);
            // TryGetValue also succeeds for a stored null, so a missing preview is not
            // recalculated on every repaint.
            if (!_miniaturas.TryGetValue(clave, out byte[]? vista))
            {
                _miniaturas[clave] = vista = _vistas?.DeFabrica(f.Nombre, _filtros.Intensidad);
            }

            Tarjetas.Children.Add(CrearTarjeta(f.Nombre, vista, f.Nombre == vigente));
        }
    }

    /// <summary>La foto-muestra sale de los recursos embebidos; si faltara, el catálogo simplemente va sin miniaturas.</summary>
    private static VistaPreviaDeFiltros? CrearVistas()
    {
        try
        {
            var recurso = Application.GetResourceStream(new Uri("pack://application:,,,/Recursos/muestra-filtros.png"));
            if (recurso == null)
            {
                return null;
            }

            using Stream flujo = recurso.Stream;
            using var memoria = new MemoryStream();
            flujo.CopyTo(memoria);
            return new VistaPreviaDeFiltros(memoria.ToArray(), 220);
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidOperationException)
        {
            return null;   // sin recurso: catálogo sin miniaturas, no hay nada que contar
        }
    }

    /// <summary>Una tarjeta: la miniatura (o un tono liso si no se pudo calcular) y el nombre, y elegir el filtro al pulsar.</summary>
    private Border CrearTarjeta(string nombre, byte[]? vista, bool elegido)
    {
        var imagen = new Image
        {
            Stretch = System.Windows.Media.Stretch.UniformToFill,
            Source = Cargar(vista)
        };

        Border tarjeta = new()
        {
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Height = 108,
            Child = imagen,
            Background = (System.Windows.Media.Brush)FindResource("PincelVistaDeCamara")
        };

        Grid caja = new() { Margin = new Thickness(2, 8, 2, 0) };
        caja.Children.Add(new TextBlock
        {
            Text = Idiomas.NombresDeFiltros.Filtro(nombre),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = Idiomas.NombresDeFiltros.Filtro(nombre)
        });

        Grid apilado = new();
        apilado.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        apilado.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        apilado.Children.Add(tarjeta);
        Grid.SetRow(caja, 1);
        apilado.Children.Add(caja);

        Border boton = new()
        {
            Width = 152,
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(8),
            CornerRadius = (CornerRadius)FindResource("RadioDeIcono"),
            Background = (System.Windows.Media.Brush)FindResource("PincelFondo"),
            BorderBrush = (System.Windows.Media.Brush)FindResource(elegido ? "PincelAcento" : "PincelBorde"),
            BorderThickness = new Thickness(elegido ? 2 : 1),
            Cursor = Cursors.Hand,
            Child = apilado,
            ToolTip = elegido ? Textos.T("Edi_Filtro_Por_Defecto") : Textos.T("Edi_Usar_Como_Filtro_Por_Defecto")
        };
        boton.MouseLeftButtonUp += (_, _) =>
        {
            _filtros.FiltroPorDefecto = nombre;
            Cambiado?.Invoke();
            // Rebuilding all cards moves the border and tooltip to the new choice. Previews come
            // from the cache, so no re-rendering happens.
            PintarTarjetas();
        };
        return boton;
    }

    private static BitmapImage? Cargar(byte[]? png)
    {
        if (png == null)
        {
            return null;
        }

        var imagen = new BitmapImage();
        imagen.BeginInit();
        // OnLoad decodes everything at EndInit, so the MemoryStream is not needed afterwards.
        imagen.CacheOption = BitmapCacheOption.OnLoad;
        imagen.StreamSource = new MemoryStream(png);
        imagen.EndInit();
        imagen.Freeze();   // congelada, se puede compartir entre hilos
        return imagen;
    }
}
