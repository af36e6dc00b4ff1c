using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Material.Icons;
using Material.Icons.WPF;
using TorvoTec.App.Cabina;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;
using TorvoTec.Media;
using TorvoTec.Media.Stickers;
using TorvoTec.Cuenta;
using TorvoTec.Cuenta.AiPhoto;
using TorvoTec.Storage;

namespace TorvoTec.App.Vistas;

/// <summary>Los modos de foto del evento, los estilos del sticker y la caricatura.</summary>
public partial class PaginaCaptura : UserControl
{
    private ModoCaptura? _selected;

    /// <summary>La página de estilos de Foto IA: se crea la primera vez que se selecciona esa experiencia y sigue
    /// viva el resto de la sesión.</summary>
    private AiEffectPage? _aiEffectPage;

    private readonly ConfiguracionCaptura _captura;

    private readonly PantallaCaptura _pantalla;

    private readonly ServicioDeCamara? _camara;

    private readonly Evento? _evento;

    private int _comprobacionDeStickers;

    private int _comprobacionDeCaricatura;

    /// <summary>Pide guardar el evento cuando cambia algo que no se guarda con <see cref="Guardar"/>.</summary>
    public event Action? SaveRequested;

    /// <summary>Los estilos de caricatura que puede elegir el operador: su clave y el sufijo de sus textos.</summary>
    private static readonly (string Clave, string Texto)[] EstilosDeCaricatura =
    [
        ("caricatura-marcador", "Marcador"),
        ("caricatura", "Retrato"),
        ("grafiti", "Grafiti"),
        ("acuarela-openai-selfie", "AcuarelaBusto"),
        ("acuarela-openai-entero", "AcuarelaEntero"),
    ];

    private static readonly System.Windows.Media.Color GuestRing = System.Windows.Media.Color.FromArgb(140, 255, 255, 255);

    private static readonly System.Windows.Media.Color GuestFill = System.Windows.Media.Color.FromArgb(26, 255, 255, 255);

    private static readonly System.Windows.Media.Color AiRing = System.Windows.Media.Color.FromRgb(196, 58, 176);

    private static readonly System.Windows.Media.Color AccentColor = System.Windows.Media.Color.FromRgb(207, 48, 17);

    private static readonly System.Windows.Media.SolidColorBrush AccentPicked = new(AccentColor);

    private static readonly System.Windows.Media.SolidColorBrush RemoveRed = new(System.Windows.Media.Color.FromRgb(224, 46, 46));

    private const double TileWidth = 132;

    /// <summary>Una experiencia de la cabina: su modo, su interruptor, su icono, su tarjeta de ajustes, si es de IA y
    /// su chapa.</summary>
    private sealed record Experience(ModoCaptura Mode, ToggleButton Switch, MaterialIconKind Icon, FrameworkElement Settings, bool Ai, string? Badge);

    private Experience[] _experiences = [];

    /// <summary>Pinta la galería de estilos de caricatura con el elegido marcado; un estilo guardado que ya no está
    /// en la lista se pinta como el primero.</summary>
    private void PintarEstilosDeCaricatura()
    {
        var elegido = EstilosDeCaricatura.Any(e => e.Clave == _captura.Caricatura.Estilo)
            ? _captura.Caricatura.Estilo
            : "caricatura-marcador";
        GaleriaEstiloCaricatura.Children.Clear();
        foreach (var (clave, texto) in EstilosDeCaricatura)
            GaleriaEstiloCaricatura.Children.Add(CrearTarjetaDeEstilo(clave, texto, clave == elegido));
    }

    /// <summary>La tarjeta de un estilo de caricatura: su muestra, su nombre y su descripción. Al pulsarla se elige.</summary>
    private Border CrearTarjetaDeEstilo(string clave, string texto, bool elegido)
    {
        var imagen = new Image
        {
            Stretch = System.Windows.Media.Stretch.UniformToFill,
            Source = new BitmapImage(new Uri("pack://application:,,,/Recursos/EstilosDeCaricatura/" + clave + ".jpg")),
        };
        RenderOptions.SetBitmapScalingMode(imagen, BitmapScalingMode.HighQuality);
        var muestra = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(10),
            ClipToBounds = true,
            Height = 200,
            Child = imagen,
            Background = System.Windows.Media.Brushes.White,
        };

