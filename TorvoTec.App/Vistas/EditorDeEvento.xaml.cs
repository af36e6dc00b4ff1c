using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Material.Icons;
using Microsoft.Win32;
using TorvoTec.App.Idiomas;
using TorvoTec.App.Temas;
using TorvoTec.App.VistaModelo;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Storage;

namespace TorvoTec.App.Vistas;

/// <summary>El formulario con el que se crea o se edita un evento: el editor que se abre sobre la
/// ventana y en el que se escriben el nombre, la fecha, la hora, la categoría y la descripción.
///
/// Quien lo abre le indica qué evento se edita y, al apretarse "Guardar", recibe la ficha ya
/// validada para guardarla.</summary>
public partial class EditorDeEvento : UserControl
{
    /// <summary>
    /// null leaves the stored thumbnail as it is, an empty string asks to remove it, and any other
    /// value is the full path of a newly chosen file.
    /// </summary>
    private string? _miniatura;
    /// <summary>
    /// Set only when the edited event already had a thumbnail. AlQuitarMiniatura uses it to choose
    /// between an empty string and null.
    /// </summary>
    private bool _teniaMiniatura;
    /// <summary>
    /// Blocks re-entry into AlGuardar while AlConfirmar runs. It stays set after a successful save,
    /// so clicks while closing do nothing.
    /// </summary>
    private bool _guardando;

    /// <summary>La diligencia que se pide al apretar «Guardar»: recibe la ficha del evento y el
    /// archivo de la miniatura que se eligió (o null si no se cambió ninguna), y devuelve null si
    /// todo fue bien y el editor se cierra, o el motivo por el que no se pudo hacer y que se
    /// enseña.</summary>
    public Func<FichaDelEvento, string?, string?>? AlConfirmar { get; set; }

    /// <summary>Cuando el editor se cierra.</summary>
    public event Action? Cerrado;

