using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Material.Icons;
using Material.Icons.WPF;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core;
using TorvoTec.Storage;

namespace TorvoTec.App.Vistas;

/// <summary>
/// La página «Acerca de». Tres cosas que el correo no resuelve con claridad: buscar una versión
/// nueva ahora, dónde vive cada cosa, y un copiado de diagnóstico cuando un taller pregunta
/// «qué versión tienes» y tú no sabes.
/// </summary>
public partial class PaginaAcercaDe : UserControl
{
    private const string SitioWeb = "https://www.cabina-de-fotos.example";

    private static readonly string RutaDeLicencias = Path.Combine(AppContext.BaseDirectory, "LICENCIAS.md");

    /// <summary>
    /// Lets Repintar, which also runs on a language change, put "Searching" back on the button if
    /// the language changes mid-search. Otherwise it would reset to the idle label while a search
    /// is still running.
    /// </summary>
    private bool _buscando;

    public PaginaAcercaDe()
    {
        InitializeComponent();

        // Checked once, when the page is built: if LICENCIAS.md is not beside the executable, the
        // button stays hidden for the life of the page.
        BotonLicencias.Visibility = File.Exists(RutaDeLicencias) ? Visibility.Visible : Visibility.Collapsed;

        // The label shows only the first space-separated token of App.Version; the full string
        // goes in the tooltip below. A version with no space is shown whole.
        TextoVersion.Text = NumeroDeVersion;
        PastillaVersion.ToolTip = App.Version;

        // Un criterio: verde el canal fijo, ámbar el de pruebas. La etiqueta se ve de lejos, asi
        // que va pintada igual que su cenefa y su símbolo — una sola lectura en lugar de tres.
        var claveDeColor = EsDePruebas ? "PincelAviso" : "PincelExito";
        IconoCanal.Kind = EsDePruebas ? MaterialIconKind.FlaskOutline : MaterialIconKind.CheckDecagramOutline;
        // These are resource references rather than brushes read once, so a later change to the
        // resource under that key repaints icon, text and border together.
        IconoCanal.SetResourceReference(Control.ForegroundProperty, claveDeColor);
        TextoCanal.SetResourceReference(TextBlock.ForegroundProperty, claveDeColor);
        PastillaCanal.SetResourceReference(Border.BorderBrushProperty, claveDeColor);

        Repintar();
        // Repintar runs once now and again on every language change. That is why it clears both
        // panels before refilling them; without the Clear calls each switch would append a
        // duplicate set of rows.
        Textos.AlCambiarElIdioma(this, Repintar);
    }

    /// <summary>Lo que un taller enseña: el número que va en la etiqueta.</summary>
    private static string NumeroDeVersion => App.Version.Split(' ')[0];

    /// <summary>Una versión con sufijo (p. ej. 0.0.16-Pruebas.1) es una de pruebas.</summary>
    private static bool EsDePruebas => NumeroDeVersion.Contains('-');

    /// <summary>
    /// Los atajos se componen aquí y no en XAML: el idioma se elige en plena marcha y la vista
    /// se repinta sola al cambiarlo (<see cref="Textos.AlCambiarElIdioma"/>).
    /// </summary>
    private void Repintar()
    {
        // Each key looks up two strings, "Atajos_X" and "Atajos_X_Teclas". The keys string is
        // split on " · ", so "Ctrl · S" becomes ["Ctrl", "S"].
        AtajosDeCabina.ItemsSource = ComponerAtajos("Empezar", "Bloquear", "Pin", "Esc");
        AtajosDelDisenador.ItemsSource = ComponerAtajos("Guardar", "Deshacer", "Rehacer", "Copiar", "Duplicar", "Borrar");

        TextoCanal.Text = Textos.T(EsDePruebas ? "Acerca_Canal_Pruebas" : "Acerca_Canal_Estable");

        ListaDeCarpetas.Children.Clear();
        RellenarCarpetas();

        DatosDelEquipo.Children.Clear();
        RellenarDatosDelEquipo();

        TextoBotonBuscar.Text = Textos.T(_buscando ? "Acerca_Buscando" : "Acerca_Buscar_Actualizaciones");
    }

    // -- Archivos ---------------------------------------------------------------------------

