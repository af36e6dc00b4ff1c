using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorvoTec.App.Cabina;
using TorvoTec.App.Idiomas;
using TorvoTec.App.VistaModelo;
using TorvoTec.App.Vistas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.RedLocal;
using TorvoTec.Storage;

namespace TorvoTec.App.Controles;

public partial class PanelDeConfiguracion
{
    private const string AiEffectKey = "ia";

    private static readonly string[] Recorrido = ["captura", "efectos", "verde", "compartir", "final"];

    private Evento? _evento;
    private RepositorioDeEventos? _repositorio;
    private ServicioDeCamara? _camara;
    private int _indice;

    private void AlGirarLaRueda(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        PanelDeAjustesGenerales.GirarLaRueda(DesplazadorDeLaPagina, e);
    }

    public event Action? PaginaAbierta;

    public PanelDeConfiguracion()
    {
        InitializeComponent();
    }

    public IReadOnlyList<PasoDeGuia> PasosDeLaGuia() => new[]
    {
        new PasoDeGuia(Riel, Idiomas.Textos.T("Edi_Todas_Las_Secciones"),
            Idiomas.Textos.T("Edi_Captura_Camara_Efectos_Compartir_Impresion")),
        new PasoDeGuia(BotonVolver, Idiomas.Textos.T("GuiaCfg_Volver_Titulo"), Idiomas.Textos.T("GuiaCfg_Volver_Texto")),
        new PasoDeGuia(BotonAjustesGenerales, Idiomas.Textos.T("Ui_Configuracion_General"),
            Idiomas.Textos.T("GuiaCfg_Generales_Texto")),
    };

    /// <summary>
    /// Only valid while the panel sits inside a window.
    /// </summary>
    private Window Ventana => Window.GetWindow(this)!;

    /// <summary>El propietario guarda y devuelve a la pantalla de eventos.</summary>
    public event Action? VolverSolicitado;

    /// <summary>El propietario abre la configuración general; el evento queda guardado.</summary>
    public event Action? AjustesGeneralesSolicitado;

    /// <summary>
    /// Saved before raising, so the owner receives the event already persisted.
    /// </summary>
    private void AlAbrirAjustesGenerales(object sender, RoutedEventArgs e)
    {
        Guardar();
        AjustesGeneralesSolicitado?.Invoke();
    }

    private void AlVolver(object sender, RoutedEventArgs e)
    {
        Guardar();
        VolverSolicitado?.Invoke();
    }

    /// <summary>Escape sale del panel como el botón Volver, salvo con el foco en una caja de
    /// texto o abierta una lista, que Escape cierra antes que el panel.</summary>
    public bool AtenderEscape()
    {
        // An open list or a focused list item gets Escape first; returning false leaves the key to
        // it.
        if (Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true } or ComboBoxItem)
            return false;
        if (Keyboard.FocusedElement is TextBox or PasswordBox)
        {
            // In a text box, Escape only drops focus and the panel stays open.
            Keyboard.ClearFocus();
            return true;
        }

