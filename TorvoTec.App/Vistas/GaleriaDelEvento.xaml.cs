using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TorvoTec.App.Cabina;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.App.VistaModelo;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Media.Stickers;
using TorvoTec.Printing;
using TorvoTec.Storage;

namespace TorvoTec.App.Vistas;

/// <summary>
/// La galería de los clips de un evento.
///
/// ## Qué se puede hacer
///
/// Ver los clips en miniatura, marcar los que se quieran, reimprimirlos,
/// exportarlos a un zip o borrarlos.
///
/// Es un panel de superposición: se cierra con Escape, con su botón o pulsando
/// fuera de la tarjeta.
/// </summary>
public partial class GaleriaDelEvento : UserControl
{
    private readonly Evento _evento;
    /// <summary>
    /// Keeps AlImprimir from running twice at once and keeps BotonImprimir disabled while the loop
    /// sends.
    /// </summary>
    private bool _reprinting;
    /// <summary>
    /// Set while a deletion runs. Repintar then leaves the cards alone, and AlBorrarMarcadas
    /// ignores further clicks.
    /// </summary>
    private bool _borrando;

    /// <summary>Los pasos de la guía de esta vista.</summary>
    public IReadOnlyList<PasoDeGuia> PasosDeLaGuia() =>
    [
        new PasoDeGuia(Rejilla, Textos.T("GuiaGal_Rejilla_Titulo"), Textos.T("GuiaGal_Rejilla_Texto")),
        new PasoDeGuia(BotonImprimir, Textos.T("GuiaGal_Imprimir_Titulo"), Textos.T("GuiaGal_Imprimir_Texto")),
        new PasoDeGuia(BotonExportar, Textos.T("GuiaGal_Exportar_Titulo"), Textos.T("GuiaGal_Exportar_Texto")),
        new PasoDeGuia(BotonBorrar, Textos.T("GuiaGal_Borrar_Titulo"), Textos.T("GuiaGal_Borrar_Texto")),
    ];

    /// <summary>Se ha cerrado la galería.</summary>
    public event Action? Cerrado;

    /// <summary>
    /// Hubo cambios en el disco (sesiones borradas u hojas reimpresas): el que
    /// abrió la galería vuelve a leer la ficha. La apertura y el cierre no
    /// disparan nada.
    /// </summary>
    public event Action? Cambiado;

    public GaleriaDelEvento(Evento evento)
    {
        InitializeComponent();
        _evento = evento;

        Titulo.Text = Textos.T("Vis_GaleriaDe", evento.Nombre);

        // Las sesiones se leen del disco, de la carpeta de datos del evento, las
        // más recientes primero.
        IReadOnlyList<Sesion> sesiones = evento.CarpetaDeDatos is { } carpeta && Directory.Exists(carpeta)
            ? new RepositorioDeSesiones(carpeta).Listar().OrderByDescending(s => s.Inicio).ToList()
            : [];

        // El modo de cada sesión se ajusta con lo que hay en disco: una hoja de
        // pegatinas o de caricatura guardada.
        if (evento.CarpetaDeDatos is { } carpetaDatos)
        {
            var estructura = new EstructuraDeCarpetas(carpetaDatos);
            // The mode is adjusted only on these in-memory sessions, from whether a sticker folder
            // or a caricature sheet exists for each id. Nothing is written back here.
            foreach (var s in sesiones)
                s.Modo = ReprintRules.ActualMode(s.Modo,
                    Directory.Exists(AccionesDeCabina.StickerSheetFolder(estructura, s.Id)),
                    File.Exists(AccionesDeCabina.CaricatureSheet(estructura, s.Id)));
        }

        // Zero uses the plural text, like any count other than one.
        Subtitulo.Text = sesiones.Count == 1
            ? Textos.T("Vis_UnaSesion")
            : Textos.T("Vis_VariasSesiones", sesiones.Count);

        foreach (var sesion in sesiones)
            Rejilla.Children.Add(CrearFicha(sesion));

        Vacia.Visibility = sesiones.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        ActualizarMarcadas();
        Loaded += (_, _) => Focus();
        Textos.AlCambiarElIdioma(this, Repintar);
    }