    public EditorDeEvento()
    {
        InitializeComponent();

        // La opción «Ninguna» va primero y queda marcada de entrada.
        var ninguna = new RadioButton
        {
            Content = Textos.T("Ui_Ninguna"),
            Style = (Style)FindResource("EtiquetaDeCategoria"),
            Tag = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFB9B9BC")),
            DataContext = null,
            IsChecked = true,
        };
        // «Ninguna» has a null DataContext, so reading the checked button's category yields null
        // for it.
        ninguna.Checked += (_, _) => ActualizarVisibilidadDeCategoriaPersonalizada();
        Categorias.Children.Add(ninguna);

        foreach (var categoria in Enum.GetValues<CategoriaDeEvento>())
        {
            // The chip colour comes from FichaDeEvento.ColorDeCategoria, built from an Evento that
            // carries only the category.
            var boton = new RadioButton
            {
                Content = ReglasDelEvento.Nombre(categoria),
                Style = (Style)FindResource("EtiquetaDeCategoria"),
                Tag = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                    new FichaDeEvento(new Evento { Id = "-", Nombre = "-", Categoria = categoria }, null, null).ColorDeCategoria)),
                DataContext = categoria,
            };
            boton.Checked += (_, _) => ActualizarVisibilidadDeCategoriaPersonalizada();
            Categorias.Children.Add(boton);
        }

        // La fecha arranca hoy: crear un evento suele ser para hoy mismo.
        CampoFecha.Fecha = DateOnly.FromDateTime(DateTime.Today);
        // Called with a null event so the counters are filled from the start without clearing a
        // name mark.
        AlCambiarTexto(this, null);

        Loaded += (_, _) =>
        {
            CampoNombre.Focus();
            CampoNombre.SelectAll();
        };
    }

    /// <summary>Prepara el editor para crear un evento.</summary>
    public void PrepararNuevo()
    {
        Titulo.Text = Textos.T("Ui_Nuevo_Evento");
        TextoGuardar.Text = Textos.T("Ui_Crear_Evento");
        IconoCabecera.Kind = MaterialIconKind.CalendarPlus;
        CampoNombre.Text = "";
    }

    /// <summary>Prepara el editor para editar <paramref name="evento"/>: lo que ya tiene rellena
    /// el formulario, para corregirlo y darle a Guardar.</summary>
    public void PrepararEdicion(Evento evento)
    {
        Titulo.Text = Textos.T("Vis_EditarEvento");
        TextoGuardar.Text = Textos.T("Vis_GuardarCambios");
        IconoCabecera.Kind = MaterialIconKind.CalendarEdit;
        CampoNombre.Text = evento.Nombre;
        CampoFecha.Fecha = ReglasDelEvento.FechaEfectiva(evento);
        CampoDescripcion.Text = evento.Descripcion ?? "";
        CampoHora.Hora = evento.Hora;
        foreach (var boton in Categorias.Children.OfType<RadioButton>())
        {
            // Equals compares the boxed values. When the event's category is null, only «Ninguna»,
            // whose DataContext is null, ends up checked.
            boton.IsChecked = Equals(boton.DataContext, evento.Categoria);
        }
        CampoCategoriaPersonalizada.Text = evento.CategoriaPersonalizada ?? "";
        ActualizarVisibilidadDeCategoriaPersonalizada();

        var miniatura = RepositorioDeEventos.RutaDeMiniatura(evento);
        // Only an existing thumbnail sets _teniaMiniatura, so removing one on an event that had
        // none sends null rather than an empty string.
        if (miniatura is not null)
        {
            _teniaMiniatura = true;
            MostrarMiniatura(miniatura);
        }
    }

    /// <summary>«Guardar»: vigila que el nombre, la fecha y la descripción estén como deben antes
    /// de entregárselo a quien lo guarda y, si todo está en orden, cerrarse; y, si no lo está, o
    /// no se pudo guardar, enseña el motivo y se queda abierto para que se arregle.</summary>
    private void AlGuardar(object? sender, RoutedEventArgs e)
    {
        if (_guardando) return;

        // The as-cast gives null when «Ninguna» is checked or when no button is.
        var categoria = Categorias.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.DataContext
            as CategoriaDeEvento?;
        var hora = CampoHora.Hora;
        // The name is checked on its own, with DateOnly.MinValue and no description, so its fault
        // is marked on the name field instead of in the general error box.
        var fallaNombre = ReglasDelEvento.Validar(CampoNombre.Text, DateOnly.MinValue, null);
        if (fallaNombre is not null)
        {
            MarcarElNombre(fallaNombre);
            CampoNombre.Focus();
            return;
        }
        var falla = ReglasDelEvento.Validar(CampoNombre.Text, CampoFecha.Fecha, CampoDescripcion.Text);
        if (falla is not null)
        {
            MostrarError(falla);
            return;
        }

        // Fecha is read with ! and .Value. This line is reached only after the full validation
        // returned no fault.
        var nuevaFicha = new FichaDelEvento(CampoNombre.Text.Trim(), CampoFecha.Fecha!.Value, hora, categoria,
            CampoDescripcion.Text, CampoCategoriaPersonalizada.Text);
        // The flag is cleared in finally so an exception from AlConfirmar does not leave Guardar
        // dead. A returned reason keeps the editor open.
        _guardando = true;
        string? falloAlGuardar;
        try
        {
            falloAlGuardar = AlConfirmar?.Invoke(nuevaFicha, _miniatura);
        }
        finally
        {
            _guardando = false;
        }
        if (falloAlGuardar is not null)
        {
            MostrarError(falloAlGuardar);
            return;
        }
        _guardando = true;
        Cerrado?.Invoke();
    }

    /// <summary>Muestra el campo de la categoría personalizada solo cuando se ha elegido
    /// «Personalizada», y lo oculta cuando se elige cualquier otra.</summary>
    private void ActualizarVisibilidadDeCategoriaPersonalizada()
    {
        var categoriaElegida = Categorias.Children.OfType<RadioButton>()
            .FirstOrDefault(r => r.IsChecked == true)?.DataContext;
        // The custom category field belongs to CategoriaDeEvento.Otro and is hidden for every
        // other choice, «Ninguna» included.
        var esPersonalizada = categoriaElegida is CategoriaDeEvento sel &&
                              sel == CategoriaDeEvento.Otro;
        PanelCategoriaPersonalizada.Visibility = esPersonalizada
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>«Cancelar»: cerrar sin guardar lo que se hubiera escrito.</summary>
    private void AlCancelar(object? sender, RoutedEventArgs e) => Cerrado?.Invoke();

    /// <summary>Escape cierra el formulario sin guardar.</summary>
    private void AlPulsarTecla(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Cerrado?.Invoke();
    }

    /// <summary>Un clic fuera de la tarjeta (sobre el tapón) cierra el formulario.</summary>
    private void AlPulsarFuera(object? sender, MouseButtonEventArgs e) => Cerrado?.Invoke();

    /// <summary>El clic dentro de la tarjeta no sube hasta el tapón (no debe cerrarse).</summary>
    private void AlPulsarTarjeta(object? sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>Refleja lo que lleva el formulario y descarta el aviso de
    /// que hay algo por completar.</summary>
    private void AlCambiarTexto(object? sender, TextChangedEventArgs? e)
    {
        ContadorNombre.Text = $"{CampoNombre.Text.Length}/{ReglasDelEvento.LargoMaximoDelNombre}";
        ContadorDescripcion.Text = $"{CampoDescripcion.Text.Length}/{ReglasDelEvento.LargoMaximoDeLaDescripcion}";
        // Any edit hides the general error box, so a stale message does not sit next to new text.
        CajaError.Visibility = Visibility.Collapsed;
        // Al cambiar el nombre se retira el aviso que hubiera sobre él.
        if (e is not null && e.Source == CampoNombre)
        {
            MarcarElNombre(null);
        }
    }

    /// <summary>Marca o desmarca el campo del nombre y enseña el aviso debajo de él, para ver, de un
    /// vistazo, qué casilla hay por corregir; el pincel del borde sale del tema.</summary>
    private void MarcarElNombre(string? motivo)
    {
        ErrorNombre.Text = motivo ?? string.Empty;
        ErrorNombre.Visibility = motivo is null ? Visibility.Collapsed : Visibility.Visible;
        if (motivo is null)
        {
            CampoNombre.ClearValue(Control.BorderBrushProperty);
            return;
        }
        CampoNombre.SetResourceReference(Control.BorderBrushProperty, "PincelError");
    }

    /// <summary>Pegar en el nombre un texto que lo deja por encima del máximo avisa de ello.</summary>
    private void AlPegarNombre(object? sender, DataObjectPastingEventArgs e)
    {
        // The length after pasting is the current length, minus the selected text, plus the pasted
        // text. For example, 50 characters with 10 selected and 25 pasted gives 65, which is above
        // 60, so the warning shows.
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string pegado ||
            CampoNombre.Text.Length - CampoNombre.SelectionLength + pegado.Length <= 60)
        {
            return;
        }
        // This is deferred through the dispatcher because the paste then raises TextChanged, whose
        // handler clears the name mark. Set straight away, the warning would be erased at once.
        Dispatcher.InvokeAsync(() => MarcarElNombre(TextosDelNucleo.T("Nuc_Evento_Val_NombreLargo", 60)));
    }

    /// <summary>Hacer clic en la zona de la miniatura abre el diálogo con
    /// el que se busca la imagen que la lleva.</summary>
    private void AlElegirMiniatura(object? sender, MouseButtonEventArgs e)
    {
        var dialogo = new OpenFileDialog
        {
            Title = Textos.T("Vis_MiniaturaDelEvento"),
            Filter = Textos.T("Vis_FiltroImagenesWebp"),
        };
        if (dialogo.ShowDialog(Window.GetWindow(this)) == true)
        {
            ProbarMiniatura(dialogo.FileName);
        }
    }

    /// <summary>
    /// Soltar la imagen sobre la zona la elige igual que el diálogo, y el marco se enciende mientras
    /// hay algo encima para que se vea, antes de soltarlo, que es ahí donde va a caerse.
    /// </summary>
    private void AlSoltarImagen(object? sender, DragEventArgs e)
    {
        ZonaMiniatura.BorderBrush = (Brush)FindResource("PincelBorde");
        // Only the first dropped file is tried. The border returns to normal whether or not the
        // drop held files.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] archivos && archivos.Length > 0) ProbarMiniatura(archivos[0]);
    }

    private void AlArrastrarEncima(object? sender, DragEventArgs e)
    {
        // Copy is offered only for file drops, while the border lights up for anything dragged
        // over.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        ZonaMiniatura.BorderBrush = (Brush)FindResource("PincelAcento");
    }

    private void AlSalirArrastrando(object? sender, DragEventArgs e) => ZonaMiniatura.BorderBrush = (Brush)FindResource("PincelBorde");

    private void AlQuitarMiniatura(object? sender, RoutedEventArgs e)
    {
        // cadena vacía marca la intención de quitarla; null es no tocar la miniatura que tuviera.
        _miniatura = _teniaMiniatura ? string.Empty : null;
        VistaMiniatura.Source = null;
        PistaMiniatura.Visibility = Visibility.Visible;
        BotonQuitarMiniatura.Visibility = Visibility.Collapsed;
    }

    private void ProbarMiniatura(string ruta)
    {
        var fichero = new FileInfo(ruta);
        // A path that no longer exists is ignored without a message.
        if (!fichero.Exists) return;
        var falla = ReglasDelEvento.ValidarMiniatura(fichero.Extension, fichero.Length);
        if (falla is not null)
        {
            MostrarError(falla);
            return;
        }
        _miniatura = fichero.FullName;
        MostrarMiniatura(fichero.FullName);
        CajaError.Visibility = Visibility.Collapsed;
    }

    private void MostrarMiniatura(string ruta)
    {
        VistaMiniatura.Source = new RutaAImagen().Convert(ruta, typeof(ImageSource), null, CultureInfo.CurrentCulture) as ImageSource;
        // If the file cannot be turned into an image, the hint stays visible and the remove button
        // stays hidden.
        PistaMiniatura.Visibility = VistaMiniatura.Source is null ? Visibility.Visible : Visibility.Collapsed;
        BotonQuitarMiniatura.Visibility = VistaMiniatura.Source is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void MostrarError(string motivo)
    {
        TextoError.Text = motivo;
        CajaError.Visibility = Visibility.Visible;
    }
}