        AlVolver(this, new RoutedEventArgs());
        return true;
    }

    /// <summary>Muestra el evento con su primera pantalla.</summary>
    public void Cargar(Evento evento, RepositorioDeEventos repositorio, ServicioDeCamara camara)
    {
        _evento = evento;
        _repositorio = repositorio;
        _camara = camara;

        TextoEventoDeLaBarra.Text = evento.Nombre;
        TextoEventoDeLaBarra.ToolTip = evento.Nombre;
        Mostrar(0);
    }

    /// <summary>Guarda el evento en el repositorio.</summary>
    public void Guardar()
    {
        // Before Cargar there is no event and this does nothing.
        if (_evento is not null)
            _repositorio!.Guardar(_evento);
    }

    private void Mostrar(int indice)
    {
        // Se guarda antes de cambiar de pantalla.
        if (Contenido.Content is not null)
            Guardar();

        // Wraps both ways: with five screens, -1 becomes 4 ("final") and 5 becomes 0 ("captura").
        // Only indices from -5 upward land in range; anything lower stays negative and indexes out
        // of bounds.
        _indice = (indice + Recorrido.Length) % Recorrido.Length;
        var clave = Recorrido[_indice];

        Contenido.Content = Crear(clave);

        // Cada pantalla recién abierta empieza arriba — sin esto, el desplazador
        // recuerda el scroll de la anterior y la pantalla nueva se ve a medias.
        DesplazadorDeLaPagina.ScrollToTop();

        // The rail button whose Tag equals the key is checked and all others are cleared, so the
        // rail always mirrors _indice.
        foreach (var boton in Riel.Children.OfType<RadioButton>())
            boton.IsChecked = Equals(boton.Tag, clave);

    }

    /// <summary>La IP de la primera impresora DNP configurada del evento.</summary>
    private string? IpDeLaImpresoraDelEvento()
    {
        var lista = new[] { _evento!.Impresion.Principal, _evento.Impresion.Secundaria };
        // Principal wins over Secundaria. The result is null when neither is a configured DNP
        // printer.
        return lista.FirstOrDefault(i => i.Tipo == TipoDeImpresora.DnpWcm && i.DnpWcm.Configurada)?.DnpWcm.Servidor;
    }

    /// <summary>El id de la última sesión del evento.</summary>
    private string? UltimaSesionDelEvento()
    {
        var carpeta = _evento!.CarpetaDeDatos;
        if (carpeta is null) return null;
        // Null when there is no data folder or no sessions; "last" follows the order Listar
        // returns.
        return new RepositorioDeSesiones(carpeta).Listar().LastOrDefault()?.Id;
    }

    private UIElement Crear(string clave)
    {
        switch (clave)
        {
            case "captura":
                var captura = new PaginaCaptura(_evento!, _camara!);
                captura.SaveRequested += Guardar;
                captura.TemplatePickRequested += (modo, paraInvitado, hecho) =>
                {
                    Guardar();
                    PlantillaDeExperienciaSolicitada?.Invoke(_evento!, modo, paraInvitado, hecho);
                };
                return captura;
            case "efectos":
                var efectos = new PaginaEfectos(_evento!.Efectos, _camara!, _evento.Pantallas.Captura);
                efectos.GuardarElEvento += Guardar;
                efectos.VistaEnVivoSoltada += () => VistaEnVivoSoltada?.Invoke();
                return efectos;
            case "verde":
                var verde = new PaginaPantallaVerde(_evento!.Efectos.PantallaVerde, _camara!, _evento.Pantallas.Captura);
                verde.VistaEnVivoSoltada += () => VistaEnVivoSoltada?.Invoke();
                return verde;
            case "compartir":
                // These are delegates, not values, so the page reads the window's local network
                // when it needs it. Outside a VentanaCabina they yield null, and applying the
                // network completes with null.
                return new PaginaCompartir(_evento!.Compartir,
                    () => (Ventana as VentanaCabina)?.RedLocal,
                    () => (Ventana as VentanaCabina)?.AplicarRedLocalAsync() ?? Task.FromResult<string?>(null),
                    IpDeLaImpresoraDelEvento,
                    Guardar,
                    () => _evento?.Id,
                    mantener => (Ventana as VentanaCabina)?.MantenerLaRedEncendida(mantener),
                    UltimaSesionDelEvento);
            case "final":
                return new PaginaPantallaFinal(_evento!.Pantallas.Compartir, _evento.Impresion, Guardar, _evento.Compartir);
            default:
                return new TextBlock { Text = Idiomas.Textos.T("Edi_Pantalla_No_Disponible") };
        }
    }

    /// <summary>Refresca la página mostrada al volver a ella.</summary>
    public void Refrescar()
    {
        if (Contenido.Content is null) return;

        // Se vuelca lo pendiente antes de volver a crear la página.
        Guardar();

        var clave = Recorrido[_indice];
        // Capture, effects and green-screen pages are left as they are; only the other pages are
        // rebuilt. The save above runs for every page, whether or not it is rebuilt.
        if (clave is "efectos" or "verde" or "captura") return;

        Mostrar(_indice);
    }

    public string PaginaActual => Recorrido[_indice];

    public void IrA(string clave)
    {
        // "ia" has no screen of its own. It opens the capture page and then preselects the AI
        // photo experience. An unknown key re-creates the current page instead of moving.
        var indice = Array.IndexOf(Recorrido, clave == AiEffectKey ? "captura" : clave);
        Mostrar(indice >= 0 ? indice : _indice);
        if (clave == AiEffectKey &&
            Contenido.Content is PaginaCaptura captura)
            captura.SelectExperience(ModoCaptura.AiPhoto);
        PaginaAbierta?.Invoke();
    }

    private void AlElegirPantalla(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Primitives.ButtonBase { Tag: string clave })
            IrA(clave);
    }

    /// <summary>Quita el contenido para soltar la cámara antes de cerrar la ventana.</summary>
    public void DescargarPagina() => Contenido.Content = null;

    /// <summary>La página de efectos o de pantalla verde soltó la vista en vivo.</summary>
    public event Action? VistaEnVivoSoltada;

    public event Action<Evento>? PlantillasSolicitado;
    /// <summary>La página de captura pide elegir la plantilla de una experiencia; el evento
    /// queda guardado antes.</summary>
    public event Action<Evento, ModoCaptura, bool, Action?>? PlantillaDeExperienciaSolicitada;
    public event Action<Evento>? DisenarSolicitado;
    public event Action<Evento>? EventoEliminado;

    private void AlElegirPlantilla(object sender, RoutedEventArgs e)
    {
        Guardar();
        PlantillasSolicitado?.Invoke(_evento!);
    }

    private void AlDisenarPlantillas(object sender, RoutedEventArgs e)
    {
        Guardar();
        DisenarSolicitado?.Invoke(_evento!);
    }

    /// <summary>Vacía las fotos del evento; el evento se conserva.</summary>
    private async void AlVaciarFotos(object sender, RoutedEventArgs e)
    {
        var resumen = new FichaDeEvento(_evento!, null!, null!);
        // Sin fotos no hay nada que mandar a la papelera — la frase se acomoda a la cuenta.
        var pregunta = resumen.Sesiones == 0
            ? Textos.T("Vis_SinFotosVaciar", resumen.Nombre)
            : Textos.T("Vis_EnviarAPapelera", resumen.SesionesTexto, resumen.Nombre);

        // Cancelling leaves the photos untouched.
        if (!await DialogoTexto.ConfirmarAsync(this, Textos.T("Ui_Vaciar_Fotos"),
            pregunta, Textos.T("Vis_Vaciar")))
            return;
        _repositorio!.VaciarFotos(_evento!);
    }

    private async void AlEliminarEvento(object sender, RoutedEventArgs e)
    {
        // Si otra cabina lo tiene abierto, el aviso va antes de la confirmación de borrar.
        if (MarcaDeUso.AbiertoEnOtraMaquina(_evento!.CarpetaDeDatos) is { } maquina)
        {
            var nl = Environment.NewLine;
            var aviso = Textos.T("Vis_CuidadoUnaCabina") + nl + nl +
                        Textos.T("Vis_EventoAbiertoEn", _evento.Nombre, maquina) + nl + nl +
                        Textos.T("Vis_SiLoBorraUna");
            if (!await DialogoTexto.ConfirmarAsync(this, Textos.T("Vis_EventoEnUso"), aviso,
                    Textos.T("Vis_BorrarIgualmente")))
                return;
        }

        var elegido = await DialogoTexto.ConfirmarAsync(this, Textos.T("Vis_TituloEliminarEvento"),
            Textos.T("Vis_EliminarEvento", _evento!.Nombre), Textos.T("Ui_Eliminar"));
        if (!elegido)
            return;

        // The event is removed before listeners hear of it. Nothing here touches _evento
        // afterwards.
        _repositorio!.Eliminar(_evento);
        EventoEliminado?.Invoke(_evento);
    }

    /// <summary>Abre la carpeta visible de material del evento en el Explorador.</summary>
    private void AlAbrirCarpeta(object sender, RoutedEventArgs e)
    {
        // Lo que siga pendiente en pantalla se vuelca antes, para que el Explorador muestre lo
        // actual.
        _repositorio!.Guardar(_evento!);

        var carpeta = _evento!.CarpetaDeDatos;
        // A missing folder simply does nothing, with no message.
        if (carpeta is null || !Directory.Exists(carpeta)) return;

        var visible = new EstructuraDeCarpetas(carpeta).CarpetaVisibleDeMaterial();
        if (visible is null) return;
        AbrirEnWindows.Abrir(visible);
    }

    /// <summary>Reúne las copias impresas del mural en un póster.</summary>
    private async void AlCrearPosterDelMural(object sender, RoutedEventArgs e)
    {
        // Se vuelca lo pendiente antes de leer las copias.
        _repositorio!.Guardar(_evento!);

        var carpeta = _evento!.CarpetaDeDatos;
        if (carpeta is null || !Directory.Exists(carpeta)) return;

        // Las copias sencillas (_1x.jpg) de la carpeta de impresiones.
        var estructura = new EstructuraDeCarpetas(carpeta);
        // Ordinal order gives the poster the same sequence on any culture. A missing prints folder
        // counts as no copies.
        var copias = Directory.Exists(estructura.Prints)
            ? Directory.EnumerateFiles(estructura.Prints, "*_1x.jpg")
                .OrderBy(r => r, StringComparer.Ordinal)
                .ToList()
            : new List<string>();
        if (copias.Count == 0)
        {
            Alertas.Informacion(Textos.T("Edi_Poster_SinCopias"), Textos.T("Ui_Poster_Del_Mural"));
            return;
        }

        // Without a visible material folder, the poster goes straight into the data folder.
        var destino = Path.Combine(estructura.CarpetaVisibleDeMaterial() ?? carpeta, Textos.T("Edi_Poster_Fichero") + ".jpg");
        try
        {
            var titulo = _evento.Nombre;
            var logo = _evento.Captura.LogoVigente;
            // Building the poster runs off the UI thread. Title and logo are read beforehand on
            // the UI thread.
            var colocadas = await Task.Run(() =>
                Media.Stickers.PosterDelMural.Crear(copias, titulo, "www.cabina.example", destino, logo));
            Alertas.Exito(Textos.T("Edi_Poster_Listo", colocadas), Textos.T("Ui_Poster_Del_Mural"));
            AbrirEnWindows.Abrir(destino);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Alertas.Error(Textos.T("Edi_Poster_Error", ex.Message), Textos.T("Ui_Poster_Del_Mural"));
        }
    }

    private async void AlExportarEvento(object sender, RoutedEventArgs e)
    {
        _repositorio!.Guardar(_evento!);
        var carpeta = _evento!.CarpetaDeDatos;
        if (carpeta is null || !Directory.Exists(carpeta))
        {
            // Shows the folder path, or nothing when it is null.
            Alertas.Error(Textos.T("Edi_No_Se_Pudo_Exportar_Evento", _evento.CarpetaDeDatos ?? string.Empty), Textos.T("Ui_Exportar_Evento"));
            return;
        }

        var dialogo = new Microsoft.Win32.SaveFileDialog
        {
            Title = Textos.T("Ui_Exportar_Evento"),
            Filter = Textos.T("Edi_Archivos_Zip_Zip_Zip"),
            FileName = RepositorioDeEventos.NombreDeCarpetaSeguro(_evento.Nombre) + ".zip",
        };
        if (dialogo.ShowDialog(Ventana) != true)
            return;

        var destino = dialogo.FileName;
        try
        {
            await Task.Run(() =>
            {
                // ZipArchiveMode.Create cannot open an existing file, so an earlier export at the
                // same path is deleted first.
                if (File.Exists(destino))
                    File.Delete(destino);
                using var archivo = ZipFile.Open(destino, ZipArchiveMode.Create);
                // Without a visible material folder, the archive is still written, but empty.
                // Otherwise every image or video under the data folder goes in, with its extension
                // matched case-insensitively.
                var archivos = new EstructuraDeCarpetas(carpeta).CarpetaVisibleDeMaterial() is null
                    ? Array.Empty<string>()
                    : Directory.EnumerateFiles(carpeta, "*", SearchOption.AllDirectories)
                        .Where(f => Path.GetExtension(f).ToLowerInvariant() is
                            ".jpg" or ".jpeg" or ".png" or ".gif" or ".mp4" or ".webm");
                foreach (var arch in archivos)
                {
                    // Entry names are relative to the data folder, so subfolders keep their layout
                    // inside the zip.
                    archivo.CreateEntryFromFile(arch,
                        Path.GetRelativePath(carpeta, arch), CompressionLevel.Optimal);
                }
            });
            Alertas.Exito(Textos.T("Edi_Evento_Exportado", destino), Textos.T("Ui_Exportar_Evento"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Alertas.Error(Textos.T("Edi_No_Se_Pudo_Exportar_Evento", ex.Message), Textos.T("Ui_Exportar_Evento"));
        }
    }
}