    private void Repintar()
    {
        Titulo.Text = Textos.T("Vis_GaleriaDe", _evento.Nombre);
        Subtitulo.Text = _fichas.Count == 1
            ? Textos.T("Vis_UnaSesion")
            : Textos.T("Vis_VariasSesiones", _fichas.Count);

        // Cambiar el idioma rehace las fichas con los textos nuevos: las
        // selecciones se conservan.
        if (!_borrando)
        {
            // Marks are remembered by session id because the rebuilt cards are new controls. While
            // a deletion runs, none of this rebuild happens; only the titles and the marked count
            // are refreshed.
            var marcadasAntes = Marcadas().Select(s => s.Id).ToHashSet();
            var sesiones = _fichas.Select(f => f.Sesion).ToList();
            _fichas.Clear();
            Rejilla.Children.Clear();
            foreach (var sesion in sesiones)
            {
                Rejilla.Children.Add(CrearFicha(sesion));
                // CrearFicha has just appended this session's card to _fichas, so [^1] is that
                // card.
                if (marcadasAntes.Contains(sesion.Id))
                    _fichas[^1].Marca.IsChecked = true;
            }
        }
        ActualizarMarcadas();
    }

    // Cada ficha conoce su sesión y su marca: así marcar/desmarcar/borrar trabaja
    // con la ficha de verdad y no con la posición que tenía al pintarse.
    private readonly List<(Sesion Sesion, ToggleButton Marca, UIElement Elemento)> _fichas = [];

