using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Cuenta.AiPhoto;

namespace TorvoTec.App.Vistas;

/// <summary>
/// Los estilos de la Foto IA del evento: uno fijo, o varios para que el invitado elija (hasta
/// <see cref="AiEffect.MaxGuestStyles"/>). El catálogo (estilos, combinaciones y fondos) lo da la cuenta;
/// los estilos propios (un nombre y su descripción) son del evento en la nube, que se crea al guardar el primero.
/// </summary>
public sealed class AiEffectPage : UserControl
{
    /// <summary>La página con el creador de estilos abierto, para que Escape lo cierre.</summary>
    private static AiEffectPage? _conElCreadorAbierto;

    private readonly Evento _evento;
    private readonly AiEffect _efecto;
    private readonly StackPanel _creador;
    private readonly TextBox _nombreDelEstilo = new() { MaxLength = 40 };
    private readonly TextBox _descripcionDelEstilo = new() { MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
    private readonly CheckBox _invitadoElige;
    private readonly TextBlock _estado;
    private readonly WrapPanel _estilos = new();
    /// <summary>
    /// Cards appear in this list's order: account styles, combos, backgrounds, then the event's own
    /// styles. A style saved here is appended at the end without reloading.
    /// </summary>
    private List<(AiStyleChoice Estilo, string? Miniatura)> _catalogo = [];

    /// <summary>Pide guardar el evento tras cambiar el estilo.</summary>
    public event Action? SaveRequested;

    public AiEffectPage(Evento evento)
    {
        _evento = evento;
        _efecto = evento.Efectos.AiEffect;
        _invitadoElige = new CheckBox
        {
            Content = Textos.T("Ia_InvitadoElige", AiEffect.MaxGuestStyles),
            IsChecked = _efecto.GuestPicks,
            Margin = new Thickness(0, 8, 0, 8),
        };
        _invitadoElige.Click += (_, _) =>
        {
            _efecto.GuestPicks = _invitadoElige.IsChecked == true;
            Cambiado();
        };
        _estado = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        _estado.SetResourceReference(TextBlock.ForegroundProperty, "PincelTextoTenue");

        var titulo = new TextBlock { Text = Textos.T("Ia_Estilos") };
        titulo.SetResourceReference(StyleProperty, "RotuloDeCampo");
        var nuevo = new Button { Content = Textos.T("Ia_EstiloPropio"), HorizontalAlignment = HorizontalAlignment.Left };
        nuevo.SetResourceReference(StyleProperty, "BotonSecundario");
        nuevo.Click += (_, _) => AbrirElCreador(true);
        var guardar = new Button { Content = Textos.T("Pla_Guardar"), Margin = new Thickness(0, 8, 8, 0) };
        guardar.SetResourceReference(StyleProperty, "BotonPrimario");
        guardar.Click += async (_, _) => await GuardarElEstiloPropioAsync();
        var cancelar = new Button { Content = Textos.T("Ui_Cancelar"), Margin = new Thickness(0, 8, 0, 0) };
        cancelar.SetResourceReference(StyleProperty, "BotonSecundario");
        cancelar.Click += (_, _) => AbrirElCreador(false);
        _creador = new StackPanel
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                new TextBlock { Text = Textos.T("Ia_NombreDelEstilo") }, _nombreDelEstilo,
                new TextBlock { Text = Textos.T("Ia_DescripcionDelEstilo"), Margin = new Thickness(0, 8, 0, 0) }, _descripcionDelEstilo,
                new StackPanel { Orientation = Orientation.Horizontal, Children = { guardar, cancelar } },
            },
        };
        Content = new StackPanel { Children = { titulo, _invitadoElige, _estado, _estilos, nuevo, _creador } };
        // Closing on unload also clears the static page reference if it points here, so Escape
        // never acts on a page that is gone.
        Unloaded += (_, _) => AbrirElCreador(false);
        Loaded += async (_, _) => await CargarAsync();
    }

    private static string Idioma => AiPresetNames.LanguageCode(CultureInfo.CurrentUICulture);

    /// <summary>Lee el catálogo de la cuenta: sin sesión o sin red, se dice y queda el estilo guardado.</summary>
    private async Task CargarAsync()
    {
        _estado.Text = Textos.T("Ia_Cargando");
        if (!App.Cuenta.EstaIniciada)
        {
            Pintar(Textos.T("Cap_Ia_RequisitoSinSesion"));
            return;
        }
        // All four requests start before any await, so they run at the same time. After WhenAll,
        // the later awaits return results that are already there.
        var estilos = App.Cuenta.GetAiStylesAsync(Idioma);
        var combos = App.Cuenta.GetAiCombosAsync(Idioma);
        var fondos = App.Cuenta.GetAiPresetsAsync("background", Idioma);
        // Without a cloud event there can be no own styles yet, so an empty successful result is
        // used instead of a request.
        var propios = _evento.CloudEventId is { } nube
            ? App.Cuenta.GetAiCustomStylesAsync(nube)
            : Task.FromResult(AiResult<IReadOnlyList<AiCustomStyle>>.Ok([]));
        await Task.WhenAll(estilos, combos, fondos, propios);
        // A source whose Value is null adds nothing. Refs carry the source's prefix, except plain
        // styles. A combo passes its theme and finish as two preset ids. Own styles carry no
        // presets and no thumbnail.
        _catalogo =
        [
            .. ((await estilos).Value ?? []).Select(p => (Eleccion(p.Id, p.Name, [p.Id]), (string?)p.ThumbnailUrl)),
            .. ((await combos).Value ?? []).Select(c => (Eleccion(AiEffect.ComboPrefix + c.Id, c.Name, [c.ThemeId, c.FinishId]), (string?)c.ThumbnailUrl)),
            .. ((await fondos).Value ?? []).Select(f => (Eleccion(AiEffect.BackgroundPrefix + f.Id, f.Name, [f.Id]), (string?)f.ThumbnailUrl)),
            .. ((await propios).Value ?? []).Select(p => (Eleccion(AiEffect.CustomPrefix + p.Id, p.Name, []), (string?)null)),
        ];
        // Only the three account catalogs report a reason, and the first one found wins. It is
        // shown only when the whole catalog came back empty; with any cards loaded, the current
        // choice is shown instead.
        var fallo = new[] { (await estilos).Reason, (await combos).Reason, (await fondos).Reason }.FirstOrDefault(r => r is not null);
        Pintar(_catalogo.Count == 0 ? fallo ?? Textos.T("Ia_SinEstilos") : null);
    }

    private static AiStyleChoice Eleccion(string referencia, string nombre, List<string> presets) =>
        new() { Ref = referencia, Name = nombre, PresetIds = presets };

    /// <summary>
    /// In guest mode a style counts as chosen if it is in the guest list. Otherwise it must match
    /// the single StyleRef.
    /// </summary>
    private bool Elegido(AiStyleChoice estilo) => _efecto.GuestPicks
        ? _efecto.GuestStyles.Any(c => c.Ref == estilo.Ref)
        : _efecto.StyleRef == estilo.Ref;

    private void Pintar(string? aviso = null)
    {
        var elegido = _efecto.GuestPicks
            ? string.Join(", ", _efecto.GuestStyles.Select(c => c.DisplayName(Idioma)))
            : _efecto.StyleName;
        // A notice replaces the summary of the choice. With nothing chosen, the "none chosen" text
        // appears.
        _estado.Text = aviso ?? (string.IsNullOrEmpty(elegido) ? Textos.T("Ia_SinElegir") : Textos.T("Ia_Elegido", elegido));
        _estilos.Children.Clear();
        foreach (var (estilo, miniatura) in _catalogo)
            _estilos.Children.Add(Tarjeta(estilo, miniatura));
    }

    private Border Tarjeta(AiStyleChoice estilo, string? miniatura)
    {
        var contenido = new StackPanel();
        // A null or relative thumbnail fails TryCreate, so the card shows only its name, as own
        // styles always do.
        if (Uri.TryCreate(miniatura, UriKind.Absolute, out var uri))
            contenido.Children.Add(new Image { Source = new BitmapImage(uri), Height = 96, Stretch = System.Windows.Media.Stretch.UniformToFill });
        contenido.Children.Add(new TextBlock { Text = estilo.DisplayName(Idioma), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

        var tarjeta = new Border
        {
            Width = 120,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(8),
            BorderThickness = new Thickness(Elegido(estilo) ? 2 : 1),
            Cursor = Cursors.Hand,
            Child = contenido,
        };
        tarjeta.SetResourceReference(Border.CornerRadiusProperty, "RadioDeIcono");
        tarjeta.SetResourceReference(Border.BackgroundProperty, "PincelFondo");
        tarjeta.SetResourceReference(Border.BorderBrushProperty, Elegido(estilo) ? "PincelAcento" : "PincelBorde");
        tarjeta.MouseLeftButtonUp += (_, _) =>
        {
            // Guest mode toggles membership. In single mode, clicking the chosen card clears it; a
            // card with a CustomStyleId goes through PickCustom, and the rest go through PickStyle
            // with their preset ids.
            if (_efecto.GuestPicks) _efecto.ToggleGuestStyle(estilo);
            else if (_efecto.StyleRef == estilo.Ref) _efecto.ClearStyle();
            else if (estilo.CustomStyleId is { } propio) _efecto.PickCustom(propio, estilo.Name);
            else _efecto.PickStyle(estilo.Ref, estilo.Name, estilo.PresetIds);
            Cambiado();
        };
        return tarjeta;
    }

    /// <summary>Escape cierra el creador de estilos si hay uno abierto; dice si lo había.</summary>
    public static bool CloseOpenCreator()
    {
        // Returning false lets the caller give Escape its usual meaning when no creator is open.
        if (_conElCreadorAbierto is not { } pagina) return false;
        pagina.AbrirElCreador(false);
        return true;
    }

    private void AbrirElCreador(bool abrir)
    {
        _creador.Visibility = abrir ? Visibility.Visible : Visibility.Collapsed;
        // The reference is cleared only if it still names this page, so closing one page does not
        // forget another page whose creator is open.
        if (abrir) _conElCreadorAbierto = this;
        else if (_conElCreadorAbierto == this) _conElCreadorAbierto = null;
        if (abrir) _nombreDelEstilo.Focus();
    }

    /// <summary>Guarda el estilo propio en el evento de la nube (creándolo si aún no lo tiene) y lo elige.</summary>
    private async Task GuardarElEstiloPropioAsync()
    {
        if (!App.Cuenta.EstaIniciada)
        {
            Pintar(Textos.T("Cap_Ia_RequisitoSinSesion"));
            return;
        }
        // The own style is saved against a cloud event id, so the event is created first. If that
        // fails, nothing is saved and the reason is shown.
        if (_evento.CloudEventId is null)
        {
            var creado = await App.Cuenta.CreateCloudEventAsync(_evento.Nombre, ReglasDelEvento.FechaEfectiva(_evento));
            if (!creado.Success)
            {
                Pintar(creado.Reason);
                return;
            }
            _evento.CloudEventId = creado.Value;
        }
        var guardado = await App.Cuenta.SaveAiCustomStyleAsync(null, _evento.CloudEventId.Value, _nombreDelEstilo.Text.Trim(), _descripcionDelEstilo.Text.Trim());
        if (guardado.Value is not { } estilo)
        {
            Pintar(guardado.Reason);
            return;
        }
        var eleccion = Eleccion(AiEffect.CustomPrefix + estilo.Id, estilo.Name, []);
        // Appending to the catalog makes the new card appear on the next Pintar without asking the
        // account again.
        _catalogo.Add((eleccion, null));
        if (_efecto.GuestPicks) _efecto.ToggleGuestStyle(eleccion);
        else _efecto.PickCustom(estilo.Id, estilo.Name);
        _nombreDelEstilo.Clear();
        _descripcionDelEstilo.Clear();
        AbrirElCreador(false);
        // Cambiado both asks for the event to be saved and repaints the cards and the status.
        Cambiado();
    }

    private void Cambiado()
    {
        SaveRequested?.Invoke();
        Pintar();
    }
}