    private void RellenarCarpetas()
    {
        // The order of this array is the on-screen order of the folder rows.
        foreach (var (icono, rotulo, ruta) in new (MaterialIconKind, string, string)[]
        {
            (MaterialIconKind.FolderOutline, Textos.T("Vis_RutaPrograma"), AppContext.BaseDirectory),
            (MaterialIconKind.Database, Textos.T("Vis_RutaDatos"), RutasDeDatos.Raiz),
            (MaterialIconKind.CalendarBlankOutline, Textos.T("Ui_Eventos"), App.CarpetaDeDatosEnUso),
            (MaterialIconKind.TextBoxOutline, Textos.T("Vis_RutaRegistros"), RutasDeDatos.Registros),
        })
        {
            ListaDeCarpetas.Children.Add(CrearFilaDeCarpeta(icono, rotulo, ruta));
        }
    }

    /// <summary>
    /// Una carpeta por fila: símbolo, nombre, ruta, y Abrir y Copiar a la derecha.
    /// Copiar no abre nada — es para cuando alguien quiere pegar el sitio en el Explorador.
    /// </summary>
    private UIElement CrearFilaDeCarpeta(MaterialIconKind icono, string rotulo, string ruta)
    {
        var icon = new MaterialIcon
        {
            Kind = icono,
            Width = 22,
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetResourceReference(Control.ForegroundProperty, "PincelMarcaSobreOscuro");

        var sello = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
            Child = icon,
        };
        sello.SetResourceReference(Border.BackgroundProperty, "PincelSuperficieAlta");

        var textos = new StackPanel { Margin = new Thickness(14, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(new TextBlock { Text = rotulo, FontWeight = FontWeights.SemiBold });
        textos.Children.Add(new TextBlock
        {
            Text = ruta,
            FontFamily = new FontFamily("Consolas"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = (double)FindResource("TamanoPequeno"),
            ToolTip = ruta,
            Margin = new Thickness(0, 2, 0, 0),
        });
        ((TextBlock)textos.Children[1]).SetResourceReference(TextBlock.ForegroundProperty, "PincelTextoTenue");

        var botones = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        var abrir = CrearBotonDeFila(MaterialIconKind.FolderOpenOutline, Textos.T("Acerca_Abrir"));
        // Each lambda captures its own row's ruta, so every row's buttons act on that row's
        // folder.
        abrir.Click += (_, _) => AbrirCarpeta(ruta);
        botones.Children.Add(abrir);

        var copiar = CrearBotonDeFila(MaterialIconKind.ContentCopy);
        copiar.ToolTip = Textos.T("Acerca_Copiar_Ruta");
        copiar.Margin = new Thickness(8, 0, 0, 0);
        copiar.Click += (_, _) => Copiar(ruta, Textos.T("Acerca_Ruta_Copiada"));
        botones.Children.Add(copiar);

        // The text sits in a star column between two Auto columns. This gives the path a bounded
        // width, so its ellipsis trimming works and the buttons are never pushed off the row.
        // sello stays in column 0 by default.
        var fila = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(textos, 1);
        Grid.SetColumn(botones, 2);
        fila.Children.Add(sello);
        fila.Children.Add(textos);
        fila.Children.Add(botones);
        return fila;
    }

    /// <summary>Los botones de cada fila son secundarios y pequeños: no pujan con Buscar Actualizaciones.</summary>
    private Button CrearBotonDeFila(MaterialIconKind icono, string? texto = null)
    {
        var contenido = new StackPanel { Orientation = Orientation.Horizontal };
        contenido.Children.Add(new MaterialIcon
        {
            Kind = icono,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, texto is null ? 0 : 8, 0),
        });
        // An icon-only button gets no gap after the icon and narrower padding: 10 on each side
        // instead of 14.
        if (texto is not null)
            contenido.Children.Add(new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });

        var boton = new Button
        {
            Style = (Style)FindResource("BotonSecundario"),
            Content = contenido,
            MinHeight = 36,
            Padding = new Thickness(texto is null ? 10 : 14, 0, texto is null ? 10 : 14, 0),
            Margin = new Thickness(0),
        };
        Controles.Redondeo.SetRadio(boton, new CornerRadius(11));
        return boton;
    }

    private static void AbrirCarpeta(string ruta)
    {
        // A folder that does not exist yet gets a warning here instead of whatever the shell would
        // do with a missing path.
        if (!Directory.Exists(ruta))
        {
            App.MostrarAviso(TipoDeAviso.Aviso, Textos.T("Acerca_Carpeta_No_Existe"));
            return;
        }
        Abrir(ruta);
    }

    /// <summary>Abre un archivo o una carpeta con el programa que el sistema tiene asociado a ella.</summary>
    private static void Abrir(string destino)
    {
        try
        {
            // UseShellExecute = true is needed for a folder or URL to open in its associated
            // program. Without it, Process.Start tries to run the path as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(destino) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only these two exception types are caught and logged; any other exception propagates
            // to the caller.
            RegistroEnDisco.Anotar("app", $"No se pudo abrir «{destino}»: {ex.Message}");
            App.MostrarAviso(TipoDeAviso.Error, Textos.T("Acerca_No_Se_Pudo_Abrir"));
        }
    }

    /// <summary>Copiar al portapapeles no puede fallar la vista: si el portapapeles está ocupado, se dice y se sigue.</summary>
    private static void Copiar(string texto, string aviso)
    {
        try
        {
            System.Windows.Clipboard.SetText(texto);
            App.MostrarAviso(TipoDeAviso.Exito, aviso);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            App.MostrarAviso(TipoDeAviso.Aviso, Textos.T("Acerca_Portapapeles_Ocupado"));
        }
    }

    // -- Este equipo ------------------------------------------------------------------------

    /// <summary>
    /// Los datos del equipo como pares «rótulo: valor», el mismo orden en pantalla y en el
    /// portapapeles para el diagnóstico.
    /// </summary>
    private (string Rotulo, string Valor)[] DatosDeEsteEquipo()
    {
        // Windows 11 reports major version 10 and is told apart only by build number, 22000 and
        // up. Build 22631 shows as "11 (22631)", and 19045 as "10 (19045)".
        var windows = Environment.OSVersion.Version;
        return
        [
            ("Windows", $"{(windows.Build >= 22000 ? "11" : "10")} ({windows.Build})"),
            (".NET", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription),
            (Textos.T("Acerca_Procesador"), System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()),
            // El idioma según la cultura del proceso (el que manda ahora) y, si no se encuentra,
            // según el ajuste (el que manda al arrancar).
            (Textos.T("Acerca_Idioma"),
                Textos.Disponibles.FirstOrDefault(i => i.Codigo == CultureInfo.CurrentUICulture.Name)?.ToString()
                ?? Textos.Disponibles.FirstOrDefault(i => i.Codigo == App.Ajustes.IdiomaDeLaInterfaz)?.ToString()
                ?? App.Ajustes.IdiomaDeLaInterfaz),
        ];
    }

    private void RellenarDatosDelEquipo()
    {
        // Uses the same DatosDeEsteEquipo list as the diagnostic copy, so the screen and the
        // clipboard match line for line.
        foreach (var (rotulo, valor) in DatosDeEsteEquipo())
        {
            // El valor se parte en varias líneas antes que comerse el sitio del rótulo.
            var etiqueta = new TextBlock { Text = rotulo, VerticalAlignment = VerticalAlignment.Top };
            etiqueta.SetResourceReference(TextBlock.ForegroundProperty, "PincelTextoTenue");

            var dato = new TextBlock
            {
                Text = valor,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right,
                ToolTip = valor,
            };

            var fila = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The label column is Auto and the value column is star. A long value wraps inside the
            // remaining width instead of squeezing the label.
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dato.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(dato, 1);
            fila.Children.Add(etiqueta);
            fila.Children.Add(dato);
            DatosDelEquipo.Children.Add(fila);
        }
    }

    /// <summary>Lo que un taller enseña: la versión, el canal y los datos del equipo, para dictárselo a quien lleve el equipo.</summary>
    private void AlCopiarDiagnostico(object sender, RoutedEventArgs e)
    {
        // The first line carries the full App.Version, including anything after the first space
        // that the on-screen label drops. The "?? """ keeps a missing translation from becoming a
        // null line in the join.
        var lineas = new List<string>
        {
            "TorvoTec " + App.Version,
            Textos.T(EsDePruebas ? "Acerca_Canal_Pruebas" : "Acerca_Canal_Estable") ?? "",
        };
        lineas.AddRange(DatosDeEsteEquipo().Select(d => $"{d.Rotulo}: {d.Valor}"));
        Copiar(string.Join(Environment.NewLine, lineas), Textos.T("Acerca_Datos_Copiados"));
    }

    // -- Actualizaciones --------------------------------------------------------------------

    /// <summary>
    /// Busca una versión nueva a petición y dice el desenlace en una línea bajo el botón. Al
    /// terminar, el botón vuelve a Buscar Actualizaciones: una segunda pulsación comprueba de
    /// nuevo, que es lo esperado.
    /// </summary>
    private async void AlBuscarActualizaciones(object sender, RoutedEventArgs e)
    {
        // The button is disabled before the first await, so a second click cannot start a parallel
        // search while this one is pending.
        BotonBuscar.IsEnabled = false;
        // This is set before the text below, so a language change arriving now still repaints the
        // button as "Searching".
        _buscando = true;
        TextoBotonBuscar.Text = Textos.T("Acerca_Buscando");
        IconoBuscar.Kind = MaterialIconKind.Refresh;
        // The previous result is hidden. If the search throws, the line stays hidden because the
        // try block never reaches the point that shows it.
        ResultadoDeLaBusqueda.Visibility = Visibility.Collapsed;

        try
        {
            var (resultado, version) = await Actualizaciones.BuscarAhoraAsync();

            // Any result not listed here, including one added later, falls through to the
            // up-to-date message.
            var (icono, color, mensaje) = resultado switch
            {
                Actualizaciones.ResultadoDeLaBusqueda.Descargada => (MaterialIconKind.CloudDownloadOutline, "PincelInformacion",
                    Textos.T("Acerca_Actualizacion_Lista", version!)),
                Actualizaciones.ResultadoDeLaBusqueda.NoInstalada => (MaterialIconKind.InformationOutline, "PincelTextoTenue",
                    Textos.T("Acerca_No_Instalada")),
                Actualizaciones.ResultadoDeLaBusqueda.SinConexion => (MaterialIconKind.WifiOff, "PincelAviso",
                    Textos.T("Acerca_Sin_Conexion")),
                Actualizaciones.ResultadoDeLaBusqueda.Error => (MaterialIconKind.AlertCircleOutline, "PincelAviso",
                    Textos.T("Acerca_Error_Actualizar")),
                _ => (MaterialIconKind.CheckCircleOutline, "PincelExito", Textos.T("Acerca_Al_Dia")),
            };

            IconoResultado.Kind = icono;
            // The icon and the message share one colour key, so the result reads as a single
            // signal.
            IconoResultado.SetResourceReference(Control.ForegroundProperty, color);
            TextoResultado.Text = mensaje;
            TextoResultado.SetResourceReference(TextBlock.ForegroundProperty, color);
            ResultadoDeLaBusqueda.Visibility = Visibility.Visible;
        }
        finally
        {
            // This runs on every outcome, including an exception from BuscarAhoraAsync, so the
            // button is never left disabled or stuck on "Searching".
            BotonBuscar.IsEnabled = true;
            _buscando = false;
            TextoBotonBuscar.Text = Textos.T("Acerca_Buscar_Actualizaciones");
            IconoBuscar.Kind = MaterialIconKind.Update;
        }
    }

    // -- Publicidad -------------------------------------------------------------------------

    private void AlAbrirSitioWeb(object sender, RoutedEventArgs e) => Abrir(SitioWeb);

    private void AlAbrirLicencias(object sender, RoutedEventArgs e)
    {
        try
        {
            // The path is quoted so a space in the install folder does not split it into several
            // arguments for notepad.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", $"\"{RutaDeLicencias}\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            RegistroEnDisco.Anotar("app", $"No se pudo abrir LICENCIAS.md: {ex.Message}");
            App.MostrarAviso(TipoDeAviso.Error, Textos.T("Acerca_No_Se_Pudo_Abrir"));
        }
    }

    // -- Piezas fijas -----------------------------------------------------------------------

    /// <summary>
    /// Cada atajo con sus teclas, por clave de idioma: lo que varía es el nombre de la acción.
    /// </summary>
    internal static object[] ComponerAtajos(params string[] claves) =>
        claves.Select(clave => new
        {
            Accion = Textos.T($"Atajos_{clave}"),
            Teclas = Textos.T($"Atajos_{clave}_Teclas").Split(" · "),
        }).ToArray<object>();
}