    private UIElement CrearFicha(Sesion sesion)
    {
        // La miniatura, si existe; si no, se cae al original o al jpg o gif de
        // un animado.
        var carpetaDeDatos = new EstructuraDeCarpetas(_evento.CarpetaDeDatos);
        // The first non-blank path that exists wins: the thumbnail, then the flat print, then a
        // jpg and a gif beside the animation. With none, Convert receives null.
        var miniatura = new[]
        {
            carpetaDeDatos.RutaMiniatura(sesion.Id),
            sesion.RutaImpresion1x,
            sesion.RutaAnimacion is { } animacion ? Path.ChangeExtension(animacion, ".jpg") : null,
            sesion.RutaAnimacion is { } gif ? Path.ChangeExtension(gif, ".gif") : null,
        }.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r) && File.Exists(r));

        var imagen = new Image
        {
            Source = new RutaAImagen().Convert(miniatura, typeof(ImageSource), null,
                System.Globalization.CultureInfo.CurrentCulture) as ImageSource,
            Stretch = Stretch.Uniform,
        };

        // La marca de seleccionada, en la esquina.
        var marca = new ToggleButton
        {
            Width = 26, Height = 26,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8),
            ToolTip = Textos.T("Ui_Marcar"),
            Template = CrearPlantillaDeMarca(),
        };
        marca.Click += (_, _) => ActualizarMarcadas();

        // Los datos bajo el clip: hora y modo; si se imprime, también fotos,
        // hojas y papel.
        var datos = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        datos.Children.Add(new TextBlock
        {
            Text = Textos.DiaYHora(sesion.Inicio.LocalDateTime),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
        });
        datos.Children.Add(new TextBlock
        {
            Text = !ReprintRules.ByPhotoPrinter(sesion.Modo) && !ReprintRules.ByStickerPrinter(sesion.Modo)
                ? Textos.ModeName(sesion.Modo)
                : Textos.T("Vis_ResumenDeSesion",
                    Textos.ModeName(sesion.Modo), sesion.NumeroDeFotos, sesion.HojasImpresas,
                    sesion.HojasImpresas == 1 ? Textos.T("Vis_Hoja") : Textos.T("Vis_Hojas"))
              + (sesion.Papel is { } p ? " · " + FormatosDePapel.Etiqueta(p) : ""),
            Style = (Style)FindResource("TextoPequeno"),
        });

        var pie = new Grid();
        pie.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        pie.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        pie.Children.Add(new Border
        {
            Background = (Brush)FindResource("PincelVistaDeCamara"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            Child = imagen,
        });
        pie.Children.Add(marca);
        Grid.SetRow(datos, 1);
        pie.Children.Add(datos);

        // Toda la ficha es la zona de pulsar: así se ve qué es y no hay que
        // acertar con el recuadrito de la esquina.
        //
        // Clic simple marca; dos clics abren el clip en la visualización de
        // Windows.
        var ficha = new Border
        {
            Height = 260,
            Padding = new Thickness(10),
            CornerRadius = (CornerRadius)FindResource("RadioDeControl"),
            Background = (Brush)FindResource("PincelFondo"),
            BorderBrush = (Brush)FindResource("PincelBorde"),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Child = pie,
            ToolTip = Textos.T("Vis_AyudaMarcarAbrir"),
        };
        ficha.MouseLeftButtonUp += (_, e) =>
        {
            // El clic en el recuadrito ya marca él solo: no se puede contar dos
            // veces (pulsar la X volvería a dejarla igual).
            if (e.OriginalSource is DependencyObject origen && EsDentro(origen, marca)) return;
            marca.IsChecked = !(marca.IsChecked ?? false);
            ActualizarMarcadas();
        };
        ficha.MouseLeftButtonDown += (_, e) =>
        {
            // Both releases of a double click also reach MouseLeftButtonUp, so the mark flips
            // twice and ends as it was.
            if (e.ClickCount != 2) return;
            // The flat print is preferred. An animation opens only when no flat print is on disk.
            var fichero = sesion.RutaImpresion1x is { } plana && File.Exists(plana)
                ? plana
                : sesion.RutaAnimacion is { } animado && File.Exists(animado) ? animado : null;
            if (fichero != null)
                AbrirEnWindows.Abrir(fichero);
        };

        // Every card registers itself here, so callers must not add it to _fichas again.
        _fichas.Add((sesion, marca, ficha));
        return ficha;
    }

    /// <summary>
    /// ¿Está este elemento dentro de otro? Se sube de padre en padre con
    /// `TreeWalk.Parent` hasta dar con el contenedor o acabar el árbol.
    /// </summary>
    private static bool EsDentro(DependencyObject elemento, DependencyObject contenedor)
    {
        for (var actual = elemento; actual is not null; actual = TreeWalk.Parent(actual))
            if (ReferenceEquals(actual, contenedor)) return true;
        return false;
    }

    /// <summary>
    /// El recuadrito de marcar: un círculo que, marcado, toma el color de
    /// acento y enseña una marca dentro.
    /// </summary>
    private ControlTemplate CrearPlantillaDeMarca()
    {
        var plantilla = new ControlTemplate(typeof(ToggleButton));

        var circulo = new FrameworkElementFactory(typeof(Border), "circulo");
        // A radius of 13 on the 26×26 button makes the border a circle.
        circulo.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
        circulo.SetValue(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(0x99, 0x1E, 0x20, 0x21)));
        // Brushes taken with FindResource are fixed when the template is built; they are not
        // tracked as dynamic resources.
        circulo.SetValue(Border.BorderBrushProperty, FindResource("PincelBorde"));
        circulo.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));

        var marca = new FrameworkElementFactory(typeof(Material.Icons.WPF.MaterialIcon), "icono");
        marca.SetValue(Material.Icons.WPF.MaterialIcon.KindProperty,
            Material.Icons.MaterialIconKind.Check);
        marca.SetValue(FrameworkElement.WidthProperty, 14.0);
        marca.SetValue(FrameworkElement.HeightProperty, 14.0);
        marca.SetValue(Control.ForegroundProperty, Brushes.White);
        marca.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        circulo.AppendChild(marca);

        plantilla.VisualTree = circulo;

        var activo = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        // The setters reach into the template by the names given to the factories, "circulo" and
        // "icono".
        activo.Setters.Add(new Setter(Border.BackgroundProperty,
            FindResource("PincelAcento"), "circulo"));
        activo.Setters.Add(new Setter(Border.BorderBrushProperty,
            FindResource("PincelAcento"), "circulo"));
        activo.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "icono"));
        plantilla.Triggers.Add(activo);

        return plantilla;
    }

    private IReadOnlyList<Sesion> Marcadas() =>
        _fichas.Where(f => f.Marca.IsChecked == true).Select(f => f.Sesion).ToList();

    private void ActualizarMarcadas()
    {
        var n = Marcadas().Count;
        TextoMarcadas.Text = n switch
        {
            0 => "",
            1 => Textos.T("Vis_UnaMarcada"),
            _ => Textos.T("Vis_VariasMarcadas", n),
        };
        // Export and delete need at least one mark. Printing follows its own rules in
        // ShowWhyNoReprint.
        BotonExportar.IsEnabled = n > 0;
        BotonBorrar.IsEnabled = n > 0;

        ShowWhyNoReprint();
    }

    /// <summary>
    /// Se reimprime en las impresoras del evento o en la de pegatinas. Si lo
    /// marcado no se puede reimprimir, imprimir no se ofrece y se dice por qué.
    /// </summary>
    private void ShowWhyNoReprint()
    {
        var motivo = ReprintRules.Check(
            Marcadas().Select(s => s.Modo).ToList(),
            RepartoDeImpresion.HayImpresora(_evento.Impresion),
            AyudanteDeStickers.Disponible);

        // Printing also stays off while a reprint is running, even if the marked set would allow
        // it.
        BotonImprimir.IsEnabled = motivo == ReprintBlock.None && !_reprinting;

        TextoMotivoNoReimprime.Text = motivo switch
        {
            ReprintBlock.NothingMarked => Textos.T("Vis_Reimprimir_Marca"),
            ReprintBlock.NothingPrintable => Textos.T("Vis_Reimprimir_NadaQueImprimir"),
            ReprintBlock.NoPrinter => Textos.T("Vis_Reimprimir_SinImpresora"),
            ReprintBlock.NoStickerPrinter => Textos.T("Vis_Reimprimir_SinPixcut"),
            _ => string.Empty,
        };

        // With an empty gallery, no reason is shown.
        MotivoNoReimprime.Visibility = motivo != ReprintBlock.None && _fichas.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void AlMarcarTodas(object sender, RoutedEventArgs e)
    {
        foreach (var ficha in _fichas) ficha.Marca.IsChecked = true;
        ActualizarMarcadas();
    }

    private void AlDesmarcar(object sender, RoutedEventArgs e)
    {
        foreach (var ficha in _fichas) ficha.Marca.IsChecked = false;
        ActualizarMarcadas();
    }

    /// <summary>
    /// Borra las sesiones marcadas, del disco y de la lista.
    ///
    /// Para algo que no se puede deshacer, sólo después de confirmarlo, con el
    /// número de sesiones que van a desaparecer. El borrado va en una tarea y,
    /// al terminar, se avisa con `Cambiado`.
    /// </summary>
    private async void AlBorrarMarcadas(object sender, RoutedEventArgs e)
    {
        if (_borrando) return;
        var marcadas = Marcadas();
        if (marcadas.Count == 0) return;

        var pregunta = marcadas.Count == 1
            ? Textos.T("Vis_PreguntaBorrarUnaMarcada")
            : Textos.T("Vis_PreguntaBorrarVariasMarcadas", marcadas.Count);

        if (!await DialogoTexto.ConfirmarAsync(this, Textos.T("Vis_BorrarMarcadas"), pregunta, Textos.T("Ui_Eliminar"), null, peligro: true))
            return;

        _borrando = true;
        BotonBorrar.IsEnabled = false;
        // The select-all and clear buttons are disabled so the marked set is not changed in bulk
        // while the task runs.
        BotonMarcarTodas.IsEnabled = false;
        BotonDesmarcar.IsEnabled = false;

        var ids = marcadas.Select(s => s.Id).ToList();
        // Deletion runs off the UI thread. The result is the number of sessions removed, and zero
        // leaves the list untouched.
        var borradas = await Task.Run(() => RepositorioDeEventos.BorrarSesiones(_evento, ids));

        if (borradas == 0)
        {
            // No se borró nada: no se toca la lista.
            TextoEstado.Text = Textos.T("Vis_NoSePudoBorrar");
            _borrando = false;
            BotonMarcarTodas.IsEnabled = true;
            BotonDesmarcar.IsEnabled = true;
            ActualizarMarcadas();
            return;
        }

        // Cards are matched by Sesion reference against the list taken before the await.
        foreach (var ficha in _fichas.Where(f => marcadas.Contains(f.Sesion)).ToList())
        {
            Rejilla.Children.Remove(ficha.Elemento);
            _fichas.Remove(ficha);
        }

        var quedan = _fichas.Count;
        Subtitulo.Text = quedan == 1
            ? Textos.T("Vis_UnaSesion")
            : Textos.T("Vis_VariasSesiones", quedan);
        Vacia.Visibility = quedan == 0 ? Visibility.Visible : Visibility.Collapsed;

        TextoEstado.Text = marcadas.Count == 1
            ? Textos.T("Vis_UnaSesionBorrada")
            : Textos.T("Vis_VariasSesionesBorradas", marcadas.Count);
        // Raised before the buttons come back, and only when something was actually removed.
        Cambiado?.Invoke();

        _borrando = false;
        BotonMarcarTodas.IsEnabled = true;
        BotonDesmarcar.IsEnabled = true;
        ActualizarMarcadas();
    }

    private string NombresDeLasImpresoras()
    {
        // A DnpWcm printer is named from its DnpWcm settings. A missing name gives an empty
        // string.
        static string Nombre(Impresora i) =>
            (i.Tipo == TipoDeImpresora.DnpWcm ? i.DnpWcm.Nombre : i.Nombre) ?? string.Empty;

        var impresion = _evento.Impresion;
        // Both names appear only when the print split uses the secondary printer.
        return RepartoDeImpresion.UsaLaSecundaria(impresion)
            ? $"{Nombre(impresion.Principal)} / {Nombre(impresion.Secundaria)}"
            : Nombre(impresion.Principal);
    }

    private async void AlImprimir(object sender, RoutedEventArgs e)
    {
        // Cada sesión se reimprime con el formato que le toca según su papel;
        // la plantilla activa del evento es la de reserva.
        var plantillas = new RepositorioDePlantillas(App.CarpetaDeDatosEnUso);
        var delEvento = plantillas.Buscar(_evento.PlantillaActiva);
        // Each session gets the template for its paper, with the event's active template passed as
        // the fallback.
        Plantilla? Formato(Sesion s) => FormatosDePapel.ParaReimprimir(s, plantillas.Buscar, delEvento);

        int bien = 0, mal = 0, stickers = 0;
        string? ultimoError = null;

        var todas = Marcadas();
        var sesiones = todas.Where(s => ReprintRules.ByPhotoPrinter(s.Modo) || ReprintRules.ByStickerPrinter(s.Modo)).ToList();

        // The warning about clips that cannot print is given even when the method returns right
        // after.
        var descartadas = todas.Count - sesiones.Count;
        if (descartadas > 0)
            Alertas.Aviso(Textos.T("Vis_ClipsNoSeImprimen", descartadas), titulo: null);

        // A click while a reprint is running ends here, after the warning.
        if (sesiones.Count == 0 || _reprinting) return;

        _reprinting = true;
        BotonImprimir.IsEnabled = false;
        TextoEstado.Text = Textos.T("Vis_EnviandoALaImpresora");

        foreach (var sesion in sesiones)
        {
            ResultadoDeEnvio resultado;
            // For stickers and caricatures, an event without a data folder counts each session as
            // failed, with no error text.
            if (ReprintRules.ByStickerPrinter(sesion.Modo))
            {
                // Una hoja de pegatinas va a la impresora de pegatinas, no a las
                // del evento.
                if (_evento.CarpetaDeDatos is null) { mal++; continue; }

                resultado = await AccionesDeCabina.ReprintStickerSheetAsync(
                    AccionesDeCabina.StickerSheetFolder(new EstructuraDeCarpetas(_evento.CarpetaDeDatos), sesion.Id));
                if (resultado.Correcto) stickers++;
            }
            else if (sesion.Modo == ModoCaptura.Caricatura)
            {
                // La caricatura la reparte `AccionesDeCabina.ReprintCaricatureAsync`.
                if (_evento.CarpetaDeDatos is null) { mal++; continue; }

                resultado = await AccionesDeCabina.ReprintCaricatureAsync(_evento, new EstructuraDeCarpetas(_evento.CarpetaDeDatos), sesion.Id, sesion.RutaImpresion1x);
            }
            else
            {
                // The 1× copy is preferred. The 2× path is still passed on to ImprimirSesionAsync.
                var fichero = new[] { sesion.RutaImpresion1x, sesion.RutaImpresion2x }
                        .FirstOrDefault(r => r is not null && File.Exists(r));
                if (fichero is null) { mal++; continue; }

                // Se imprime la primera copia que exista, la 1× o la 2×, con el
                // formato de la sesión.
                resultado = await ImpresionDirecta.ImprimirSesionAsync(_evento, Formato(sesion), fichero, sesion.RutaImpresion2x);
            }

            if (resultado.Correcto)
            {
                bien++;
                // Lo reimpreso se suma a las hojas de la sesión.
                var carpeta = _evento.CarpetaDeDatos;
                // A sheet is added only after a successful send, and only when the event has a
                // data folder.
                if (carpeta is not null)
                    new RepositorioDeSesiones(carpeta, new RegistroDeActividad(App.CarpetaDeDatosEnUso))
                        .SumarHojas(sesion.Id);
            }
            else { mal++; ultimoError = resultado.Error; }
        }

        _reprinting = false;
        // If every success was a sticker, the text says "PixCut"; this includes 0 of 0. If some
        // were stickers, it names both; if none were, only the event printers. For example, 3 sent
        // with 1 sticker gives the printer names plus " / PixCut".
        var donde = stickers == bien ? "PixCut" : stickers > 0 ? NombresDeLasImpresoras() + " / PixCut" : NombresDeLasImpresoras();
        TextoEstado.Text = mal == 0
            ? Textos.T("Vis_EnviadasHojas", bien, donde)
            : Textos.T("Vis_EnviadasConFallos", bien, mal, ultimoError);

        ActualizarMarcadas();
        // Only a successful reprint changes the disk, so only then is the owner told.
        if (bien > 0)
            Cambiado?.Invoke();
    }

    /// <summary>
    /// Exporta los clips marcados a un zip para compartir. El destino lo
    /// pregunta el diálogo de guardar. El zip se escribe en una tarea, con los
    /// ficheros de cada sesión en una carpeta con su identificador.
    /// </summary>
    private async void AlExportar(object sender, RoutedEventArgs e)
    {
        var dialogo = new SaveFileDialog
        {
            Title = Textos.T("Vis_ExportarFotos"),
            FileName = RepositorioDeEventos.NombreDeCarpetaSeguro(_evento.Nombre) + "-fotos.zip",
            Filter = Textos.T("Vis_FiltroZip"),
        };
        if (dialogo.ShowDialog(Window.GetWindow(this)) != true) return;
        var destino = dialogo.FileName;

        // The marked sessions are copied before the task, so marks changed during the export do
        // not affect it.
        var marcadas = Marcadas().ToList();
        BotonExportar.IsEnabled = false;

        try
        {
            var numero = await Task.Run(() =>
            {
                // Abrir en modo de crear no sustituye un zip que ya exista: el
                // diálogo ya preguntó si se sobrescribe.
                if (File.Exists(destino)) File.Delete(destino);

                using var zip = ZipFile.Open(destino, ZipArchiveMode.Create);
                var n = 0;
                foreach (var sesion in marcadas)
                {
                    // Distinct keeps a path that is both the print and an original from being
                    // added twice.
                    var ficheros = new[] { sesion.RutaImpresion1x, sesion.RutaAnimacion }
                        .Concat(sesion.Originales)
                        .Where(r => !string.IsNullOrWhiteSpace(r) && File.Exists(r))
                        .Distinct();

                    foreach (var fichero in ficheros)
                    {
                        // Los clips ya vienen comprimidos: se guardan sin
                        // comprimir otra vez.
                        zip.CreateEntryFromFile(fichero, sesion.Id + "/" + Path.GetFileName(fichero), CompressionLevel.NoCompression);
                        n++;
                    }
                }
                return n;
            });

            TextoEstado.Text = Textos.T("Vis_ExportadosFicheros", numero, Path.GetFileName(destino));
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // Only file and access errors are reported in the status. Any other exception is not
            // caught here.
            TextoEstado.Text = Textos.T("Vis_NoSePudoExportar", exc.Message);
        }
        finally
        {
            BotonExportar.IsEnabled = true;
            // Re-applies the rule that export needs a mark, after the unconditional enable above.
            ActualizarMarcadas();
        }
    }

    private void AlAbrirCarpeta(object sender, RoutedEventArgs e)
    {
        if (_evento.CarpetaDeDatos is not { } carpeta || !Directory.Exists(carpeta)) return;
        // Internal files are hidden first, so the opened folder shows only the clips.
        new EstructuraDeCarpetas(carpeta).OcultarFicherosInternos();
        AbrirEnWindows.Abrir(carpeta);
    }

    private void AlCerrar(object sender, RoutedEventArgs e) => Cerrado?.Invoke();

    private void AlPulsarFuera(object sender, MouseButtonEventArgs e) => Cerrado?.Invoke();

    private void AlPulsarTarjeta(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void AlPulsarTecla(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Cerrado?.Invoke();
    }
}