        var nombre = new System.Windows.Controls.TextBlock
        {
            Text = Textos.T("Cap_Caricatura_Estilo" + texto),
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(2, 8, 2, 0),
        };
        var descripcion = new System.Windows.Controls.TextBlock
        {
            Text = Textos.T("Cap_Caricatura_Estilo" + texto + "_Info"),
            FontSize = 11,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(2, 4, 2, 0),
        };
        descripcion.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "PincelTextoTenue");

        var tarjeta = new Border
        {
            Padding = new System.Windows.Thickness(8),
            CornerRadius = (System.Windows.CornerRadius)FindResource("RadioDeIcono"),
            BorderThickness = new System.Windows.Thickness(elegido ? 2 : 1),
            Cursor = Cursors.Hand,
            Child = new StackPanel { Children = { muestra, nombre, descripcion } },
        };
        tarjeta.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PincelFondo");
        tarjeta.SetResourceReference(
            System.Windows.Controls.Border.BorderBrushProperty, elegido ? "PincelAcento" : "PincelBorde");
        tarjeta.MouseLeftButtonUp += (_, _) =>
        {
            if (_captura.Caricatura.Estilo == clave) return;
            _captura.Caricatura.Estilo = clave;
            Guardar();
            PintarEstilosDeCaricatura();
        };
        return tarjeta;
    }

    private static System.Windows.Media.LinearGradientBrush AiPicked() => new(
        AccentColor,
        System.Windows.Media.Color.FromRgb(181, 23, 158),
        0);

    private void BuildExperiences()
    {
        _experiences =
        [
            new Experience(ModoCaptura.Foto, ModoFoto, MaterialIconKind.Camera, TarjetaFoto, false, null),
            new Experience(ModoCaptura.AiPhoto, ModoFotoIa, MaterialIconKind.Creation, TarjetaFotoIa, true, "BETA"),

            new Experience(ModoCaptura.Gif, ModoGif, MaterialIconKind.FileGifBox, TarjetaGif, false, "PRO"),
            new Experience(ModoCaptura.Boomerang, ModoBoomerang, MaterialIconKind.AllInclusive, TarjetaBoomerang, false, "PRO"),
            new Experience(ModoCaptura.Video, ModoVideo, MaterialIconKind.Video, TarjetaVideo, false, "PRO"),
            new Experience(ModoCaptura.Sticker, ModoSticker, MaterialIconKind.StickerEmoji, TarjetaSticker, true, "BETA"),
            new Experience(ModoCaptura.Caricatura, ModoCaricatura, MaterialIconKind.EmoticonOutline, TarjetaCaricatura, true, "BETA"),
        ];
    }

    /// <summary>Selecciona una experiencia y repinta la página con sus ajustes.</summary>
    public void SelectExperience(ModoCaptura mode)
    {
        _selected = mode;
        PaintExperiences();
    }

    /// <summary>Si el interruptor de la experiencia propia está encendido. Hay un interruptor por experiencia.</summary>
    private static bool IsOn(Experience e) => e.Switch.IsChecked == true;

    /// <summary>Las experiencias ofrecidas ahora mismo, en el orden de la lista.</summary>
    /// <remarks>La del Gif también sale cuando la Foto crea además un GIF.</remarks>
    private System.Collections.Generic.List<Experience> Tabs() => _experiences
        .Where(e => IsOn(e) || (e.Mode == ModoCaptura.Gif && FotoTambienGif.IsChecked == true))
        .ToList();

    // La superficie se rehace entera: iconos del invitado, bandeja y pestañas.
    private void PaintExperiences()
    {
        if (_experiences.Length == 0) return;

        // Repintar borra los iconos y las pestañas que tenía delante: quien los manejaba con el teclado perdería
        // el sitio, así que después se devuelve el foco al botón equivalente.
        var focused = System.Windows.Input.Keyboard.FocusedElement as System.Windows.DependencyObject;
        var wasInTabs = focused != null && PestanasDeExperiencia.IsAncestorOf(focused);
        var wasOnGuest = focused != null
            && (IconosDelInvitado.IsAncestorOf(focused) || BandejaParaAnadir.IsAncestorOf(focused));

        var tabs = Tabs();
        if (_selected is not { } chosen || tabs.All(t => t.Mode != chosen))
            _selected = tabs.FirstOrDefault()?.Mode;            // Si el elegido ya no está, el primero que quede.

        PaintGuestPreview();
        PaintTray();
        PaintTabs(tabs);

        if (wasInTabs || wasOnGuest)
            RestoreFocus(wasInTabs ? PestanasDeExperiencia : IconosDelInvitado);

        foreach (var mode in _experiences)
            mode.Settings.Visibility = mode.Mode == _selected ? Visibility.Visible : Visibility.Collapsed;
        TarjetaMarca.Visibility = _selected is ModoCaptura.Sticker or ModoCaptura.Caricatura   // El logo solo sella
            ? Visibility.Visible : Visibility.Collapsed;                                        // stickers y caricaturas.

        if (_selected == ModoCaptura.AiPhoto) ShowAiEffectPage();
    }

    /// <summary>Pone el foco otra vez cuando la fila desde la que llegó se rehace: en el botón de la experiencia
    /// seleccionada. El botón es nuevo tras el repintado, de ahí que se busque por su nombre.</summary>
    private void RestoreFocus(Panel area)
    {
        if (_selected is not { } chosen) return;
        var name = Textos.ModeName(chosen);

        // Después del repintado: el botón nuevo aún no está cargado al tocar el clic.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            var button = area.Children.OfType<FrameworkElement>()
                .SelectMany(child => child is Panel row
                    ? row.Children.OfType<Button>()
                    : child is Button loose ? [loose] : Array.Empty<Button>())
                .FirstOrDefault(b => AutomationProperties.GetName(b) == name);
            if (button != null) Keyboard.Focus(button);
        });
    }

    /// <summary>El invitado en la pantalla: un icono por cada experiencia encendida.</summary>
    private void PaintGuestPreview()
    {
        var open = _experiences.Where(IsOn).ToList();
        var t = _evento?.Textos ?? new TextosDeLaCabina();
        TituloDelInvitado.Text = open.Count > 1 ? t.ElijaQueHacer : t.ToqueParaEmpezar;
        SubtituloDelInvitado.Visibility = Visibility.Collapsed;

        IconosDelInvitado.Children.Clear();

        var available = _captura.ModosDisponibles(App.ModosPro);
        foreach (var e in open)
            IconosDelInvitado.Children.Add(GuestIcon(e, available.Contains(e.Mode), removable: open.Count > 1));
    }

    /// <summary>Un modo en la pantalla del invitado: aro y disco, icono blanco y su nombre debajo. La IA lleva su
    /// degradado.</summary>
    private FrameworkElement GuestIcon(Experience e, bool offered, bool removable)
    {
        var name = Textos.ModeName(e.Mode);
        var disc = new Border
        {
            Width = 96, Height = 96,
            CornerRadius = new System.Windows.CornerRadius(48),
            BorderThickness = new System.Windows.Thickness(2),
            BorderBrush = new System.Windows.Media.SolidColorBrush(e.Ai ? AiRing : GuestRing),
            Background = e.Ai ? AiFill() : new System.Windows.Media.SolidColorBrush(GuestFill),
            Child = new MaterialIcon { Kind = e.Icon, Width = 40, Height = 40, Foreground = System.Windows.Media.Brushes.White },
        };
        var ring = new Border
        {
            Padding = new System.Windows.Thickness(4),
            CornerRadius = new System.Windows.CornerRadius(55),
            BorderThickness = new System.Windows.Thickness(3),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            BorderBrush = _selected == e.Mode ? (e.Ai ? AiPicked() : AccentPicked) : System.Windows.Media.Brushes.Transparent,
            Effect = _selected == e.Mode
                ? new System.Windows.Media.Effects.DropShadowEffect { Color = AccentColor, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.9 }
                : null,
            Child = disc,
        };

        var label = new System.Windows.Controls.TextBlock
        {
            Text = name,
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        var tab = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(12),
            Padding = new System.Windows.Thickness(12, 3, 12, 3),
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Background = _selected == e.Mode
                ? (e.Ai ? AiPicked() : AccentPicked)
                : System.Windows.Media.Brushes.Transparent,
            Child = label,
        };

        var face = new StackPanel { Children = { ring, tab } };
        var control = new Button
        {
            Style = (Style)FindResource("IconoDeLaVistaPrevia"),
            Content = face,
            ToolTip = offered ? name : Textos.T("Ui_ModosDigitalesPro"),
        };
        AutomationProperties.SetName(control, name);
        control.Click += (_, _) => SelectExperience(e.Mode);

        var remove = RemoveButton(Textos.T("Cap_Exp_Quitar", name), () => e.Switch.IsChecked = false);

        var host = new Grid
        {
            Width = TileWidth,
            Opacity = offered ? 1 : 0.45,
            Margin = new System.Windows.Thickness(8, 0, 8, 0),
            Children = { control },
        };
        if (removable) host.Children.Add(remove);
        return host;
    }

    /// <summary>El botón rojo de arriba a la derecha con el que se quita una experiencia o un marco.</summary>
    private Button RemoveButton(string label, Action remove)
    {
        var disc = new Border
        {
            Width = 32, Height = 32,
            CornerRadius = new System.Windows.CornerRadius(16),
            BorderThickness = new System.Windows.Thickness(2),
            BorderBrush = System.Windows.Media.Brushes.White,
            Background = RemoveRed,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 16, Height = 16, Foreground = System.Windows.Media.Brushes.White },
        };
        var button = new Button
        {
            Width = 40, Height = 40,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Style = (Style)FindResource("IconoDeLaVistaPrevia"),
            Content = disc,
            ToolTip = label,
        };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => remove();
        return button;
    }

    /// <summary>El relleno del disco de una experiencia con IA: su degradado a baja opacidad.</summary>
    private static System.Windows.Media.LinearGradientBrush AiFill() => new(
        System.Windows.Media.Color.FromArgb(89, AccentColor.R, AccentColor.G, AccentColor.B),
        System.Windows.Media.Color.FromArgb(89, 181, 23, 158),
        45);

    /// <summary>La bandeja de experiencias por activar: un icono por experiencia apagada, cada uno con su «+» para
    /// añadirla.</summary>
    private void PaintTray()
    {
        BandejaParaAnadir.Children.Clear();
        var closed = _experiences.Where(e => !IsOn(e)).ToList();
        ZonaParaAnadir.Visibility = closed.Count == 0 ? Visibility.Collapsed : Visibility.Visible;   // Sin nada que añadir, la bandeja no se muestra.
        foreach (var e in closed) BandejaParaAnadir.Children.Add(GhostIcon(e));
    }

    /// <summary>Una experiencia de la bandeja: el icono apagado (en gris) con un cuadradito arriba a la derecha: «+»
    /// cuando se puede añadir, o un candado cuando el plan no incluye esa experiencia.</summary>
    private System.Windows.Controls.Button GhostIcon(Experience e)
    {
        var name = Textos.ModeName(e.Mode);
        var locked = !e.Switch.IsEnabled;                                    // Sin el plan, el interruptor se
                                                                             // queda deshabilitado y la
                                                                             // experiencia no se puede añadir.
        var disc = new System.Windows.Shapes.Ellipse
        {
            Width = 72, Height = 72,
            StrokeThickness = 2,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 },
        };
        disc.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "PincelTextoTenue");
        disc.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "PincelSuperficie");

        var icon = new MaterialIcon
        {
            Kind = e.Icon, Width = 30, Height = 30,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        icon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "PincelTextoTenue");

        var corner = new Border
        {
            Width = 26, Height = 26,
            CornerRadius = new System.Windows.CornerRadius(13),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new System.Windows.Thickness(0, -2, -4, 0),
            Child = new MaterialIcon
            {
                Kind = locked ? MaterialIconKind.Lock : MaterialIconKind.Plus,
                Width = 16, Height = 16,
                Foreground = System.Windows.Media.Brushes.White,
            },
        };
        corner.SetResourceReference(
            System.Windows.Controls.Border.BackgroundProperty, locked ? "PincelTextoTenue" : "PincelAcento");

        var face = new Grid
        {
            Width = 72, Height = 72, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Children = { disc, icon, corner },
        };
        var label = new System.Windows.Controls.TextBlock
        {
            Text = name,
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
        };
        var stack = new StackPanel { Width = 110, Children = { face, label } };
        if (e.Badge is { } badge)
        {
            var chip = Badge(badge, e.Ai);
            chip.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            chip.Margin = new System.Windows.Thickness(0, 4, 0, 0);
            stack.Children.Add(chip);
        }

        var control = new System.Windows.Controls.Button
        {
            Style = (Style)FindResource("IconoDeLaVistaPrevia"),
            Content = stack,
            Margin = new System.Windows.Thickness(0, 0, 12, 12),
            IsEnabled = !locked,
            Opacity = locked ? 0.5 : 1,
            // Bloqueada, el botón lo explica con un globo, que sigue saliendo estando deshabilitado.
            ToolTip = locked ? Textos.T("Ui_ModosDigitalesPro") : Textos.T("Cap_Exp_AnadirModo", name),
        };
        System.Windows.Controls.ToolTipService.SetShowOnDisabled(control, true);
        AutomationProperties.SetName(control, Textos.T("Cap_Exp_AnadirModo", name));
        control.Click += (_, _) =>
        {
            _selected = e.Mode;
            e.Switch.IsChecked = true;
        };
        return control;
    }

    /// <summary>La chapa («BETA», «PRO») que lleva una experiencia en la bandeja.</summary>
    private System.Windows.Controls.Border Badge(string text, bool ai)
    {
        var badge = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(9),
            Padding = new System.Windows.Thickness(8, 1, 8, 1),
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
            },
        };
        badge.SetResourceReference(
            System.Windows.Controls.Border.BackgroundProperty, ai ? "PincelEfectosIa" : "PincelAcento");
        return badge;
    }

    /// <summary>El selector de experiencia: una pestaña con icono por cada modo ofrecido.</summary>
    private void PaintTabs(List<Experience> tabs)
    {
        PestanasDeExperiencia.Children.Clear();
        foreach (var e in tabs)
        {
            var picked = e.Mode == _selected;
            var icon = new MaterialIcon
            {
                Kind = e.Icon, Width = 18, Height = 18, Margin = new System.Windows.Thickness(0, 0, 6, 0),
            };
            var label = new System.Windows.Controls.TextBlock
            {
                Text = Textos.ModeName(e.Mode),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontWeight = picked ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            };
            if (picked)
            {
                icon.Foreground = System.Windows.Media.Brushes.White;
                label.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                icon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "PincelTextoTenue");
                label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "PincelTexto");
            }

            var pill = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(18),
                Padding = new System.Windows.Thickness(16, 8, 16, 8),
                Margin = new System.Windows.Thickness(2),
                Child = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { icon, label } },
            };
            if (picked)
                // Mismo trato que el icono: las pestañas de IA llevan su degradado.
                pill.SetResourceReference(
                    System.Windows.Controls.Border.BackgroundProperty, e.Ai ? "PincelEfectosIa" : "PincelAcento");
            else pill.Background = System.Windows.Media.Brushes.Transparent;

            var control = new Button
            {
                Style = (Style)FindResource("IconoDeLaVistaPrevia"),
                Content = pill,
            };
            AutomationProperties.SetName(control, Textos.ModeName(e.Mode));
            control.Click += (_, _) => SelectExperience(e.Mode);
            PestanasDeExperiencia.Children.Add(control);
        }
    }

    /// <summary>Muestra la página de estilos de Foto IA. Se crea una sola vez y se mantiene viva toda la sesión.</summary>
    private void ShowAiEffectPage()
    {
        if (_aiEffectPage != null || _evento == null) return;  // Sin evento no hay sobre al que volcar el estilo.
        _aiEffectPage = new AiEffectPage(_evento);
        _aiEffectPage.SaveRequested += () => SaveRequested?.Invoke();
        EstilosDeFotoIa.Content = _aiEffectPage;
    }

    /// <summary>El logo que estampan stickers y caricaturas: su vista previa y el botón de quitarlo.</summary>
    private void PintarElLogo()
    {
        // El logo efectivo, heredado incluido.
        var ruta = _captura.LogoVigente;
        VistaDelLogo.Source = ruta is null ? null : CargarElLogo(ruta);
        VistaDelLogo.Visibility = VistaDelLogo.Source is null ? Visibility.Collapsed : Visibility.Visible;
        TextoSinLogo.Visibility = VistaDelLogo.Source is null ? Visibility.Visible : Visibility.Collapsed;
        BotonQuitarLogo.IsEnabled = ruta != null;
    }

    /// <summary>Elige un logo y lo guarda en el material del operador.</summary>
    private void AlElegirLogo(object sender, RoutedEventArgs e)
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Title = Textos.T("Cap_Marca_Logo"),
            Filter = Textos.T("Cap_Marca_FiltroLogo"),
        };
        if (dialogo.ShowDialog() != true) return;

        // Al operador ni se le guarda uno que no se lee: diría que se ha elegido y no.
        if (CargarElLogo(dialogo.FileName) is null)
        {
            Alertas.Error(Textos.T("Cap_Marca_NoEsImagen"), Textos.T("Cap_Marca_Logo"));
            return;
        }

        _captura.LogoDelEvento = MaterialDelOperador.Guardar(dialogo.FileName, "LogosDeEvento");
        PintarElLogo();
    }

    /// <summary>Quita el logo del evento.</summary>
    private void AlQuitarLogo(object sender, RoutedEventArgs e)
    {
        _captura.LogoDelEvento = null;
        PintarElLogo();
    }

    /// <summary>Carga el logo para mostrarlo, decodificado a 160 px de alto; null si no es una imagen legible.</summary>
    private static BitmapImage? CargarElLogo(string ruta)
    {
        try
        {
            var logo = new BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri(ruta);
            logo.CacheOption = BitmapCacheOption.OnLoad;
            logo.DecodePixelHeight = 160;
            logo.EndInit();
            logo.Freeze();
            return logo;
        }
        catch (Exception ex) when (ex is System.IO.IOException or NotSupportedException or UriFormatException or ArgumentException or UnauthorizedAccessException or System.IO.FileFormatException)
        {
            return null;
        }
    }

    /// <summary>Pide elegir un marco para una experiencia: el modo, si es un marco del invitado y qué repintar al
    /// acabar.</summary>
    public event Action<ModoCaptura, bool, Action>? TemplatePickRequested;

    /// <summary>La sección de marcos de cada experiencia que los tiene: Foto y Foto IA.</summary>
    private void PaintTemplates()
    {
        PaintTemplates(ModoCaptura.Foto);
        PaintTemplates(ModoCaptura.AiPhoto);
    }

    /// <summary>Repinta la sección de marcos de una experiencia.</summary>
    /// <param name="mode">La experiencia que se pinta: su marco propio y sus marcos de invitado.</param>
    private void PaintTemplates(ModoCaptura mode)
    {
        var seccion = TemplateSection(mode);
        (mode == ModoCaptura.AiPhoto ? PlantillasDeFotoIa : PlantillasDeFoto).Content = seccion;
    }

    /// <summary>Monta la sección de marcos de una experiencia: su marco propio, el interruptor de que el invitado elija y
    /// sus marcos (CU-26). Es la misma en las dos experiencias que la llevan; lo que cambia es la experiencia de
    /// quien se pinta.</summary>
    /// <param name="mode">La experiencia de la sección: su marco propio y su decisión de qué marcos puede llevarse
    /// un invitado.</param>
    private UIElement? TemplateSection(ModoCaptura mode)
    {
        if (_evento is not { } evento) return null;
        var templates = new RepositorioDePlantillas(App.CarpetaDeDatosEnUso);

        var ownId = ExperienceTemplates.DefaultId(evento, mode, templates.Buscar);
        var own = templates.DeArranque(ownId);
        var pick = ExperienceTemplates.GuestPick(_captura, mode);               // La decisión de esta
                                                                                // experiencia, con su propio marco
                                                                                // y sus marcos.
        var host = new StackPanel();
        host.Children.Add(TemplateRow(mode, evento, own, templates));

        var guestSwitch = new CheckBox
        {
            Style = (Style)FindResource("InterruptorSiNo"),
            IsChecked = pick.Enabled,
        };
        AutomationProperties.SetName(guestSwitch, Textos.T("Cap_InvitadoEligePlantilla"));
        guestSwitch.Click += (_, _) =>
        {
            pick.Enabled = guestSwitch.IsChecked == true;
            SaveRequested?.Invoke();
            PaintTemplates(mode);
        };
        host.Children.Add(SwitchRow(
            Textos.T("Cap_InvitadoEligePlantilla"), guestSwitch, Textos.T("Cap_InvitadoEligePlantilla_Ayuda")));

        if (pick.Enabled)
        {
            var choices = ExperienceTemplates.GuestChoices(evento, mode, templates.Buscar, own);
            var count = new System.Windows.Controls.TextBlock
            {
                Text = Textos.T("Cap_InvitadoPlantillas_Cuenta", choices.Count, GuestTemplatePick.Max),
                Margin = new System.Windows.Thickness(0, 8, 0, 8),
            };
            count.SetResourceReference(FrameworkElement.StyleProperty, "Explicacion");
            host.Children.Add(count);

            var grid = new WrapPanel();
            foreach (var template in choices)
                grid.Children.Add(GuestTile(mode, template, template.Id == own.Id, pick, templates));
            grid.Children.Add(AddTemplatesTile(mode, choices.Count < GuestTemplatePick.Max));
            host.Children.Add(grid);
            host.Children.Add(LineaDeEstado.Crear(
                MaterialIconKind.InformationOutline, "PincelTextoTenue", Textos.T("Cap_PapelCoincide")));
        }

        return host;
    }

    /// <summary>La fila del marco propio de una experiencia: su vista previa, su nombre y formato, y los botones de
    /// cambiarlo y, en Foto IA con marco propio, de volver al de Foto.</summary>
    private Grid TemplateRow(ModoCaptura mode, Evento evento, Plantilla own, RepositorioDePlantillas templates)
    {
        var row = new Grid { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        row.Children.Add(Preview(own, templates, 64));

        var format = FormatosDePapel.Etiqueta(FormatosDePapel.De(own));
        var usesPhotoTemplate = mode == ModoCaptura.AiPhoto && evento.Captura.AiPhoto.TemplateId == null;   // Foto IA
                                                                                                           // sin marco
                                                                                                           // propio.
        var info = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(12, 0, 12, 0),
        };
        var caption = new System.Windows.Controls.TextBlock { Text = Textos.T("Cap_Plantilla") };
        caption.SetResourceReference(FrameworkElement.StyleProperty, "Etiqueta");
        var title = new System.Windows.Controls.TextBlock
        {
            Text = own.Nombre,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = own.Nombre,
        };
        var formatLabel = new System.Windows.Controls.TextBlock
        {
            Text = usesPhotoTemplate ? Textos.T("Cap_Plantilla_LaDeFoto", format) : format,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        formatLabel.SetResourceReference(FrameworkElement.StyleProperty, "TextoPequeno");
        info.Children.Add(caption);
        info.Children.Add(title);
        info.Children.Add(formatLabel);
        System.Windows.Controls.Grid.SetColumn(info, 1);
        row.Children.Add(info);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        if (mode == ModoCaptura.AiPhoto && !usesPhotoTemplate)
        {
            var usePhoto = ActionButton(MaterialIconKind.Undo, Textos.T("Cap_Plantilla_UsarLaDeFoto"));
            usePhoto.Click += (_, _) =>
            {
                evento.Captura.AiPhoto.TemplateId = null;
                SaveRequested?.Invoke();
                PaintTemplates(mode);
            };
            actions.Children.Add(usePhoto);
        }

        var change = ActionButton(MaterialIconKind.SwapHorizontal, Textos.T("Cap_Plantilla_Cambiar"));
        change.Click += (_, _) => TemplatePickRequested?.Invoke(mode, false, PaintTemplates);
        actions.Children.Add(change);
        System.Windows.Controls.Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        return row;
    }

    /// <summary>La tarjeta de un marco elegible por el invitado (CU-26): nombre, formato, cambiar y, salvo el
    /// propio de la experiencia, quitar.</summary>
    private FrameworkElement GuestTile(
        ModoCaptura mode, Plantilla template, bool isOwn, GuestTemplatePick pick, RepositorioDePlantillas templates)
    {
        var title = new System.Windows.Controls.TextBlock
        {
            Text = template.Nombre,
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new System.Windows.Thickness(0, 6, 0, 0),
            ToolTip = template.Nombre,
        };
        var formatLabel = new System.Windows.Controls.TextBlock
        {
            Text = isOwn
                ? Textos.T("Cap_InvitadoPlantillas_LaDeLaExperiencia",
                    FormatosDePapel.Etiqueta(FormatosDePapel.De(template)))
                : FormatosDePapel.Etiqueta(FormatosDePapel.De(template)),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        formatLabel.SetResourceReference(System.Windows.Controls.TextBlock.StyleProperty, "TextoPequeno");

        var card = new Border
        {
            Width = TileWidth,
            Padding = new System.Windows.Thickness(10),
            CornerRadius = new System.Windows.CornerRadius(12),
            BorderThickness = new System.Windows.Thickness(isOwn ? 2 : 1),
            Child = new StackPanel { Children = { Preview(template, templates, 96), title, formatLabel } },
        };
        card.SetResourceReference(
            System.Windows.Controls.Border.BackgroundProperty, "PincelFondo");
        card.SetResourceReference(
            System.Windows.Controls.Border.BorderBrushProperty, isOwn ? "PincelAcento" : "PincelBorde");

        var control = new Button
        {
            // La tarjeta entera es el botón de cambiar.
            Style = (Style)FindResource("IconoDeLaVistaPrevia"),
            Content = card,
            ToolTip = Textos.T("Cap_InvitadoPlantillas_Cambiar"),
        };
        AutomationProperties.SetName(control, template.Nombre);
        control.Click += (_, _) => TemplatePickRequested?.Invoke(mode, true, () => PaintTemplates(mode));

        var host = new Grid
        {
            Margin = new System.Windows.Thickness(0, 0, 12, 12),
            Children = { control },
        };
        if (!isOwn)
        {
            var remove = RemoveButton(Textos.T("Cap_InvitadoPlantillas_Quitar", template.Nombre), () =>
            {
                pick.TemplateIds.Remove(template.Id);   // Se quita solo en esta experiencia.
                SaveRequested?.Invoke();
                PaintTemplates(mode);
            });
            remove.Margin = new System.Windows.Thickness(0, -10, -10, 0);
            host.Children.Add(remove);
        }

        return host;
    }

    /// <summary>La última baldosa de la rejilla: «+ Añadir» si queda hueco de los cuatro.</summary>
    private Button AddTemplatesTile(ModoCaptura mode, bool canAdd)
    {
        var plus = new Border
        {
            Width = 32, Height = 32,
            CornerRadius = new System.Windows.CornerRadius(16),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Child = new MaterialIcon { Kind = MaterialIconKind.Plus, Width = 20, Height = 20, Foreground = System.Windows.Media.Brushes.White },
        };
        plus.SetResourceReference(
            System.Windows.Controls.Border.BackgroundProperty, canAdd ? "PincelAcento" : "PincelTextoTenue");
        var caption = new System.Windows.Controls.TextBlock
        {
            Text = Textos.T("Cap_InvitadoPlantillas_Anadir"),
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new System.Windows.Thickness(8, 8, 8, 0),
        };
        var content = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Children = { plus, caption } };

        var dash = new System.Windows.Shapes.Rectangle
        {
            RadiusX = 12, RadiusY = 12, StrokeThickness = 2,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 },
        };
        dash.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "PincelTextoTenue");

        var control = new Button
        {
            Style = (Style)FindResource("IconoDeLaVistaPrevia"),
            Content = new Grid { Width = TileWidth, MinHeight = 160, Children = { dash, content } },
            Margin = new System.Windows.Thickness(0, 0, 12, 12),
            IsEnabled = canAdd,
            Opacity = canAdd ? 1 : 0.45,
            // Con los cuatro, deshabilitado y con un globo que lo explica.
            ToolTip = canAdd
                ? null
                : Textos.T("Cap_InvitadoPlantillas_Maximo", GuestTemplatePick.Max),
        };
        System.Windows.Controls.ToolTipService.SetShowOnDisabled(control, true);
        AutomationProperties.SetName(control, Textos.T("Cap_InvitadoPlantillas_Anadir"));
        control.Click += (_, _) => TemplatePickRequested?.Invoke(mode, true, () => PaintTemplates(mode));
        return control;
    }

    /// <summary>La imagen del marco a tamaño de tarjeta, decodificada a la medida que toca.</summary>
    private static Border Preview(Plantilla template, RepositorioDePlantillas templates, double height)
    {
        var ruta = VistaPreviaDePlantilla.Obtener(template, templates.CarpetaDe(template), altoMaximo: 300);
        var image = new Image
        {
            Source = PintorDePantalla.Cargar(ruta, 300),
            Stretch = System.Windows.Media.Stretch.Uniform,
            Height = height,
            MaxWidth = height * 1.5,
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var card = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new System.Windows.Thickness(4),
            Child = image,
            // Un fondo detrás del PNG para que se vean sus transparencias.
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PincelSuperficieAlta");
        return card;
    }

    /// <summary>Un botón de la sección con su icono y su texto.</summary>
    private Button ActionButton(MaterialIconKind icon, string text)
    {
        var content = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children =
            {
                new MaterialIcon { Kind = icon, Width = 18, Height = 18 },
                new System.Windows.Controls.TextBlock
                {
                    Text = text,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new System.Windows.Thickness(8, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                },
            },
        };

        var button = new Button
        {
            Style = (Style)FindResource("BotonSecundario"),
            Content = content,
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
        };
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>Una fila de interruptor: el texto se estira, y el interruptor y su consejo quedan a la derecha.</summary>
    private static Grid SwitchRow(string label, CheckBox toggle, string tip)
    {
        var grid = new Grid { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var text = new System.Windows.Controls.TextBlock
        {
            Text = label,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        text.SetResourceReference(System.Windows.Controls.TextBlock.StyleProperty, "Etiqueta");
        grid.Children.Add(text);

        System.Windows.Controls.Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);

        var help = new BotonDeConsejo
        {
            Texto = tip,
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        System.Windows.Controls.Grid.SetColumn(help, 2);
        grid.Children.Add(help);

        return grid;
    }

    public PaginaCaptura(Evento evento, ServicioDeCamara? camara = null)
        : this(evento.Captura, evento.Pantallas.Captura, camara, evento) { }

    /// <summary>Mientras se cargan los valores, los cambios de los controles no se guardan.</summary>
    private bool _cargando = true;

    public PaginaCaptura(
        ConfiguracionCaptura captura, PantallaCaptura? pantalla = null, ServicioDeCamara? camara = null,
        Evento? evento = null)
    {
        InitializeComponent();
        _captura = captura;
        _evento = evento;
        BuildExperiences();
        Textos.AlCambiarElIdioma(this, () =>
        {
            PaintExperiences();               // Los textos de pinceles y estilos también se dibujan con código.
            PintarEstilosDeCaricatura();
            PaintTemplates();
        });
        PaintTemplates();
        _pantalla = pantalla ?? new PantallaCaptura();     // Sin pantalla, una por defecto.
        _camara = camara;

        InterruptorSonidoCuenta.IsChecked = captura.Sonidos.CuentaAtras;
        InterruptorSonidoDisparo.IsChecked = captura.Sonidos.Disparo;
        InterruptorSonidoCuenta.Click += (_, _) => captura.Sonidos.CuentaAtras = InterruptorSonidoCuenta.IsChecked == true;
        InterruptorSonidoDisparo.Click += (_, _) => captura.Sonidos.Disparo = InterruptorSonidoDisparo.IsChecked == true;

        ModoFoto.IsChecked = captura.Foto.Habilitado;
        ModoGif.IsChecked = captura.Gif.Habilitado;
        ModoBoomerang.IsChecked = captura.Boomerang.Habilitado;
        ModoVideo.IsChecked = captura.Video.Habilitado;
        ModoSticker.IsChecked = captura.Sticker.Habilitado;
        ModoCaricatura.IsChecked = captura.Caricatura.Habilitado;
        ModoFotoIa.IsChecked = captura.AiPhoto.Enabled;

        FotoCuenta.Valor = captura.Foto.SegundosAntesPrimeraFoto;
        FotoRevision.Valor = captura.Foto.SegundosRevision;
        FotoTambienGif.IsChecked = captura.Foto.TambienCrearGif;
        FotoFlashPantalla.IsChecked = _pantalla.PantallaFlashBlanca;
        FotoFlashCamara.IsChecked = captura.Foto.FlashDeCamara;
        GifFlashCamara.IsChecked = captura.Gif.FlashDeCamara;

        FotoIaCuenta.Valor = captura.AiPhoto.FirstPhotoSeconds;
        FotoIaRevision.Valor = captura.AiPhoto.ReviewSeconds;
        FotoIaFlashCamara.IsChecked = captura.AiPhoto.CameraFlash;

        BoomerangFlashPantalla.IsChecked = captura.Boomerang.FlashDePantalla;

        GifCuenta.Valor = captura.Gif.SegundosAntesPrimeraFoto;
        GifRevision.Valor = captura.Gif.SegundosRevision;
        GifRetardo.Valor = captura.Gif.RetardoEntreCuadrosMs;
        GifNumeroDeFotos.Valor = captura.Gif.NumeroDeFotos;
        GifReverso.IsChecked = captura.Gif.Reverso;
        BarraMarcoGif.Ruta = captura.Gif.ImagenesSuperpuestas.FirstOrDefault() ?? string.Empty;

        BoomerangCuenta.Valor = captura.Boomerang.SegundosCuentaAtras;
        BoomerangDuracion.Valor = captura.Boomerang.SegundosDeGrabacion;
        BarraMarcoBoomerang.Ruta = captura.Boomerang.ImagenesSuperpuestas.FirstOrDefault() ?? string.Empty;

        VideoCuenta.Valor = captura.Video.SegundosAntesPrimerClip;
        VideoDuracion.Valor = captura.Video.SegundosPorClip;
        VideoCalidad.Valor = captura.Video.Calidad;
        BarraMarcoVideo.Ruta = captura.Video.ImagenesSuperpuestas.FirstOrDefault() ?? string.Empty;

        StickerCuenta.Valor = captura.Sticker.SegundosCuentaAtras;
        StickerRevision.Valor = captura.Sticker.SegundosRevision;
        ListaEstiloSticker.SelectedIndex = captura.Sticker.Estilo == EstiloSticker.Marcador ? 1 : 0;
        ListaCarasSticker.SelectedIndex = captura.Sticker.CarasValidas == 6 ? 0 : 1;
        ListaTematicaSticker.SelectedIndex = captura.Sticker.Tematica == "navidad" ? 1 : 0;
        ListaCalidadSticker.SelectedIndex = (int)captura.Sticker.Calidad;
        StickerImprimirAlMomento.IsChecked = captura.Sticker.ImprimirAlMomento;

        CaricaturaCuenta.Valor = captura.Caricatura.SegundosCuentaAtras;
        CaricaturaRevision.Valor = captura.Caricatura.SegundosRevision;
        PintarEstilosDeCaricatura();
        ListaEntregaCaricatura.SelectedIndex = (int)captura.Caricatura.Entrega;
        ListaCalidadCaricatura.SelectedIndex = (int)captura.Caricatura.Calidad;
        CaricaturaImprimirAlMomento.IsChecked = captura.Caricatura.ImprimirAlMomento;
        CaricaturaTextoDeLaCopia.Text = captura.Caricatura.TextoDeLaCopia ?? string.Empty;
        CaricaturaTematica.Text = captura.Caricatura.Tematica ?? string.Empty;
        CaricaturaPedirNombre.IsChecked = captura.Caricatura.PedirNombre;
        CaricaturaRapida.IsChecked = captura.Caricatura.Rapido;
        ListaCalidadCaricatura.IsEnabled = !captura.Caricatura.Rapido;
        PintarElLogo();

        _cargando = false;

        AplicarElPlan();
        ActualizarDisponibilidad();
        Suscribir();

        Loaded += AlCargarLaPagina;
        Unloaded += AlDescargarLaPagina;
    }

    private void AlCargarLaPagina(object sender, RoutedEventArgs e)
    {
        if (_camara == null) return;   // Sin cámara no hay estado que seguir.
        _camara.EstadoCambiado += AlCambiarElEstadoDeLaCamara;
        PintarElFlashDeLaCamara();
    }

    private void AlDescargarLaPagina(object sender, RoutedEventArgs e)
    {
        if (_camara != null) _camara.EstadoCambiado -= AlCambiarElEstadoDeLaCamara;
    }

    /// <summary>Cambia el estado de la cámara: se repintan los avisos del flash en el hilo de la interfaz.</summary>
    private void AlCambiarElEstadoDeLaCamara(EstadoDeCamara _) =>
        Dispatcher.BeginInvoke(PintarElFlashDeLaCamara);

    /// <summary>Los dos globos de «Flash»: dicen si hay cámara y si su flash se puede controlar. Se esconden cuando el
    /// flash está disponible, y el del Gif también con el Gif apagado.</summary>
    private void PintarElFlashDeLaCamara()
    {
        var estado = _camara?.UltimoEstado;
        var conectada = estado?.Conectada == true;
        var disponible = conectada && estado!.FlashControlable;

        var mensaje = !conectada ? "Cap_FlashSinCamara"
            : disponible ? "Cap_FlashDisponible"
            : "Cap_FlashNoControlable";
        foreach (var tip in new[] { FotoFlashEstado, GifFlashEstado })
        {
            tip.Texto = Textos.T(mensaje) + " " + Textos.T("Cap_FlashCondiciones");
            var unDato = tip == GifFlashEstado && ModoGif.IsChecked != true;
            tip.Visibility = disponible || unDato ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>La licencia de la instalación decide qué modos se muestran y cuáles están.</summary>
    private void AplicarElPlan()
    {
        var esPro = App.ModosPro;

        // Gif, Boomerang y Video solo en Pro; en Gratis se deshabilitan salvo que ya estén encendidos.
        foreach (var modo in new[] { ModoGif, ModoBoomerang, ModoVideo })
            modo.IsEnabled = esPro || modo.IsChecked == true;

        // Igual con el Gif que acompaña a la foto.
        FotoTambienGif.IsEnabled = esPro || FotoTambienGif.IsChecked == true;

        AvisoDeModosPro.Visibility = esPro ? Visibility.Collapsed : Visibility.Visible;
        PintarLosRequisitos(esPro);
        PintarElFlashDeLaCamara();
    }

    /// <summary>Los requisitos de los modos: ffmpeg y el plan.</summary>
    private void PintarLosRequisitos(bool esPro)
    {
        var ffmpeg = Ffmpeg.Disponible;
        IconoFfmpeg.Kind = ffmpeg ? MaterialIconKind.CheckCircleOutline : MaterialIconKind.AlertOutline;
        IconoFfmpeg.SetResourceReference(
            System.Windows.Controls.Control.ForegroundProperty, ffmpeg ? "PincelExito" : "PincelError");
        TextoFfmpeg.Text = Textos.T(ffmpeg ? "Cap_FfmpegOk" : "Cap_FfmpegNo");

        IconoPlan.Kind = esPro ? MaterialIconKind.CheckCircleOutline : MaterialIconKind.AlertOutline;
        IconoPlan.SetResourceReference(
            System.Windows.Controls.Control.ForegroundProperty, esPro ? "PincelExito" : "PincelAviso");
        TextoPlan.Text = Textos.T(App.EsPro ? "Cap_PlanOk" : esPro ? "Cap_PlanGratisConMarca" : "Cap_PlanNo");
    }

    // Al apagarse la última experiencia, su interruptor vuelve a encenderse en silencio y se avisa: siempre queda al
    // menos una.
    private bool _restaurando;

    private void AlApagarUnModo(ToggleButton apagado)
    {
        if (_restaurando) return;
        var alguno = ModoFoto.IsChecked == true || ModoFotoIa.IsChecked == true || ModoSticker.IsChecked == true
            || ModoCaricatura.IsChecked == true || App.ModosPro
                && (ModoGif.IsChecked == true || ModoBoomerang.IsChecked == true || ModoVideo.IsChecked == true);
        if (!alguno && !_cargando)
        {
            _restaurando = true;
            apagado.IsChecked = true;
            _restaurando = false;
            App.MostrarAviso(Controles.TipoDeAviso.Aviso, Textos.T("Cap_Un_Modo_Como_Minimo"));
        }
        Guardar();
        AplicarElPlan();
        ActualizarDisponibilidad();
    }

    private void Suscribir()
    {
        foreach (var interruptor in new[] { ModoFoto, ModoFotoIa, ModoGif, ModoBoomerang, ModoVideo, ModoSticker, ModoCaricatura })
        {
            interruptor.Checked += (_, _) => { if (_restaurando) return; Guardar(); AplicarElPlan(); ActualizarDisponibilidad(); };
            interruptor.Unchecked += (_, _) => AlApagarUnModo(interruptor);
        }
        // Cada casilla guarda y repinta al encenderse y al apagarse.
        foreach (var casilla in new[]
        {
            FotoTambienGif, GifReverso, FotoFlashPantalla, FotoFlashCamara, GifFlashCamara, FotoIaFlashCamara,
            BoomerangFlashPantalla, StickerImprimirAlMomento, CaricaturaImprimirAlMomento, CaricaturaPedirNombre,
            CaricaturaRapida,
        })
        {
            casilla.Checked += (_, _) => { Guardar(); AplicarElPlan(); ActualizarDisponibilidad(); };
            casilla.Unchecked += (_, _) => { Guardar(); AplicarElPlan(); ActualizarDisponibilidad(); };
        }
        CaricaturaTextoDeLaCopia.TextChanged += (_, _) => Guardar();
        CaricaturaTematica.TextChanged += (_, _) => Guardar();

        BarraMarcoGif.RutaCambiada        += AlCambiarMarcoDeGif;
        BarraMarcoBoomerang.RutaCambiada  += AlCambiarMarcoDeBoomerang;
        BarraMarcoVideo.RutaCambiada      += AlCambiarMarcoDeVideo;

        foreach (var deslizador in new[]
        {
            FotoCuenta, FotoRevision, FotoIaCuenta, FotoIaRevision, GifCuenta, GifRevision, GifRetardo, GifNumeroDeFotos,
            BoomerangCuenta, BoomerangDuracion, VideoCuenta, VideoDuracion, VideoCalidad,
            StickerCuenta, StickerRevision, CaricaturaCuenta, CaricaturaRevision,
        })
        {
            deslizador.ValorCambiado += (_, _) => Guardar();
        }

        foreach (var lista in new[] { ListaEstiloSticker, ListaCarasSticker, ListaTematicaSticker, ListaCalidadSticker, ListaEntregaCaricatura, ListaCalidadCaricatura })
            lista.SelectionChanged += (_, _) => Guardar();
    }

    /// <summary>Lo anidado depende de que su modo esté encendido, y Gif/Boomerang/Video dependen además del
    /// plan.</summary>
    private void ActualizarDisponibilidad()
    {
        TarjetaGif.IsEnabled = App.ModosPro;
        TarjetaBoomerang.IsEnabled = App.ModosPro;
        TarjetaVideo.IsEnabled = App.ModosPro;

        var conGif = ModoGif.IsChecked == true || FotoTambienGif.IsChecked == true;   // La pestaña sale también por el GIF de la Foto.
        foreach (var control in new[] { GifCuenta, GifRevision, GifRetardo, GifNumeroDeFotos, (System.Windows.UIElement)GifReverso.Parent!, (System.Windows.UIElement)GifFlashCamara.Parent! })
            control.Visibility = conGif ? Visibility.Visible : Visibility.Collapsed;
        PintarElFlashDeLaCamara();   // El globo del Gif depende de que esté encendido.

        // El modo de impresión solo cuenta si hay copia.
        ((System.Windows.UIElement)CaricaturaImprimirAlMomento.Parent!).Visibility =
            ListaEntregaCaricatura.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;

        PintarLosStickersAsync();
        PintarLaCaricaturaAsync();
        PaintExperiences();                  // Enciende o apaga la sección de cada modo según su interruptor.
    }

    private void Guardar()
    {
        if (_cargando) return;

        _captura.Foto.Habilitado = ModoFoto.IsChecked == true;
        _captura.Gif.Habilitado = ModoGif.IsChecked == true;
        _captura.Boomerang.Habilitado = ModoBoomerang.IsChecked == true;
        _captura.Video.Habilitado = ModoVideo.IsChecked == true;
        _captura.Sticker.Habilitado = ModoSticker.IsChecked == true;
        _captura.Caricatura.Habilitado = ModoCaricatura.IsChecked == true;
        _captura.AiPhoto.Enabled = ModoFotoIa.IsChecked == true;

        _captura.AiPhoto.FirstPhotoSeconds = (int)Math.Round(FotoIaCuenta.Valor);
        _captura.AiPhoto.OtherPhotosSeconds = (int)Math.Round(FotoIaCuenta.Valor);
        _captura.AiPhoto.ReviewSeconds = (int)Math.Round(FotoIaRevision.Valor);
        _captura.AiPhoto.CameraFlash = FotoIaFlashCamara.IsChecked == true;

        _captura.Foto.SegundosAntesPrimeraFoto = (int)Math.Round(FotoCuenta.Valor);
        _captura.Foto.SegundosAntesOtrasFotos = (int)Math.Round(FotoCuenta.Valor);     // El evento trae ambas
        _captura.Foto.SegundosRevision = (int)Math.Round(FotoRevision.Valor);
        _captura.Foto.TambienCrearGif = FotoTambienGif.IsChecked == true;
        _pantalla.PantallaFlashBlanca = FotoFlashPantalla.IsChecked == true;          // En el registro del operador, no
                                                                                      // en el evento.
        _captura.Foto.FlashDeCamara = FotoFlashCamara.IsChecked == true;
        _captura.Gif.FlashDeCamara = GifFlashCamara.IsChecked == true;

        _captura.Boomerang.FlashDePantalla = BoomerangFlashPantalla.IsChecked == true;

        _captura.Gif.SegundosAntesPrimeraFoto = (int)Math.Round(GifCuenta.Valor);
        _captura.Gif.SegundosAntesOtrasFotos = (int)Math.Round(GifCuenta.Valor);       // El evento trae ambas
        _captura.Gif.SegundosRevision = (int)Math.Round(GifRevision.Valor);
        _captura.Gif.RetardoEntreCuadrosMs = (int)Math.Round(GifRetardo.Valor);
        _captura.Gif.NumeroDeFotos = (int)Math.Round(GifNumeroDeFotos.Valor);
        _captura.Gif.Reverso = GifReverso.IsChecked == true;

        _captura.Boomerang.SegundosCuentaAtras = (int)Math.Round(BoomerangCuenta.Valor);
        _captura.Boomerang.SegundosDeGrabacion = (int)Math.Round(BoomerangDuracion.Valor);

        _captura.Video.Tipo = TipoGrabacion.Video;
        _captura.Video.SegundosAntesPrimerClip = (int)Math.Round(VideoCuenta.Valor);
        _captura.Video.SegundosAntesOtrosClips = (int)Math.Round(VideoCuenta.Valor);   // El evento trae ambas
        _captura.Video.SegundosPorClip = (int)Math.Round(VideoDuracion.Valor);
        _captura.Video.Calidad = (int)Math.Round(VideoCalidad.Valor);

        _captura.Sticker.SegundosCuentaAtras = (int)Math.Round(StickerCuenta.Valor);
        _captura.Sticker.SegundosRevision = (int)Math.Round(StickerRevision.Valor);
        _captura.Sticker.Estilo = ListaEstiloSticker.SelectedIndex == 1 ? EstiloSticker.Marcador : EstiloSticker.Retrato;
        _captura.Sticker.Caras = ListaCarasSticker.SelectedIndex == 0 ? 6 : 8;
        _captura.Sticker.Tematica = ListaTematicaSticker.SelectedIndex == 1 ? "navidad" : null;
        _captura.Sticker.Calidad = ListaCalidadSticker.SelectedIndex switch { 0 => CalidadSticker.Baja, 2 => CalidadSticker.Alta, _ => CalidadSticker.Media };
        _captura.Sticker.ImprimirAlMomento = StickerImprimirAlMomento.IsChecked == true;

        _captura.Caricatura.SegundosCuentaAtras = (int)Math.Round(CaricaturaCuenta.Valor);
        _captura.Caricatura.SegundosRevision = (int)Math.Round(CaricaturaRevision.Valor);
        _captura.Caricatura.Entrega = (EntregaCaricatura)Math.Max(0, ListaEntregaCaricatura.SelectedIndex);
        _captura.Caricatura.Calidad = ListaCalidadCaricatura.SelectedIndex switch
            { 0 => CalidadSticker.Baja, 2 => CalidadSticker.Alta, _ => CalidadSticker.Media };
        _captura.Caricatura.ImprimirAlMomento = CaricaturaImprimirAlMomento.IsChecked == true;
        // Recortados a su tope.
        _captura.Caricatura.TextoDeLaCopia = TorvoTec.Core.Modelo.ModoCaricatura.Recortar(CaricaturaTextoDeLaCopia.Text, TorvoTec.Core.Modelo.ModoCaricatura.LargoDelTexto);
        _captura.Caricatura.Tematica = TorvoTec.Core.Modelo.ModoCaricatura.Recortar(CaricaturaTematica.Text, TorvoTec.Core.Modelo.ModoCaricatura.LargoDeLaTematica);
        _captura.Caricatura.PedirNombre = CaricaturaPedirNombre.IsChecked == true;
        _captura.Caricatura.Rapido = CaricaturaRapida.IsChecked == true;
        ListaCalidadCaricatura.IsEnabled = !_captura.Caricatura.Rapido;

    }

    /// <summary>Vuelve a comprobar los requisitos de los stickers y de la caricatura.</summary>
    internal void RefreshAiRequirements()
    {
        _ = PintarLosStickersAsync();
        _ = PintarLaCaricaturaAsync();
    }

    /// <summary>El requisito de los stickers: el ayudante, la sesión con saldo y algo conectado al ayudante, con el
    /// precio o las pruebas gratis que queden.</summary>
    private async Task PintarLosStickersAsync()
    {
        var myTurn = ++_comprobacionDeStickers;
        if (ModoSticker.IsChecked != true)
        {
            LineaStickers.Visibility = Visibility.Collapsed;
            return;
        }
        LineaStickers.Visibility = Visibility.Visible;
        Pintar(Textos.T("Cap_Sticker_Comprobando"), null);

        string text;
        bool? ok;
        if (!AyudanteDeStickers.Disponible)
        {
            text = Textos.T("Cap_Sticker_RequisitoSinAyudante"); ok = false;
        }
        else
        {
            var (reason, where, trials) = await AiReadinessAsync("ai_torvotec_stickers");
            if (reason != null) { text = reason; ok = false; }
            else
            {
                var estado = await new AyudanteDeStickers().EstadoAsync();
                if (estado.Conectadas > 0) { text = Textos.T("Cap_Sticker_RequisitoOk"); ok = true; }
                else { text = Textos.T("Cap_Sticker_RequisitoSinPixcut"); ok = null; }
            }

            text = WithPrice(text, "Cap_Sticker_Precio", where, trials);
        }
        if (myTurn == _comprobacionDeStickers) Pintar(text, ok);
    }

    private async Task PintarLaCaricaturaAsync()
    {
        var myTurn = ++_comprobacionDeCaricatura;
        if (ModoCaricatura.IsChecked != true)
        {
            LineaCaricatura.Visibility = Visibility.Collapsed;
            return;
        }
        LineaCaricatura.Visibility = Visibility.Visible;
        PintarLinea(IconoCaricatura, TextoCaricatura, Textos.T("Cap_Caricatura_Comprobando"), null);

        // La caricatura necesita sesión con saldo, y el ayudante de stickers para sus trazos.
        var (reason, where, trials) = await AiReadinessAsync("ai_torvotec_caricature");
        string text;
        bool? ok;
        if (reason != null) { text = reason; ok = false; }
        else if (!AyudanteDeStickers.Disponible) { text = Textos.T("Cap_Caricatura_RequisitoSinTrazos"); ok = null; }
        else { text = Textos.T("Cap_Caricatura_RequisitoOk"); ok = true; }
        text = WithPrice(text, "Cap_Caricatura_Precio", where, trials);

        if (myTurn == _comprobacionDeCaricatura) PintarLinea(IconoCaricatura, TextoCaricatura, text, ok);
    }

    /// <summary>Si la cuenta puede pagar una generación del producto: el motivo si no puede, el precio por generación
    /// y la oferta conocida.</summary>
    private static async Task<(string? Reason, int? Price, AiPrice? Offer)> AiReadinessAsync(string productId)
    {
        if (!App.Cuenta.EstaIniciada)
            return (Textos.T("Cap_Ia_RequisitoSinSesion"), null, null);

        var balance = App.Cuenta.GetSnapCoinBalanceAsync();
        var offer = App.Cuenta.GetAiOfferAsync(productId);
        await Task.WhenAll(balance, offer);

        var cost = AiPreflight.PricePerGeneration(await offer);
        var known = (await offer).Success ? (await offer).Value : null;
        var failure = AiPreflight.Check(await balance, await offer, 1);
        return (failure is { } motivo ? ServicioDeCuenta.AiReason(motivo) : null, cost, known);
    }

    /// <summary>Añade al texto las pruebas gratis que queden o, si no hay, el precio por generación.</summary>
    private static string WithPrice(string text, string priceKey, int? price, AiPrice? offer)
    {
        if (offer != null && offer.FreeTrialsRemaining > 0)
            return text + " " + Textos.T("Cap_Ia_PruebasGratis", offer.FreeTrialsRemaining, offer.FreeTrials);
        return price is { } porGeneracion ? text + " " + Textos.T(priceKey, porGeneracion) : text;
    }

    /// <summary>Pinta una línea de requisito: bien, mal o aún sin saber.</summary>
    private static void PintarLinea(MaterialIcon icono, System.Windows.Controls.TextBlock texto, string mensaje, bool? bien)
    {
        icono.Kind = bien == true ? MaterialIconKind.CheckCircleOutline
            : bien == false ? MaterialIconKind.AlertOutline
            : MaterialIconKind.ProgressClock;
        icono.SetResourceReference(
            System.Windows.Controls.Control.ForegroundProperty,
            bien == true ? "PincelExito" : bien == false ? "PincelError" : "PincelAviso");
        texto.Text = mensaje;
    }

    private void Pintar(string mensaje, bool? bien) => PintarLinea(IconoStickers, TextoStickers, mensaje, bien);

    private void AlCambiarMarcoDeGif(object? sender, EventArgs e) =>
        _captura.Gif.ImagenesSuperpuestas = string.IsNullOrWhiteSpace(BarraMarcoGif.Ruta) ? [] : [BarraMarcoGif.Ruta];

    private void AlCambiarMarcoDeBoomerang(object? sender, EventArgs e) =>
        _captura.Boomerang.ImagenesSuperpuestas = string.IsNullOrWhiteSpace(BarraMarcoBoomerang.Ruta) ? [] : [BarraMarcoBoomerang.Ruta];

    private void AlCambiarMarcoDeVideo(object? sender, EventArgs e) =>
        _captura.Video.ImagenesSuperpuestas = string.IsNullOrWhiteSpace(BarraMarcoVideo.Ruta) ? [] : [BarraMarcoVideo.Ruta];
}
