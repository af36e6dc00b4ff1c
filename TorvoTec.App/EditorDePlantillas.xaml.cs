using SkiaSharp;
using Material.Icons;
using Material.Icons.WPF;
using System;
using System.Linq;
using WpfTimer = System.Windows.Threading.DispatcherTimer;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorvoTec.App.Cabina;
using Microsoft.Win32;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;
using TorvoTec.Printing;
using TorvoTec.Storage;
using CapaCodigoQr = TorvoTec.Core.Modelo.CapaCodigoQr;
using CapaFoto = TorvoTec.Core.Modelo.CapaFoto;
using CapaImagen = TorvoTec.Core.Modelo.CapaImagen;
using Capa = TorvoTec.Core.Modelo.Capa;
using Plantilla = TorvoTec.Core.Modelo.Plantilla;
using WpfBrush = System.Windows.Media.Brush;
using Path = System.IO.Path;

namespace TorvoTec.App;

/// <summary>
/// El editor donde se diseña y se cambia una plantilla de impresión del evento.
/// </summary>
public partial class EditorDePlantillas : UserControl
{
    private readonly RepositorioDePlantillas _repositorio;
    private readonly Evento _evento;

    // La plantilla abierta es una copia del editor. Los cambios viven en ella hasta que se guardan.
    private Plantilla? _plantilla;
    private Capa? _seleccionada;
    private readonly ObservableCollection<FichaDeCapa> _capas = [];

    // Para deshacer y rehacer se guardan copias de la plantilla. Cuelgan del editor y no del
    // evento: se pierden al abrir otra plantilla.
    private readonly Stack<string> _deshacer = [];
    private readonly Stack<string> _rehacer = [];
    /// <summary>
    /// _guardado is the JSON of the last saved or opened state. HayCambios compares the open
    /// template against it.
    /// </summary>
    private string _guardado = string.Empty;
    /// <summary>
    /// _ultimoEstado is the JSON of the last state Marcar recorded. It is what gets pushed to
    /// _deshacer when a new step starts.
    /// </summary>
    private string _ultimoEstado = string.Empty;
    /// <summary>
    /// MinValue means the first change never merges with an earlier one.
    /// </summary>
    private DateTime _ultimoCambio = DateTime.MinValue;
    /// <summary>
    /// This starts as true, so the first change after opening is its own undo step.
    /// </summary>
    private bool _pasoNuevo = true;
    // 200 cabe de sobra y mantiene la memoria pequeña: cada paso es un JSON corto.
    private const int PasosDeHistorial = 200;

    // Mientras es verdadero, los manejadores de los campos no reaccionan: solo reflejan el estado.
    private bool _cargando;

    /// <summary>Los pasos de la guía del editor de plantillas.</summary>
    public IReadOnlyList<PasoDeGuia> PasosDeLaGuia() =>
    [
        new(CampoNombrePlantilla, Textos.T("GuiaPla_Plantillas_Titulo"), Textos.T("GuiaPla_Plantillas_Texto")),
        new(Lienzo, Textos.T("GuiaPla_Lienzo_Titulo"), Textos.T("GuiaPla_Lienzo_Texto")),
        new(BotonGuardar, Textos.T("GuiaPla_Guardar_Titulo"), Textos.T("GuiaPla_Guardar_Texto")),
        new(ListaCapas, Textos.T("GuiaPla_Capas_Titulo"), Textos.T("GuiaPla_Capas_Texto")),
        new(ListaTamanoPapel, Textos.T("GuiaPla_Papel_Titulo"), Textos.T("GuiaPla_Papel_Texto"))
    ];

    public EditorDePlantillas(Evento evento, RepositorioDePlantillas repositorio,
        string? idDePlantilla = null, bool nueva = false)
    {
        InitializeComponent();
        _evento = evento;
        _repositorio = repositorio;
        // The list must be bound before CargarBiblioteca, because Abrir fills _capas.
        ListaCapas.ItemsSource = _capas;
        Biblioteca.Elegido += AlElegirDeLaBiblioteca;

        // The field handlers are hooked only after the first load. Later loads rely on _cargando
        // instead.
        CargarBiblioteca(idDePlantilla);
        SuscribirCampos();
        ActualizarZoom();

        // With nueva set, a blank draft replaces whatever CargarBiblioteca just opened.
        if (nueva)
            CrearEnBlanco();
        // Focus goes to the editor so its key handler receives keys.
        Loaded += (_, _) => Focus();
    }

    // EL BORRADOR: "Nueva" deja una plantilla en blanco que aún no existe en el evento. Se tiene
    // aparte y solo pasa a la biblioteca cuando se pulsa Guardar; si se abre otra, se descarta.
    // Si lo que se edita es una plantilla de verdad, no hay borrador y no se toca nada.
    private Plantilla? _borrador;

    private void CargarBiblioteca(string? seleccionar = null)
    {
        // CargarBiblioteca always ends with a template open.
        var plantillas = _repositorio.Listar().ToList();
        // Si el borrador ya se guardó, está en la lista y deja de ser borrador; si no, se añade a mano.
        if (_borrador != null && plantillas.Any(p => p.Id == _borrador.Id))
            _borrador = null;
        if (_borrador != null)
            plantillas.Add(_borrador);
        // An event with no templates gets an unsaved draft, so there is always something to edit.
        if (plantillas.Count == 0)
        {
            _borrador = _repositorio.NuevaSinGuardar($"{_evento.Nombre} - {Textos.T("Pla_Sufijo_Nueva")}", TamanoPapel.CuatroPorSeis);
            plantillas.Add(_borrador);
        }
        // The choice goes in order: the requested id, then the open template, then the event's
        // active one. If none matches, the first template is opened.
        var elegida = plantillas.FirstOrDefault(p => p.Id == (seleccionar ?? _plantilla?.Id ?? _evento.PlantillaActiva));
        Abrir(elegida ?? plantillas[0]);
    }

    private void Abrir(Plantilla plantilla)
    {
        // _plantilla is assigned first, so the reference check below sees the new template.
        _plantilla = plantilla;
        // Si el borrador era la plantilla abierta y se abre otra, se descarta.
        if (_borrador != null && _borrador != plantilla)
            QuitarElBorrador();
        // Opening a template that has photos already makes it the event's active one, before any
        // save.
        Activar(plantilla);
        _seleccionada = null;
        // Undo history belongs to one template and does not carry over to another.
        _deshacer.Clear();
        _rehacer.Clear();
        // Both are set to the same JSON, so HayCambios is false and the Marcar inside Redibujar
        // pushes no step.
        _guardado = _ultimoEstado = JsonTorvoTec.Serializar(plantilla);
        _pasoNuevo = true;

        CampoNombrePlantilla.Text = plantilla.Nombre;
        // MostrarDiseno fills the panel under _cargando. Redibujar then finds no change against
        // _ultimoEstado.
        MostrarDiseno();
        Redibujar();
        Seleccionar(null);
        MostrarEstado();

        // El zoom se ajusta cuando el lienzo ya tiene tamaño: dibujarlo ahora diría 0 %.
        Dispatcher.BeginInvoke(AjustarZoom, DispatcherPriority.Loaded);
        MostrarBiblioteca();
    }

    /// <summary>Pasa a la biblioteca el tamaño de la plantilla y el fondo y el marco que lleva.</summary>
    private void MostrarBiblioteca()
    {
        if (_plantilla == null) return;
        // Only the first image with each function is reported to the library.
        var fondo = _plantilla.Capas.OfType<CapaImagen>()
            .FirstOrDefault(c => c.Funcion == "fondo")?.Ruta;
        var marco = _plantilla.Capas.OfType<CapaImagen>()
            .FirstOrDefault(c => c.Funcion == "marco")?.Ruta;
        Biblioteca.Mostrar(_plantilla.AnchoPx, _plantilla.AltoPx, fondo, marco);
    }

    // ---------- La biblioteca ----------

    private void AlAbrirBiblioteca(object sender, RoutedEventArgs e)
    {
        MostrarBiblioteca();
        CapaBiblioteca.Visibility = Visibility.Visible;
    }

    private void AlCerrarBiblioteca(object sender, RoutedEventArgs e) =>
        CapaBiblioteca.Visibility = Visibility.Collapsed;

    private void AlPulsarFueraDeLaBiblioteca(object sender, MouseButtonEventArgs e) =>
        CapaBiblioteca.Visibility = Visibility.Collapsed;

    private void AlPulsarEnLaBiblioteca(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// Mete un fondo o un marco de la biblioteca en la plantilla. Sustituye al que hubiera: una
    /// plantilla lleva el suyo y no dos amontonados.
    /// </summary>
    private void AlElegirDeLaBiblioteca(string tipo, string? ruta)
    {
        if (_plantilla == null) return;
        CapaBiblioteca.Visibility = Visibility.Collapsed;

        // Apuntar comes before the change, so the whole replacement is one undo step. The Marcar
        // inside Redibujar records it.
        Apuntar();
        // Every image with that function is removed. A null ruta therefore only removes the
        // existing one.
        _plantilla.Capas.RemoveAll(c => c is CapaImagen i && i.Funcion == tipo);
        if (ruta != null)
        {
            // Va estirada al papel entero y bloqueada: es el papel de fondo, no una foto que mover.
            var foto = new CapaImagen
            {
                Id = Guid.NewGuid().ToString("N"),
                Nombre = Path.GetFileNameWithoutExtension(ruta),
                Ruta = ruta,
                Funcion = tipo,
                Ajuste = "estirar",
                Bloqueada = true,
                X = 0,
                Y = 0,
                Ancho = _plantilla.AnchoPx,
                Alto = _plantilla.AltoPx
            };
            // Layers are drawn in list order, with the last on top. A background goes first and a
            // frame goes last.
            if (tipo == "fondo") _plantilla.Capas.Insert(0, foto);
            else _plantilla.Capas.Add(foto);
        }
        // The selection is dropped because the removed layer may have been the selected one.
        _seleccionada = null;
        Redibujar();
        MostrarPropiedades();
        MostrarBiblioteca();
    }

    /// <summary>True si la plantilla abierta no es la que hay guardada.</summary>
    private bool HayCambios => _plantilla != null &&
        JsonTorvoTec.Serializar(_plantilla) != _guardado;

    /// <summary>Guarda la plantilla abierta. False si algo impide guardarla.</summary>
    private bool Guardar()
    {
        if (_plantilla == null) return false;
        // Una plantilla sin fotos no puede usarse al imprimir: no se guarda hasta que lleve al menos una.
        if (_plantilla.NumeroDeFotos == 0)
        {
            // No save happens, and the template stays as it is.
            AvisarEnElEditor(Textos.T("Pla_SinFotos"));
            return false;
        }
        // Si el disco falla, la plantilla sigue siendo borrador y nada queda a medias.
        if (!Intentar(() => _repositorio.Guardar(_plantilla)))
            return false;
        // The reference check relies on Restaurar keeping the same object when the id matches.
        if (ReferenceEquals(_borrador, _plantilla))
            _borrador = null;                   // guardado, ya no hay nada que descartar
        // The saved JSON is taken after a successful save, so HayCambios turns false.
        _guardado = JsonTorvoTec.Serializar(_plantilla);
        // Activar runs after the save, so the event points to a template that exists on disk.
        Activar(_plantilla);
        MostrarEstado();
        return true;
    }

    /// <summary>
    /// Ejecuta una operación con el disco que puede faltar o dar error. True si acabó bien.
    /// </summary>
    private bool Intentar(Action operacion)
    {
        // Only the listed exception types become a warning; any other one propagates to the
        // caller.
        try { operacion(); return true; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
        or InvalidDataException or ArgumentException)
        {
            Alertas.Error(Textos.T("Pla_Fallo_De_Disco", error.Message), Textos.T("Ui_Disenar_Plantillas"));
            return false;
        }
    }

    /// <summary>La plantilla con la que se imprime. Sin fotos no hay elección posible.</summary>
    private void Activar(Plantilla plantilla)
    {
        // A template without photos is never made active and never added to the event's list.
        if (plantilla.NumeroDeFotos == 0) return;
        _evento.PlantillaActiva = plantilla.Id;
        // The event's list never receives the same id twice.
        if (!_evento.Plantillas.Contains(plantilla.Id))
            _evento.Plantillas.Add(plantilla.Id);
    }

    /// <summary>
    /// Guarda lo pendiente antes de que la ventana deje el editor, venga de donde venga. Si no hay
    /// nada sin guardar, o la plantilla no lleva fotos, no hace nada.
    /// </summary>
    public void GuardarAlSalir()
    {
        // Por si el foco está en el campo de nombre: su LostFocus vuelca lo escrito al modelo.
        Keyboard.ClearFocus();
        // Unlike Guardar, this returns quietly when there are no photos, with no warning on the
        // way out.
        if (_plantilla == null || !HayCambios || _plantilla.NumeroDeFotos == 0)
            return;
        Guardar();
    }

    /// <summary>El evento al que pertenece la plantilla que se está editando.</summary>
    public Evento Evento => _evento;

    // ---------- Guardar y nombre ----------

    private void AlGuardar(object sender, RoutedEventArgs e)
    {
        // El nombre se vuelca al modelo en el LostFocus de su campo: se suelta el foco antes de guardar.
        Keyboard.ClearFocus();
        // If saving fails the editor stays open with the template as it was.
        if (!Guardar()) return;
        // Las miniaturas de la biblioteca se sueltan al salir del editor.
        ImagenesDeBiblioteca.Vaciar();
        // Cerrado is raised only after a successful save.
        Cerrado?.Invoke();
    }

    /// <summary>
    /// Vuelca al modelo el nombre escrito al soltar el campo. Vacío, se queda el que había; repetido,
    /// se le busca uno libre.
    /// </summary>
    private void AlTerminarElNombre(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null) return;
        // The name is trimmed before it is checked or made unique.
        var escrito = CampoNombrePlantilla.Text.Trim();
        var nombre = string.IsNullOrWhiteSpace(escrito)
            ? _plantilla.Nombre
            : NombreLibre(escrito, _plantilla.Id);
        // The final name is written back, so the field shows the suffix that NombreLibre added,
        // such as "Boda (2)".
        CampoNombrePlantilla.Text = nombre;
        if (nombre == _plantilla.Nombre) return;   // no es un cambio real: no se apunta
        // A real rename is its own undo step: Apuntar, then the change, then Marcar.
        Apuntar();
        _plantilla.Nombre = nombre;
        Marcar();
    }

    private void AlTeclearElNombre(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Escape)) return;
        // Con Escape se pinta de nuevo el nombre del modelo; con las dos se devuelve el foco al editor.
        if (e.Key == Key.Escape && _plantilla != null)
            CampoNombrePlantilla.Text = _plantilla.Nombre;
        Keyboard.ClearFocus();      // el LostFocus vuelca lo que se hubiera escrito al modelo
        // Focus goes back to the editor, so arrows and shortcuts reach AlTeclaDelEditor and not
        // the field.
        Focus();
        e.Handled = true;
    }

    private async void AlDescartar(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null || !HayCambios) return;
        if (!await DialogoTexto.ConfirmarAsync(this,
            Textos.T("Pla_Descartar_Titulo"), Textos.T("Pla_Descartar_Pregunta", _plantilla.Nombre),
            Textos.T("Pla_Descartar"))) return;
        // The discarded state goes onto the undo stack, so Ctrl+Z brings the changes back.
        Apilar(JsonTorvoTec.Serializar(_plantilla));   // para deshacer el descarte, si hiciera falta
        _rehacer.Clear();
        // Restaurar also sets _ultimoEstado to the saved JSON, so the next change is measured from
        // there.
        Restaurar(_guardado);
    }

    /// <summary>
    /// Pregunta qué hacer con los cambios sin guardar. True si se sigue (guardados o no),
    /// false si se ha cancelado y hay que quedarse donde estaba.
    /// </summary>
    private async Task<bool> ResolverCambiosAsync()
    {
        // Por si venimos del campo con el texto todavía sin volcar al modelo.
        Keyboard.ClearFocus();
        if (_plantilla == null || !HayCambios) return true;
        var guardar = await DialogoTexto.ConfirmarOSeguirAsync(this,
            Textos.T("Pla_SinGuardar_Titulo"), Textos.T("Pla_SinGuardar_Pregunta", _plantilla.Nombre),
            Textos.T("Pla_Guardar"), Textos.T("Pla_NoGuardar"));
        // null means the dialog was cancelled, and the editor stays where it was.
        if (guardar == null) return false;
        // If Guardar fails (no photos or a disk error), the answer is treated like a cancel.
        if (guardar == true) return Guardar();
        // "Don't save" puts back the last saved JSON before leaving.
        Restaurar(_guardado);
        return true;
    }

    /// <summary>Enciende o apaga los botones de la barra según los cambios y el historial.</summary>
    private void MostrarEstado()
    {
        if (_plantilla == null) return;
        var cambios = HayCambios;
        // A draft is identified by reference and not by id.
        var borrador = ReferenceEquals(_plantilla, _borrador);
        // Un borrador nuevo no tiene cambios, pero todavía no existe en el evento: se puede guardar.
        BotonGuardar.IsEnabled = cambios || borrador;
        // Un borrador no se ha guardado nunca: no hay fichero que borrar, así que el botón se apaga.
        BotonEliminarPlantilla.IsEnabled = !borrador;
        BotonDescartar.IsEnabled = cambios;
        // The undo and redo buttons only show whether the stacks are empty.
        BotonDeshacer.IsEnabled = _deshacer.Count > 0;
        BotonRehacer.IsEnabled = _rehacer.Count > 0;
    }

    // ---------- Deshacer y rehacer ----------

    /// <summary>
    /// Marca que el próximo cambio empieza un paso nuevo del deshacer. Se llama en cuanto empieza
    /// a tocarse algo: un clic, una tecla de flecha, una capa que entra.
    /// </summary>
    private void Apuntar() => _pasoNuevo = true;

    /// <summary>
    /// Anota un paso de deshacer si el modelo ha cambiado respecto al último estado apuntado y
    /// refresca la barra.
    /// </summary>
    private void Marcar()
    {
        if (_plantilla == null) return;
        // Every change serialises the whole template to decide whether anything really changed.
        var estado = JsonTorvoTec.Serializar(_plantilla);
        if (estado != _ultimoEstado)
        {
            // Los cambios seguidos, con menos de ocho décimas de segundo entre uno y otro y sin un
            // paso nuevo apuntado, van en un mismo paso. Sin esto, cada letra sería un paso del deshacer.
            var delMismoGesto = !_pasoNuevo && DateTime.Now - _ultimoCambio < TimeSpan.FromMilliseconds(800);
            if (!delMismoGesto)
            {
                // The previous state is pushed, not the new one, so undo goes back to where the
                // gesture started.
                Apilar(_ultimoEstado);
                _rehacer.Clear();       // un cambio nuevo invalida lo ya deshecho
            }
            // During a merged gesture only _ultimoEstado moves; the step pushed at its start stays
            // in place.
            _ultimoEstado = estado;
            _ultimoCambio = DateTime.Now;
            _pasoNuevo = false;
        }
        MostrarEstado();
    }

    private void Apilar(string estado)
    {
        _deshacer.Push(estado);
        // Trimming keeps the newest steps. With 201 entries, the oldest one is dropped.
        if (_deshacer.Count <= PasosDeHistorial) return;
        // El Stack no deja recortar por abajo: se vuelca, se quedan los pasos de arriba y se rehace.
        var conservar = _deshacer.Take(PasosDeHistorial).Reverse().ToList();
        _deshacer.Clear();
        foreach (var paso in conservar) _deshacer.Push(paso);
    }

    private void AlDeshacer(object sender, RoutedEventArgs e) => Deshacer();
    private void AlRehacer(object sender, RoutedEventArgs e) => Rehacer();

    private void Deshacer()
    {
        if (_plantilla == null || _deshacer.Count == 0) return;
        // The current state goes onto redo first, so Rehacer can come back to it.
        _rehacer.Push(JsonTorvoTec.Serializar(_plantilla));
        Restaurar(_deshacer.Pop());
    }

    private void Rehacer()
    {
        if (_plantilla == null || _rehacer.Count == 0) return;
        // The current state goes onto undo before the redo step is applied.
        _deshacer.Push(JsonTorvoTec.Serializar(_plantilla));
        Restaurar(_rehacer.Pop());
    }

    /// <summary>
    /// Vuelve a poner la plantilla guardada en el JSON. Si es la misma plantilla, copia los valores
    /// sin sustituir el objeto; si es otra, la reemplaza. La capa elegida se recupera por su id.
    /// </summary>
    private void Restaurar(string json)
    {
        // Unreadable JSON leaves the template as it is.
        if (JsonTorvoTec.Deserializar<Plantilla>(json) is not { } desde)
            return;
        if (_plantilla != null && desde.Id == _plantilla.Id)
        {
            // For the same id, the values are copied into the existing object. The reference
            // checks against _borrador therefore keep working.
            foreach (var propiedad in typeof(Plantilla).GetProperties()
                .Where(p => p.CanRead && p.CanWrite))
                propiedad.SetValue(_plantilla, propiedad.GetValue(desde));
        }
        else
        {
            // A different id replaces the open template.
            _plantilla = desde;
        }
        // The layer objects are new after deserialising, so the selection is recovered by id and
        // not by reference.
        var idSeleccionada = _seleccionada?.Id;
        _seleccionada = null;
        // The next Marcar compares against the restored state, so restoring pushes no step of its
        // own.
        _ultimoEstado = json;
        _pasoNuevo = true;
        MostrarDiseno();
        Redibujar();
        MostrarEstado();
        MostrarBiblioteca();          // si el paso cambia el fondo o el marco, la biblioteca lo refleja
        // With no id to look for, nothing is selected.
        Seleccionar(_plantilla?.Capas.FirstOrDefault(c =>
            idSeleccionada != null && c.Id == idSeleccionada));
    }

    /// <summary>
    /// Engancha a los campos fijos los manejadores que vuelcan su valor al modelo, y termina el
    /// arrastre si el lienzo pierde la captura del ratón.
    /// </summary>
    private void SuscribirCampos()
    {
        // ValorCambiado only fires for changes made in the picker, so setting
        // CampoColorFondo.Valor from code does not reach GuardarDiseno.
        CampoColorFondo.ValorCambiado += _ => GuardarDiseno();
        // If the canvas loses capture in any way, the drag also ends; otherwise _accion would stay
        // active with no button held.
        Lienzo.LostMouseCapture += (_, _) => TerminarArrastre();
        foreach (var campo in new[] { CampoX, CampoY, CampoAncho, CampoAlto, CampoRotar })
            campo.TextChanged += (_, _) => GuardarPropiedades();
    }

    /// <summary>
    /// Pinta en el panel de Diseño la plantilla abierta: tamaño de papel y color de fondo. Mientras
    /// pinta, los manejadores no vuelven a aplicar los valores.
    /// </summary>
    private void MostrarDiseno()
    {
        if (_plantilla == null) return;
        // _cargando keeps the SelectionChanged raised by RellenarFormatos from reaching
        // AlCambiarTamanoPapel.
        _cargando = true;
        try
        {
            RellenarFormatos();
            CampoColorFondo.Valor = _plantilla.ColorDeFondo;
        }
        finally { _cargando = false; }
    }

    /// <summary>Vuelca el panel de Diseño en la plantilla abierta. Solo el color de fondo.</summary>
    private void GuardarDiseno()
    {
        if (_cargando || _plantilla == null) return;
        // A blank colour is ignored and the previous one is kept.
        if (!string.IsNullOrWhiteSpace(CampoColorFondo.Valor))
            _plantilla.ColorDeFondo = CampoColorFondo.Valor;
        Redibujar();
        Marcar();
    }

    /// <summary>
    /// Cambiar de papel deja las capas fuera de sitio, así que, si hay capas, se pregunta y se vacía
    /// el lienzo. False si el usuario ha cancelado.
    /// </summary>
    private async Task<bool> ReiniciarSiHayCapasAsync(string nuevo)
    {
        // With no layers there is nothing to lose, so the change goes ahead without asking.
        if (_plantilla == null || _plantilla.Capas.Count == 0) return true;
        // Sin pregunta, un clic de más vaciaba todo lo montado.
        if (!await DialogoTexto.ConfirmarAsync(this,
            Textos.T("Pla_CambiarPapel_Titulo"), Textos.T("Pla_CambiarPapel_Pregunta", nuevo),
            Textos.T("Pla_CambiarPapel_Aceptar")))
        { MostrarDiseno(); return false; }
        // This clearing also removes the background and frame images.
        Apuntar();                          // vaciarlo también es un cambio que se puede deshacer
        _plantilla.Capas.Clear();
        _seleccionada = null;
        return true;
    }

    /// <summary>Pone en el desplegable los papeles elegibles y marca el de la plantilla abierta.</summary>
    private void RellenarFormatos()
    {
        if (_plantilla == null) return;
        var actual = FormatosDePapel.De(_plantilla);
        // Un papel que no está en la lista de formatos se añade al final para poder verlo elegido.
        IReadOnlyList<FormatoDePapel> formatos =
            FormatosDePapel.Todos.Contains(actual) ? FormatosDePapel.Todos : [.. FormatosDePapel.Todos, actual];

        ListaTamanoPapel.Items.Clear();
        foreach (var formato in formatos)
            ListaTamanoPapel.Items.Add(new ComboBoxItem
            {
                Content = FormatosDePapel.Etiqueta(formato),
                Tag = formato
            });
        // The added extra paper is the last item, so IndexOf finds it there.
        ListaTamanoPapel.SelectedIndex = formatos.ToList().IndexOf(actual);
    }

    /// <summary>Vuelca el formato elegido en la plantilla abierta: papel, orientación y tamaño en píxeles.</summary>
    private async void AlCambiarTamanoPapel(object sender, SelectionChangedEventArgs e)
    {
        if (_cargando || _plantilla == null) return;
        // Items always carry their FormatoDePlapel in Tag; anything else is ignored.
        if (ListaTamanoPapel.SelectedItem is not ComboBoxItem { Tag: FormatoDePapel formato } elegido) return;
        // Picking the paper the template already has changes nothing.
        if (formato == FormatosDePapel.De(_plantilla)) return;

        if (!await ReiniciarSiHayCapasAsync(elegido.Content?.ToString() ?? string.Empty)) return;
        // The clearing and the resize land in one undo step, because Marcar only runs inside
        // Redibujar below.
        Apuntar();
        _plantilla.TamanoPapel = formato.Papel;
        _plantilla.Orientacion = formato.Orientacion;
        // The pixel size is the format size times the resolution. For example, Ancho 6 at
        // Resolucion 300 gives 1800.
        _plantilla.AnchoPx = (int)Math.Round(formato.Ancho * _plantilla.Resolucion);
        _plantilla.AltoPx = (int)Math.Round(formato.Alto * _plantilla.Resolucion);
        // MostrarDiseno rebuilds the list, so the selection shows the new paper.
        MostrarDiseno();
        Redibujar();
        // The zoom is refitted because the paper has changed size.
        AjustarZoom();
        MostrarBiblioteca();
    }

    /// <summary>Vuelve a pintar el lienzo y apunta el cambio del modelo.</summary>
    private void Redibujar()
    {
        PintarLienzo();
        Marcar();
    }

    /// <summary>
    /// Reconstruye el lienzo desde la plantilla: limpia los elementos y los vuelve a crear.
    /// </summary>
    private void PintarLienzo()
    {
        // Clearing Children also removes the selection frame, the handles and the guides.
        // DibujarSeleccion adds the first two back below.
        Lienzo.Children.Clear();
        // _capas is rebuilt, which drops the list's selection. SincronizarListaDeCapas puts it
        // back.
        _capas.Clear();
        if (_plantilla == null) return;

        Lienzo.Width = _plantilla.AnchoPx;
        Lienzo.Height = _plantilla.AltoPx;
        // An unreadable background colour falls back to white on screen only; the model keeps what
        // was written.
        try { Lienzo.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_plantilla.ColorDeFondo)); }
        catch (FormatException) { Lienzo.Background = Brushes.White; }

        // Las máscaras de alfa son de los dibujos de antes: se rehacen con los nuevos.
        _alfas.Clear();
        foreach (var capa in _plantilla.Capas)
        {
            if (!capa.Visible) continue;           // una capa oculta no se dibuja en el lienzo
            // Layer types with no drawing are skipped on the canvas but still get an entry in the
            // list.
            var dibujo = Dibujar(capa);
            if (dibujo == null) continue;
            Canvas.SetLeft(dibujo, capa.X);
            Canvas.SetTop(dibujo, capa.Y);
            // Width and height are at least 1 pixel, even when the model holds 0 or a negative
            // value.
            dibujo.Width = Math.Max(1, capa.Ancho);
            dibujo.Height = Math.Max(1, capa.Alto);
            // Tag links each element to its layer. Clicks, hit tests and drag updates all find the
            // layer through it.
            dibujo.Tag = capa;
            // El giro se aplica en torno al centro de la caja.
            if (Math.Abs(capa.RotacionGrados) > 0.01)
            {
                // The turn is about the centre, and it is a render transform, so Left, Top and
                // size stay unrotated.
                dibujo.RenderTransformOrigin = new Point(0.5, 0.5);
                dibujo.RenderTransform = new RotateTransform(capa.RotacionGrados);
            }
            // Las capas bloqueadas se ven en el lienzo, pero no reciben el clic.
            dibujo.IsHitTestVisible = !capa.Bloqueada;
            // Handlers go on new elements only; the old ones leave with Children.Clear.
            dibujo.MouseLeftButtonDown += AlPulsarCapa;
            Lienzo.Children.Add(dibujo);
        }

        // la capa que se ve delante es la que figura arriba en la lista de capas
        foreach (var capa in _plantilla.Capas.AsEnumerable().Reverse())
            _capas.Add(new FichaDeCapa(capa, MiniaturaDeLaCapa(capa)));
        // DibujarSeleccion runs after the canvas is rebuilt, so the frame and handles sit above
        // the new elements.
        DibujarSeleccion();
        SincronizarListaDeCapas();
    }

    private const int LadoDeMiniatura = 64;

    /// <summary>
    /// La miniatura de una capa para la lista de capas: se dibuja su caja aparte y se copia a escala
    /// en un mapa de bits de como mucho 64×64. Null si no se puede dibujar.
    /// </summary>
    private ImageSource? MiniaturaDeLaCapa(Capa capa)
    {
        try
        {
            // This draws a separate element, not the one on the canvas, so the canvas layout is
            // not disturbed.
            var caja = Dibujar(capa);
            if (caja == null) return null;
            var w = Math.Max(1, capa.Ancho);
            var h = Math.Max(1, capa.Alto);
            caja.Width = w;
            caja.Height = h;
            // La caja no está en ningún árbol visual, así que no se mide sola: se mide y se coloca a mano.
            caja.Measure(new Size(w, h));
            caja.Arrange(new Rect(0, 0, w, h));
            caja.UpdateLayout();
            // The thumbnail keeps the aspect ratio. A 1800×1200 layer gives a scale of 64/1800 and
            // a 64×43 thumbnail.
            var escala = Math.Min(LadoDeMiniatura / w, LadoDeMiniatura / h);
            // Each side is at least 1 pixel, which RenderTargetBitmap requires.
            var (ancho, alto) = ((int)Math.Max(1, Math.Round(w * escala)), (int)Math.Max(1, Math.Round(h * escala)));
            var dibujo = new DrawingVisual();
            using (var dc = dibujo.RenderOpen())
                dc.DrawRectangle(new VisualBrush(caja), null, new Rect(0, 0, ancho, alto));
            // At 96 DPI the bitmap's pixels match device-independent units one to one.
            var destino = new RenderTargetBitmap(ancho, alto, 96, 96, PixelFormats.Pbgra32);
            destino.Render(dibujo);
            // The frozen bitmap can be kept in FichaDeCapa without holding the visual tree.
            destino.Freeze();
            return destino;
        }
        catch (Exception error) when (error is IOException or NotSupportedException or OverflowException)
        { return null; }
    }

    /// <summary>La caja que en el editor representa a una capa: su forma, su borde y su color.</summary>
    private FrameworkElement? Dibujar(Capa capa) => capa switch
    {
        CapaFoto foto => new Border
        {
            Background = new SolidColorBrush(ColoresDeFoto[(foto.Indice - 1 + ColoresDeFoto.Length) % ColoresDeFoto.Length]),
            Child = new TextBlock
            {
                Text = foto.Indice.ToString(),
                FontSize = Math.Max(20, capa.Alto / 4),
                Foreground = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        },
        CapaImagen imagen => new Border
        {
            // el recorte se hace en el Border que envuelve la imagen
            ClipToBounds = true,
            Child = new Image
            {
                Source = CargarImagen(imagen.Ruta),
                Stretch = imagen.Ajuste switch { "rellenar" => Stretch.UniformToFill, "estirar" => Stretch.Fill, _ => Stretch.Uniform },
                Opacity = Math.Clamp(imagen.Opacidad, 0, 1)
            }
        },
        CapaTexto texto => DibujarTexto(texto),
        CapaFigura figura => DibujarFigura(figura),
        CapaCodigoQr codigo => new Image
        {
            // sin contenido se pinta un código de muestra medio transparente
            Source = ImagenDeQr(codigo.Contenido),
            Opacity = string.IsNullOrWhiteSpace(codigo.Contenido) ? 0.25 : 1,
            Stretch = Stretch.Fill
        },
        CapaDatoSesion dato => new TextBlock
        {
            // un valor de ejemplo: hasta que hay una sesión no hay nada real que mostrar
            Text = EjemploDe(dato),
            FontFamily = FamiliaDeFuente.De(dato.Fuente),
            FontSize = Math.Max(1, dato.Tamano),
            Foreground = Pincel(dato.Color, Brushes.Black),
            TextAlignment = System.Windows.TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        },
        _ => null
    };

    /// <summary>
    /// Dibuja el texto de una capa con un TextBlock. La altura de línea sale de PintorDeTexto, la
    /// misma medida que se usa al imprimir, para que el editor coincida con la copia impresa.
    /// </summary>
    private static FrameworkElement DibujarTexto(CapaTexto texto)
    {
        // Wrapping and a fixed line height let lines break and stack as in the printed copy.
        var etiqueta = new TextBlock
        {
            Text = texto.Texto,
            FontFamily = FamiliaDeFuente.De(texto.Fuente),
            FontWeight = texto.Negrita ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = texto.Cursiva ? FontStyles.Italic : FontStyles.Normal,
            TextDecorations = texto.Subrayado ? System.Windows.TextDecorations.Underline : null,
            FontSize = Math.Max(1, texto.Tamano),
            Foreground = Pincel(texto.Color, Brushes.Black),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            LineHeight = Math.Max(1f, PintorDeTexto.MedirLinea(
                texto.Fuente, texto.Negrita, texto.Cursiva,
                Math.Max(1, texto.Tamano), texto.Texto).Item1)
        };
        // Any value other than "izquierda" or "derecha" is centred.
        etiqueta.TextAlignment = texto.AlineacionHorizontal switch
        {
            "izquierda" => System.Windows.TextAlignment.Left,
            "derecha" => System.Windows.TextAlignment.Right,
            _ => System.Windows.TextAlignment.Center
        };
        // Stretch gives the TextBlock the full box width, so TextAlignment has room to act.
        etiqueta.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Any value other than "arriba" or "abajo" is centred vertically.
        etiqueta.VerticalAlignment = texto.AlineacionVertical switch
        {
            "arriba" => VerticalAlignment.Top,
            "abajo" => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Center
        };
        // La sombra del texto, si la lleva.
        if (texto.Sombra is { Habilitada: true } s)
            etiqueta.Effect = new DropShadowEffect
            {
                Color = (Pincel(s.Color, Brushes.Black) as SolidColorBrush)?.Color ?? Colors.Black,
                Direction = -s.AnguloGrados,
                ShadowDepth = s.Distancia,
                BlurRadius = s.Extension
            };
        // detrás del texto, del color elegido: así se lee sobre una foto cargada
        return new Border
        {
            Background = string.IsNullOrWhiteSpace(texto.ColorFondo)
                             ? Brushes.Transparent
                             : Pincel(texto.ColorFondo, Brushes.Transparent),
            ClipToBounds = true,
            Child = etiqueta
        };
    }

    /// <summary>
    /// La caja de una figura. Una línea es un rectángulo del grosor del borde, centrado en la caja y
    /// pintado con el color del borde (o con el de relleno si no lleva borde).
    /// </summary>
    private static FrameworkElement DibujarFigura(CapaFigura figura)
    {
        // A missing or unreadable fill is painted black.
        var relleno = Pincel(figura.ColorRelleno, Brushes.Black);
        // A stroke with no thickness is not drawn at all.
        WpfBrush? trazo = figura.Trazo is { Grosor: > 0 } t ? Pincel(t.Color, Brushes.Transparent) : null;
        var grosor = figura.Trazo?.Grosor ?? 0;

        if (figura.Forma == "linea")
        {
            // The line ignores the fill Path and is drawn as one bar in a Grid, so opacity goes on
            // the Grid.
            var grid = new Grid { Opacity = Math.Clamp(figura.Opacidad, 0, 1) };
            // The bar's height is the stroke thickness, or 4 when there is no Trazo. It takes the
            // stroke colour only when Grosor is greater than 0.
            grid.Children.Add(new Rectangle
            {
                Height = figura.Trazo is { } grosorDeLinea ? Math.Max(0, grosorDeLinea.Grosor) : 4,   // centrado en Y
                VerticalAlignment = VerticalAlignment.Center,
                Fill = figura.Trazo is { Grosor: > 0 } c ? Pincel(c.Color, relleno) : relleno
            });
            return grid;
        }

        // The geometry is built at the layer's size, and Stretch.Fill scales it to the box when
        // the box changes.
        var caja = new System.Windows.Shapes.Path
        {
            Data = GeometriaDeFigura(figura.Forma, Math.Max(1, figura.Ancho), Math.Max(1, figura.Alto), figura.RadioEsquinas),
            Stretch = Stretch.Fill,
            Fill = relleno,
            Stroke = trazo,
            StrokeThickness = grosor,
            Opacity = Math.Clamp(figura.Opacidad, 0, 1)
        };
        return caja;
    }

    /// <summary>
    /// Unknown shape names draw a plain rectangle.
    /// </summary>
    private static Geometry GeometriaDeFigura(string forma, double ancho, double alto, double radio) => forma switch
    {
        "elipse" => new EllipseGeometry(new Rect(0, 0, ancho, alto)),
        "redondeado" => new RectangleGeometry(new Rect(0, 0, ancho, alto),
            Math.Clamp(radio, 0, Math.Min(ancho, alto) / 2), Math.Clamp(radio, 0, Math.Min(ancho, alto) / 2)),
        "triangulo" => Geometry.Parse(FormattableString.Invariant($"M {ancho / 2},0 L {ancho},{alto} L 0,{alto} Z")),
        "estrella" => Estrella(ancho, alto),
        _ => new RectangleGeometry(new Rect(0, 0, ancho, alto))
    };

    /// <summary>Diez vértices alternando radio exterior (la mitad de la caja) e interior (un cuarto), con la punta hacia arriba.</summary>
    private static Geometry Estrella(double ancho, double alto)
    {
        var geometria = new StreamGeometry();
        using (var e = geometria.Open())
        {
            for (var i = 0; i < 10; i++)
            {
                // Even vertices use the outer radius and odd ones the inner. Vertex 0 at −90° sits
                // at the top centre, (ancho/2, 0).
                var radio = i % 2 == 0 ? 0.5 : 0.25;
                // Each step adds 36°, so ten vertices close the circle.
                var angulo = -Math.PI / 2 + i * Math.PI / 5;
                var punto = new Point(ancho / 2 + radio * ancho * Math.Cos(angulo),
                                      alto / 2 + radio * alto * Math.Sin(angulo));
                if (i == 0) e.BeginFigure(punto, isFilled: true, isClosed: true);
                else e.LineTo(punto, isStroked: true, isSmoothJoin: false);
            }
        }
        // The frozen geometry is shared by the Path and cannot change afterwards.
        geometria.Freeze();
        return geometria;
    }

    /// <summary>
    /// Valor de ejemplo de un dato: el de una sesión de muestra, para ver cómo queda la capa sin
    /// tener que imprimir.
    /// </summary>
    private static string EjemploDe(CapaDatoSesion dato)
    {
        // The sample session is always number 1, with a sample event name, so every data layer
        // shows something readable.
        var contexto = new ContextoDeSesion { NumeroDeSesion = 1, NombreDelEvento = Textos.T("Pla_Evento_Muestra") };
        return contexto.Campo(dato.Campo, dato.Formato);
    }

    /// <summary>
    /// El pincel de un color escrito; el indicado por defecto si viene vacío o mal escrito.
    /// </summary>
    private static Brush Pincel(string color, Brush porDefecto)
    {
        // A blank colour gives the default; an unreadable one does too, through the
        // FormatException.
        try { return string.IsNullOrWhiteSpace(color) ? porDefecto : new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
        catch (FormatException) { return porDefecto; }
    }

    /// <summary>Carga el dibujo de una capa de imagen a través de la caché de la biblioteca.</summary>
    private static BitmapSource CargarImagen(string ruta) =>
        TorvoTec.App.Controles.ImagenesDeBiblioteca.Cargar(ruta);

    /// <summary>
    /// El código QR de una capa, con la insignia de sesión. Sin contenido se genera uno de muestra.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? ImagenDeQr(string contenido)
    {
        // An empty QR gets a fixed sample text so the layer is never blank.
        var png = GeneradorDeQr.Png(string.IsNullOrWhiteSpace(contenido) ? "TorvoTec" : contenido,
            8, Controles.ImagenDeQr.Insignia(TipoDeQr.Sesion));
        // Without a PNG the layer has no image.
        if (png == null) return null;
        var imagen = new System.Windows.Media.Imaging.BitmapImage();
        imagen.BeginInit();
        // OnLoad decodes at EndInit, so the image does not depend on the stream afterwards.
        imagen.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        imagen.StreamSource = new MemoryStream(png);
        imagen.EndInit();
        // The image is frozen so it can be shared.
        imagen.Freeze();
        return imagen;
    }

    // ---------- Selección y movimiento en el lienzo ----------

    private enum Accion { Ninguna, Mover, Redimensionar }

    /// <summary>Tamaño mínimo de una capa, lado de los tiradores y margen de los campos.</summary>
    private const double TamanoMinimo = 10;

    /// <summary>El marco de la capa elegida y los ocho tiradores, que van en el lienzo.</summary>
    private Rectangle? _marco;
    private readonly List<Rectangle> _tiradores = [];

    private Accion _accion;
    private Point _puntoInicial;
    private Rect _rectInicial;
    /// <summary>
    /// -1 means no handle is being dragged.
    /// </summary>
    private int _tirador = -1;

    /// <summary>El canal alfa de cada dibujo del lienzo, para saber si un clic cae en un hueco.</summary>
    private readonly Dictionary<BitmapSource, byte[]> _alfas = [];

    /// <summary>Las guías de alineación que se ven mientras se arrastra.</summary>
    private readonly List<Line> _guias = [];

    /// <summary>Dibuja el marco y los ocho tiradores sobre la capa elegida.</summary>
    private void DibujarSeleccion()
    {
        // The old frame and handles are removed first; this method also runs after a zoom without
        // rebuilding the canvas.
        if (_marco != null) Lienzo.Children.Remove(_marco);
        foreach (var tirador in _tiradores) Lienzo.Children.Remove(tirador);
        _marco = null;
        _tiradores.Clear();
        if (_seleccionada == null) return;

        // los tiradores tienen el mismo tamaño en pantalla sea cual sea el zoom
        var grosor = 2 / Zoom.ScaleX;
        // The handle side is divided by the zoom. At 0.5, the side is 20 canvas pixels, which is
        // 10 on screen.
        var lado = TamanoMinimo / Zoom.ScaleX;
        _marco = new Rectangle
        {
            Stroke = (Brush)FindResource("PincelAcento"),
            StrokeThickness = grosor,
            StrokeDashArray = [4, 3],
            Fill = Brushes.Transparent,
            IsHitTestVisible = false,
            Width = Math.Max(1, _seleccionada.Ancho),
            Height = Math.Max(1, _seleccionada.Alto)
        };
        Canvas.SetLeft(_marco, _seleccionada.X);
        Canvas.SetTop(_marco, _seleccionada.Y);
        // Layers stay at Z 0. Guides are at 8999, the frame at 9000 and the handles at 9001, so
        // handles get the click.
        Panel.SetZIndex(_marco, 9000);
        Lienzo.Children.Add(_marco);

        // una capa bloqueada no lleva tiradores: no se le cambia el tamaño
        if (_seleccionada.Bloqueada) return;

        // Handle indices 0–7 must match PosicionDeTirador, CursorDe and the index checks in
        // Redimensionar.
        for (var i = 0; i < 8; i++)
        {
            var tirador = new Rectangle
            {
                Width = lado,
                Height = lado,
                Fill = (Brush)FindResource("PincelAcento"),
                Stroke = Brushes.White,
                StrokeThickness = grosor / 2,
                Cursor = CursorDe(i),
                Tag = i
            };
            // Each handle's Tag holds its index, which AlPulsarTirador reads.
            var (x, y) = PosicionDeTirador(i, _seleccionada, lado);
            Canvas.SetLeft(tirador, x);
            Canvas.SetTop(tirador, y);
            Panel.SetZIndex(tirador, 9001);
            tirador.MouseLeftButtonDown += AlPulsarTirador;
            _tiradores.Add(tirador);
            Lienzo.Children.Add(tirador);
        }
    }

    /// <summary>
    /// Dónde queda cada tirador: en las esquinas y a la mitad de cada lado, en el sentido del reloj
    /// desde la esquina de arriba a la izquierda.
    /// </summary>
    private static (double x, double y) PosicionDeTirador(int indice, Capa capa, double lado)
    {
        // Cada tirador se centra en su punto: se resta medio lado.
        var media = lado / 2;
        // For a layer at x 100, 200 wide, with a 10-pixel handle: left 95, centre 195, right 295.
        var izquierda = capa.X - media;
        var centroX = capa.X + capa.Ancho / 2 - media;
        var derecha = capa.X + capa.Ancho - media;
        var arriba = capa.Y - media;
        var centroY = capa.Y + capa.Alto / 2 - media;
        var abajo = capa.Y + capa.Alto - media;
        // Index 7, and any out-of-range value, goes to the middle of the left side.
        return indice switch
        {
            0 => (izquierda, arriba),
            1 => (centroX, arriba),
            2 => (derecha, arriba),
            3 => (derecha, centroY),
            4 => (derecha, abajo),
            5 => (centroX, abajo),
            6 => (izquierda, abajo),
            _ => (izquierda, centroY)
        };
    }

    /// <summary>
    /// Opposite corners share a cursor: 0 and 4 are top-left and bottom-right, 2 and 6 the other
    /// diagonal.
    /// </summary>
    private static Cursor CursorDe(int indice) => indice switch
    {
        0 or 4 => Cursors.SizeNWSE,
        2 or 6 => Cursors.SizeNESW,
        1 or 5 => Cursors.SizeNS,
        _ => Cursors.SizeWE
    };

    /// <summary>
    /// Elige la capa pulsada y empieza a moverla. Si la capa es transparente en ese punto, el clic
    /// pasa a la capa de debajo que tenga píxeles allí.
    /// </summary>
    private void AlPulsarCapa(object sender, MouseButtonEventArgs e)
    {
        // Only canvas elements carry a Capa in Tag; the frame, handles and guides are ignored.
        if (sender is not FrameworkElement { Tag: Capa capa } elemento) return;
        // The local point is in the element's own units, which EsTransparente scales to pixels.
        if (EsTransparente(elemento, e.GetPosition(elemento)))
        {
            // The search below uses canvas coordinates, not coordinates local to the element.
            if (CapaBajoElPunto(e.GetPosition(Lienzo), elemento) is not
                    { Tag: Capa debajo } hueco)
            {
                // Debajo no hay ninguna capa con píxeles en ese punto: se quita la selección.
                Seleccionar(null);
                e.Handled = true;
                return;
            }
            elemento = hueco;
            capa = debajo;
        }
        // Una capa bloqueada no se mueve con el ratón.
        if (capa.Bloqueada) return;
        Seleccionar(capa);
        Apuntar();           // el arrastre que empieza es un paso nuevo del deshacer
        _accion = Accion.Mover;
        // Moves are measured from the press point and the box at that moment, so rounding does not
        // build up between moves.
        _puntoInicial = e.GetPosition(Lienzo);
        _rectInicial = new Rect(capa.X, capa.Y, capa.Ancho, capa.Alto);
        // The canvas holds the capture, so moves and the release still arrive outside it.
        Lienzo.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// True si el elemento es una imagen y el punto cae en un píxel casi transparente o fuera de
    /// ella. El canal alfa de cada dibujo se saca una vez y se guarda en <see cref="_alfas"/>.
    /// </summary>
    private bool EsTransparente(FrameworkElement elemento, Point local)
    {
        // Anything that is not itself an Image counts as solid.
        if (elemento is not Image { Source: BitmapSource dibujo }) return false;
        // Before layout there is no size to scale by, so the element counts as solid.
        if (elemento.ActualWidth <= 0 || elemento.ActualHeight <= 0) return false;
        // The local point is scaled to source pixels. On a 200-wide element showing a 1000-pixel
        // image, x 50 becomes pixel 250.
        var x = (int)(local.X / elemento.ActualWidth * dibujo.PixelWidth);
        var y = (int)(local.Y / elemento.ActualHeight * dibujo.PixelHeight);
        // A point outside the bitmap counts as a hole.
        if (x < 0 || y < 0 || x >= dibujo.PixelWidth || y >= dibujo.PixelHeight) return true;
        if (!_alfas.TryGetValue(dibujo, out var alfas))
        {
            // Copiar los píxeles es caro: se hace una sola vez por dibujo y se guarda solo el alfa.
            var bgra = new FormatConvertedBitmap(dibujo, PixelFormats.Bgra32, null, 0);
            var ancho = bgra.PixelWidth;
            var alto = bgra.PixelHeight;
            var datos = new byte[ancho * alto * 4];
            // The stride is 4 bytes per pixel with no padding.
            bgra.CopyPixels(datos, ancho * 4, 0);
            alfas = new byte[ancho * alto];
            for (var i = 0; i < alfas.Length; i++) alfas[i] = datos[i * 4 + 3];
            // The key is the BitmapSource instance. PintarLienzo empties the dictionary on every
            // redraw.
            _alfas[dibujo] = alfas;
        }
        // An alpha below 16 out of 255 counts as a hole.
        return alfas[y * dibujo.PixelWidth + x] < 16;
    }

    /// <summary>La capa de más arriba, sin contar la excluida, que tiene un píxel no transparente en ese punto.</summary>
    private FrameworkElement? CapaBajoElPunto(Point punto, FrameworkElement excluida)
    {
        // Later children are drawn on top, so walking backwards finds the topmost layer first.
        foreach (var elemento in Lienzo.Children.OfType<FrameworkElement>().Reverse())
        {
            if (ReferenceEquals(elemento, excluida) || elemento.Tag is not Capa) continue;
            var izquierda = Canvas.GetLeft(elemento);
            var arriba = Canvas.GetTop(elemento);
            // The test box is Left/Top with the Width/Height set in PintarLienzo; the render
            // rotation plays no part.
            var sitio = new Rect(izquierda, arriba, elemento.Width, elemento.Height);
            if (sitio.Contains(punto) &&
                !EsTransparente(elemento, new Point(punto.X - izquierda, punto.Y - arriba)))
                return elemento;
        }
        return null;
    }

    private void AlPulsarTirador(object sender, MouseButtonEventArgs e)
    {
        // Handles exist only while something is selected.
        if (sender is not Rectangle { Tag: int indice } || _seleccionada == null) return;
        Apuntar();
        _accion = Accion.Redimensionar;
        _tirador = indice;
        _puntoInicial = e.GetPosition(Lienzo);
        // A resize, like a move, is worked out from the box at the moment of the press.
        _rectInicial = new Rect(_seleccionada.X, _seleccionada.Y, _seleccionada.Ancho, _seleccionada.Alto);
        Lienzo.CaptureMouse();
        e.Handled = true;
    }

    private void AlPulsarFondo(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the bare canvas clears the selection; clicks that reach layers do not.
        if (ReferenceEquals(e.OriginalSource, Lienzo)) Seleccionar(null);
    }

    private void AlMoverRaton(object sender, MouseEventArgs e)
    {
        // Without a press on a layer or handle, plain moves do nothing.
        if (_accion == Accion.Ninguna || _seleccionada == null) return;
        var punto = e.GetPosition(Lienzo);
        var desplazarX = punto.X - _puntoInicial.X;
        var desplazarY = punto.Y - _puntoInicial.Y;

        if (_accion == Accion.Mover)
        {
            // Las guías imantan los bordes y el centro de la capa contra los del papel y las otras
            // capas. Con Alt pulsado no se imanta.
            var moverResultado = GuiasDeAlineacion.Mover(
                new GuiasDeAlineacion.Caja(_rectInicial.X + desplazarX, _rectInicial.Y + desplazarY,
                    _seleccionada.Ancho, _seleccionada.Alto),
                _plantilla!.AnchoPx, _plantilla.AltoPx, OtrasCajas(), UmbralDeGuia,
                !AltPulsado);
            // Positions are stored as whole pixels.
            _seleccionada.X = Math.Round(moverResultado.Caja.X);
            _seleccionada.Y = Math.Round(moverResultado.Caja.Y);
            DibujarGuias(moverResultado.Guias);
        }
        else
        {
            Redimensionar(desplazarX, desplazarY);
        }
        // During the drag only the selected box moves; the full redraw waits for TerminarArrastre.
        ActualizarElementoSeleccionado();
        MostrarPropiedades();
    }

    /// <summary>
    /// La distancia a la que una guía engancha la caja, en píxeles de la plantilla: se divide por el
    /// zoom para que en pantalla sea la misma a cualquier escala.
    /// </summary>
    private double UmbralDeGuia => 6 / Math.Max(0.01, Zoom.ScaleX);

    /// <summary>True mientras se mantiene pulsada Alt: entonces las guías no imantan.</summary>
    private static bool AltPulsado => (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

    /// <summary>
    /// Snapping targets are every visible layer except the one being moved, including locked ones.
    /// </summary>
    private List<GuiasDeAlineacion.Caja> OtrasCajas() =>
        _plantilla?.Capas.Where(c => c != _seleccionada && c.Visible)
            .Select(c => new GuiasDeAlineacion.Caja(c.X, c.Y, c.Ancho, c.Alto)).ToList() ?? [];

    /// <summary>Dibuja las guías del lienzo: líneas finas que llegan de un borde o centro a otro.</summary>
    private void DibujarGuias(IReadOnlyList<GuiasDeAlineacion.Guia> guias)
    {
        // The previous guides go before the new ones are drawn, so at most one set is ever shown.
        QuitarGuias();
        var pincel = (Brush)FindResource("PincelAcento");
        // el mismo grosor en pantalla sea cual sea el zoom
        var grosor = 1.5 / Math.Max(0.01, Zoom.ScaleX);
        foreach (var guia in guias)
        {
            // A vertical guide has a fixed X and runs from Desde to Hasta in Y; a horizontal one
            // is the reverse.
            var linea = guia.Vertical
                ? new Line { X1 = guia.Posicion, X2 = guia.Posicion, Y1 = guia.Desde, Y2 = guia.Hasta }
                : new Line { Y1 = guia.Posicion, Y2 = guia.Posicion, X1 = guia.Desde, X2 = guia.Hasta };
            linea.Stroke = pincel;
            linea.StrokeThickness = grosor;
            linea.IsHitTestVisible = false;
            Panel.SetZIndex(linea, 8999);   // sobre las capas, bajo el marco y los tiradores
            _guias.Add(linea);
            Lienzo.Children.Add(linea);
        }
    }

    private void QuitarGuias()
    {
        foreach (var linea in _guias) Lienzo.Children.Remove(linea);
        _guias.Clear();
    }

    /// <summary>Cambia el tamaño de la capa según el tirador pulsado y lo que se ha movido el ratón.</summary>
    private void Redimensionar(double dx, double dy)
    {
        if (_seleccionada == null) return;

        // se parte del estado al pulsar
        var x = _rectInicial.X;
        // The box always starts from the press state, so every move recomputes from scratch.
        var y = _rectInicial.Y;
        var ancho = _rectInicial.Width;
        var alto = _rectInicial.Height;
        // Only the edges being pulled are snapped; the opposite edges stay where they are.
        var tirados = GuiasDeAlineacion.Bordes.Ninguno;

        // los tiradores del lado izquierdo y de arriba mueven también la posición de la caja
        if (_tirador is 0 or 6 or 7) { x += dx; ancho -= dx; tirados |= GuiasDeAlineacion.Bordes.Izquierdo; }
        // Dragging the middle of the right side (handle 3) by 30 adds 30 to the width. Dragging
        // the top-left corner by 20 moves x by 20 and takes 20 off the width, so the right edge
        // stays put.
        if (_tirador is 2 or 3 or 4) { ancho += dx; tirados |= GuiasDeAlineacion.Bordes.Derecho; }
        if (_tirador is 0 or 1 or 2) { y += dy; alto -= dy; tirados |= GuiasDeAlineacion.Bordes.Superior; }
        if (_tirador is 4 or 5 or 6) { alto += dy; tirados |= GuiasDeAlineacion.Bordes.Inferior; }

        // TamanoMinimo is passed as the smallest size the snapping may leave.
        var resultado = GuiasDeAlineacion.Redimensionar(new GuiasDeAlineacion.Caja(x, y, ancho, alto),
            tirados, _plantilla!.AnchoPx, _plantilla.AltoPx, OtrasCajas(), UmbralDeGuia, TamanoMinimo,
            // con Alt pulsado los bordes no se imantan
            !AltPulsado);
        // The box is rounded to whole pixels before it is stored.
        _seleccionada.X = Math.Round(resultado.Caja.X);
        _seleccionada.Y = Math.Round(resultado.Caja.Y);
        _seleccionada.Ancho = Math.Round(resultado.Caja.Ancho);
        _seleccionada.Alto = Math.Round(resultado.Caja.Alto);
        DibujarGuias(resultado.Guias);
    }

    /// <summary>Termina el arrastre al soltar el botón sobre el lienzo, que tiene capturado el ratón.</summary>
    private void AlSoltarRaton(object sender, MouseButtonEventArgs e) => TerminarArrastre();

    private void TerminarArrastre()
    {
        // _accion is reset before releasing. ReleaseMouseCapture raises LostMouseCapture, whose
        // handler calls this method again and then returns at once.
        if (_accion == Accion.Ninguna) return;
        _accion = Accion.Ninguna;
        _tirador = -1;
        Lienzo.ReleaseMouseCapture();
        QuitarGuias();
        // Marcar records the drag as one step. The Marcar inside Redibujar then finds no further
        // change.
        Marcar();
        // durante el arrastre solo se mueve la caja: al soltar se reconstruye el lienzo entero
        Redibujar();
    }

    /// <summary>
    /// Lleva a su caja, al marco y a los tiradores la posición y el tamaño de la capa elegida, sin
    /// reconstruir el lienzo mientras dura el arrastre.
    /// </summary>
    private void ActualizarElementoSeleccionado()
    {
        if (_seleccionada == null) return;
        foreach (var elemento in Lienzo.Children.OfType<FrameworkElement>())
        {
            // Elements are matched to the layer by reference on Tag.
            if (!ReferenceEquals(elemento.Tag, _seleccionada)) continue;
            Canvas.SetLeft(elemento, _seleccionada.X);
            Canvas.SetTop(elemento, _seleccionada.Y);
            elemento.Width = Math.Max(1, _seleccionada.Ancho);
            elemento.Height = Math.Max(1, _seleccionada.Alto);
            // Each layer has at most one element, so the search stops at the first match.
            break;
        }
        if (_marco != null)
        {
            Canvas.SetLeft(_marco, _seleccionada.X);
            Canvas.SetTop(_marco, _seleccionada.Y);
            _marco.Width = Math.Max(1, _seleccionada.Ancho);
            _marco.Height = Math.Max(1, _seleccionada.Alto);
        }
        // los tiradores siguen a la caja y conservan su tamaño en pantalla con el zoom
        var lado = TamanoMinimo / Zoom.ScaleX;
        for (var i = 0; i < _tiradores.Count; i++)
        {
            var (x, y) = PosicionDeTirador(i, _seleccionada, lado);
            Canvas.SetLeft(_tiradores[i], x);
            Canvas.SetTop(_tiradores[i], y);
        }
    }

    /// <summary>Elige la capa, vuelve a pintar su marco y sus tiradores y muestra sus datos.</summary>
    private void Seleccionar(Capa? capa)
    {
        _seleccionada = capa;
        DibujarSeleccion();
        MostrarPropiedades();
        // The list is synced after the selection changes, so the ListBox shows the same layer.
        SincronizarListaDeCapas();
        ActualizarBotonesDeCapa();
    }

    private void SincronizarListaDeCapas()
    {
        // _cargando keeps this change of SelectedItem from coming back through
        // AlElegirCapaEnLista.
        _cargando = true;
        ListaCapas.SelectedItem = _capas.FirstOrDefault(f => ReferenceEquals(f.Capa, _seleccionada));
        _cargando = false;
    }

    // ---------- Arrastrar y soltar en la lista de capas ----------

    /// <summary>La ficha que se está arrastrando.</summary>
    private FichaDeCapa? _fichaArrastrada;

    /// <summary>Dónde se pulsó, medido en la lista, para no confundir un clic con un arrastre.</summary>
    private Point _origenDelArrastre;

    /// <summary>Apunta la ficha pulsada; el arrastre empieza cuando el ratón se mueve.</summary>
    private void AlEmpezarArrastreDeCapa(object sender, MouseButtonEventArgs e)
    {
        // A press that is not on an item leaves null here, and no drag can start.
        _fichaArrastrada = FichaEn(e.OriginalSource);
        _origenDelArrastre = e.GetPosition(ListaCapas);
    }

    /// <summary>
    /// Empieza a arrastrar la ficha pulsada cuando el ratón se aleja unos píxeles con el botón
    /// todavía pulsado.
    /// </summary>
    private void AlArrastrarCapa(object sender, MouseEventArgs e)
    {
        if (_fichaArrastrada == null || e.LeftButton != MouseButtonState.Pressed) return;
        var desde = e.GetPosition(ListaCapas) - _origenDelArrastre;
        // The drag starts only after moving at least 6 pixels on one axis; smaller moves count as
        // a click.
        if (Math.Abs(desde.X) < 6 && Math.Abs(desde.Y) < 6) return;
        var ficha = _fichaArrastrada;
        // The field is cleared before DoDragDrop, which blocks until the drop, so later moves
        // cannot start a second drag.
        _fichaArrastrada = null;
        DragDrop.DoDragDrop(ListaCapas, ficha, DragDropEffects.Move);
    }

    /// <summary>
    /// Suelta la ficha en su nuevo sitio y mueve su capa a esa posición de la plantilla. Soltarla
    /// fuera de las fichas la lleva al fondo.
    /// </summary>
    private void AlSoltarCapa(object sender, DragEventArgs e)
    {
        if (_plantilla == null) return;
        if (e.Data.GetData(typeof(FichaDeCapa)) is not FichaDeCapa arrastrada) return;

        // La lista va al revés que las capas: la ficha de arriba es la última capa.
        var destino = FichaEn(e.OriginalSource);
        // The list is reversed against the layers. With 5 layers, dropping on the top card gives
        // position 4 (the end). Dropping outside the cards gives position 0 (the bottom).
        var posicionEnVista = destino == null ? _capas.Count - 1 : _capas.IndexOf(destino);
        // A card that is no longer in _capas cancels the drop.
        if (posicionEnVista < 0) return;
        var posicion = _plantilla.Capas.Count - 1 - posicionEnVista;

        var desde = _plantilla.Capas.IndexOf(arrastrada.Capa);
        // Soltar en su propio sitio deja todo igual y no apunta un paso del deshacer.
        if (desde < 0 || desde == posicion) return;
        Apuntar();
        _plantilla.Capas.RemoveAt(desde);
        _plantilla.Capas.Insert(posicion, arrastrada.Capa);
        // The background and frame are pushed back to the ends, so a layer dropped below the
        // background ends up just above it.
        FondoYMarcoEnSuSitio();
        Redibujar();
        Seleccionar(arrastrada.Capa);
    }

    /// <summary>La ficha del <see cref="ListBoxItem"/> que contiene el elemento indicado.</summary>
    private static FichaDeCapa? FichaEn(object? origen)
    {
        DependencyObject? d = origen as DependencyObject;
        // The walk goes up the visual tree from the clicked element to its ListBoxItem.
        while (d is not null and not ListBoxItem)
            d = VisualTreeHelper.GetParent(d);
        return (d as ListBoxItem)?.DataContext as FichaDeCapa;
    }

    private DateTime _ultimoApunteConTeclado = DateTime.MinValue;

    private void AlTeclaDelEditor(object sender, KeyEventArgs e)
    {
        if (_plantilla == null) return;
        // Shortcuts are checked first, so Ctrl+S works even from inside a field.
        if (AtajoDelEditor(e)) return;

        if (e.Key == Key.Escape && AtenderEscape())
        {
            e.Handled = true;
            return;
        }
        if (_seleccionada == null) return;
        // el resto de teclas no se atienden mientras se escribe en un campo
        if (Keyboard.FocusedElement is TextBox or ComboBox or PasswordBox or Slider) return;

        switch (e.Key)
        {
            // PageUp moves the layer up the stack, towards the front.
            case Key.PageUp: Mover(+1); e.Handled = true; return;
            case Key.PageDown: Mover(-1); e.Handled = true; return;
            case Key.Delete:
                // Delete on a locked layer is still marked as handled, but nothing is removed.
                if (!_seleccionada.Bloqueada) AlEliminarCapa(this, new RoutedEventArgs());
                e.Handled = true; return;
        }

        // una capa bloqueada no se mueve desde el teclado
        if (_seleccionada.Bloqueada) return;
        // Shift makes each arrow press move 10 pixels instead of 1.
        var paso = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-paso, 0),
            Key.Right => (paso, 0),
            Key.Up => (0, -paso),
            Key.Down => (0, paso),
            _ => (0, 0)
        };
        // Keys other than the arrows fall through unhandled.
        if (dx == 0 && dy == 0) return;

        // Pulsación continua: los toques con menos de seis décimas de segundo entre sí van juntos.
        if (DateTime.Now - _ultimoApunteConTeclado > TimeSpan.FromMilliseconds(600)) Apuntar();
        else Marcar();
        // The time is taken after the choice, so a held key keeps merging into the same step.
        _ultimoApunteConTeclado = DateTime.Now;
        _seleccionada.X = GuiasDeAlineacion.Encerrar(_seleccionada.X + dx, _seleccionada.Ancho, _plantilla.AnchoPx);
        _seleccionada.Y = GuiasDeAlineacion.Encerrar(_seleccionada.Y + dy, _seleccionada.Alto, _plantilla.AltoPx);
        // After the move, Marcar records it against the previous state.
        Marcar();
        ActualizarElementoSeleccionado();
        MostrarPropiedades();
        e.Handled = true;
    }

    /// <summary>
    /// Los atajos con Ctrl: S guarda en cualquier parte; fuera de un campo de texto, Z deshace,
    /// Mayús+Z e Y rehacen, C copia, V pega, D duplica, L bloquea, Inicio lleva la capa arriba del
    /// todo y Fin al fondo. True si la tecla era un atajo.
    /// </summary>
    private bool AtajoDelEditor(KeyEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return false;
        // Only a TextBox counts as a text field here, unlike the other key checks, which also
        // include ComboBox, PasswordBox and Slider.
        var enCampoDeTexto = Keyboard.FocusedElement is TextBox;
        var hayMayusculas = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        switch (e.Key)
        {
            case Key.S:
                // El nombre se vuelca al modelo en el LostFocus de su campo: se suelta el foco antes.
                if (enCampoDeTexto) Keyboard.ClearFocus();
                Guardar();
                break;
            // Order matters: Ctrl+Z without Shift undoes, and the next case catches Ctrl+Shift+Z
            // to redo.
            case Key.Z when !enCampoDeTexto && !hayMayusculas:
                Deshacer();
                break;
            case Key.Z when !enCampoDeTexto:
            case Key.Y when !enCampoDeTexto:
                Rehacer();
                break;
            case Key.C when !enCampoDeTexto:
                CopiarCapa();
                break;
            case Key.V when !enCampoDeTexto:
                PegarCapa();
                break;
            case Key.D when !enCampoDeTexto:
                AlDuplicarCapa(this, new RoutedEventArgs());
                break;
            case Key.L when !enCampoDeTexto:
                AlternarBloqueo();
                break;
            case Key.Home when !enCampoDeTexto:
                LlevarAlExtremo(arriba: true);
                break;
            case Key.End when !enCampoDeTexto:
                LlevarAlExtremo(arriba: false);
                break;
            // Ctrl with any other key is not a shortcut and goes on to normal key handling.
            default: return false;
        }
        e.Handled = true;
        return true;
    }

    /// <summary>La copia de la capa que se pega con Ctrl+V.</summary>
    private Capa? _portapapeles;

    // ---------- Capas: propiedades, capas y zoom ----------

    /// <summary>Se ha elegido una ficha en la lista de capas: se elige su capa.</summary>
    private void AlElegirCapaEnLista(object sender, SelectionChangedEventArgs e)
    {
        // Changes made by SincronizarListaDeCapas run under _cargando and do not select again.
        if (_cargando || ListaCapas.SelectedItem is not FichaDeCapa ficha) return;
        Seleccionar(ficha.Capa);
    }

    /// <summary>La casilla de una capa de la lista: se esconde o se vuelve a pintar en el lienzo.</summary>
    private void AlAlternarVisible(object sender, RoutedEventArgs e)
    {
        Marcar();
        Redibujar();
    }

    /// <summary>
    /// Pasa la capa elegida a los campos: su sitio, su tamaño, el giro y lo propio de su tipo.
    /// </summary>
    private void MostrarPropiedades()
    {
        // _cargando is set while the fields are written, so their TextChanged does not call
        // GuardarPropiedades.
        _cargando = true;
        try
        {
            if (_seleccionada == null)
            {
                PanelSeleccion.Visibility = Visibility.Collapsed;
                TextoSinSeleccion.Visibility = Visibility.Visible;
                // sin nada elegido, la fila de propiedades ocupa solo lo que necesita
                FilaDePropiedades.Height = GridLength.Auto;
                return;
            }
            PanelSeleccion.Visibility = Visibility.Visible;
            TextoSinSeleccion.Visibility = Visibility.Collapsed;
            // Solo la primera vez que se elige algo: después se respeta el reparto que haya.
            if (FilaDePropiedades.Height.IsStar is false)
                FilaDePropiedades.Height = new GridLength(3, GridUnitType.Star);
            // The fields show truncated whole numbers: 10.7 shows as 10.
            CampoX.Text = ((int)_seleccionada.X).ToString();
            CampoY.Text = ((int)_seleccionada.Y).ToString();
            CampoAncho.Text = ((int)_seleccionada.Ancho).ToString();
            CampoAlto.Text = ((int)_seleccionada.Alto).ToString();
            CampoRotar.Text = ((int)_seleccionada.RotacionGrados).ToString();
            CasillaBloqueada.IsChecked = _seleccionada.Bloqueada;
            // una capa bloqueada muestra su sitio y su tamaño, pero no deja cambiarlos
            foreach (var campo in new[] { CampoX, CampoY, CampoAncho, CampoAlto, CampoRotar })
                campo.IsEnabled = !_seleccionada.Bloqueada;
            // The type-specific panel is rebuilt on every call, so its controls are always new.
            ConstruirPanelEspecifico();
        }
        finally { _cargando = false; }
    }

    /// <summary>
    /// Lee un número de un campo. Solo vale si es finito y no pasa de 12000 en valor absoluto.
    /// </summary>
    private static bool Numero(string texto, out double valor) =>
           double.TryParse(EntradaNumerica.Normalizar(texto), System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.CurrentCulture, out valor)
        && double.IsFinite(valor) && Math.Abs(valor) <= 12000;

    /// <summary>Vuelca los campos de sitio, tamaño y giro a la capa elegida y vuelve a pintar.</summary>
    private void GuardarPropiedades()
    {
        if (_cargando || _seleccionada == null) return;
        // el tamaño, el sitio y el giro de una capa bloqueada no se cambian
        if (_seleccionada.Bloqueada) return;

        // Sizes below 1 are ignored; sizes from 1 to 9 are raised to 10.
        if (Numero(CampoAncho.Text, out var ancho) && ancho >= 1)
            _seleccionada.Ancho = Math.Max(TamanoMinimo, ancho);
        if (Numero(CampoAlto.Text, out var alto) && alto >= 1)
            _seleccionada.Alto = Math.Max(TamanoMinimo, alto);
        if (Numero(CampoX.Text, out var x)) _seleccionada.X = x;
        if (Numero(CampoY.Text, out var y)) _seleccionada.Y = y;
        // The angle is normalised to 0–360: −90 becomes 270 and 720 becomes 0.
        if (Numero(CampoRotar.Text, out var grados))
            _seleccionada.RotacionGrados = ((grados % 360) + 360) % 360;

        if (_plantilla != null)
        {
            // Position is limited against the paper after the size is applied, so the new size
            // counts.
            _seleccionada.X = GuiasDeAlineacion.Encerrar(_seleccionada.X, _seleccionada.Ancho, _plantilla.AnchoPx);
            _seleccionada.Y = GuiasDeAlineacion.Encerrar(_seleccionada.Y, _seleccionada.Alto, _plantilla.AltoPx);
        }
        Marcar();
        Redibujar();
    }

    /// <summary>
    /// Construye los campos de la capa elegida según su tipo: el número de una foto, el texto, el
    /// fichero de una imagen, el contenido de un QR, el dato de la sesión o la forma de una figura.
    /// </summary>
    private void ConstruirPanelEspecifico()
    {
        // The old controls, with their timers and handlers, go with Clear.
        PanelEspecifico.Children.Clear();
        if (_seleccionada == null) return;
        switch (_seleccionada)
        {
            case CapaFoto foto:
                PanelEspecifico.Children.Add(Etiqueta(Textos.T("Edi_Numero_De_Foto")));
                // The live check applies only numbers from 1 to 4. Enter or leaving with another
                // value warns and reloads the panel.
                PanelEspecifico.Children.Add(Campo(foto.Indice.ToString(), escrito =>
                {
                    if (int.TryParse(escrito, out var indice) && indice is >= 1 and <= 4)
                    {
                        foto.Indice = indice;
                        Marcar();
                        Redibujar();
                    }
                    else
                    {
                        AvisarEnElEditor(Textos.T("Pla_MaximoDeFotos", 4));
                        MostrarPropiedades();
                    }
                }, TamanoMinimo, escrito => int.TryParse(escrito, out var i) && i >= 1 && i <= 4, true));
                break;
            case CapaTexto texto:
                ConstruirPanelDeTexto(texto);
                break;
            case CapaImagen imagen:
                PanelEspecifico.Children.Add(Etiqueta(Textos.T("Edi_Fichero")));
                PanelEspecifico.Children.Add(new TextBlock
                {
                    Text = Path.GetFileName(imagen.Ruta),
                    Style = (Style)FindResource("Explicacion")
                });
                var cambiar = new Button
                {
                    Content = Textos.T("Edi_Cambiar_Imagen"),
                    Style = (Style)FindResource("BotonContorno"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
                };
                // Apuntar comes before the change, so a new picture is its own undo step.
                cambiar.Click += (_, _) =>
                {
                    var ruta = PedirImagen();
                    // Cancelling the dialog changes nothing.
                    if (ruta == null) return;
                    Apuntar();
                    imagen.Ruta = ruta;
                    Redibujar();
                };
                PanelEspecifico.Children.Add(cambiar);
                PanelEspecifico.Children.Add(Etiqueta(Textos.T("Pla_Ajuste")));
                PanelEspecifico.Children.Add(Opciones(
                    [("ajustar", Textos.T("Pla_Ajuste_Ajustar")),
                     ("rellenar", Textos.T("Pla_Ajuste_Rellenar")),
                     ("estirar", Textos.T("Pla_Ajuste_Estirar"))],
                    imagen.Ajuste, v => { imagen.Ajuste = v; Redibujar(); }));
                // The slider works in percent and the model in 0–1: 40 % is stored as 0.4.
                PanelEspecifico.Children.Add(Deslizador(Textos.T("Pla_Opacidad"), imagen.Opacidad * 100, 0, 100, "%",
                    v => { imagen.Opacidad = v / 100; Redibujar(); }));
                // el fondo y el marco se cambian desde la biblioteca
                if (imagen.Funcion != null)
                    PanelEspecifico.Children.Add(new TextBlock
                    {
                        Text = Textos.T("Pla_FondoOMarcoNota"),
                        Style = (Style)FindResource("Explicacion")
                    });
                break;
            case CapaCodigoQr codigo:
                PanelEspecifico.Children.Add(Etiqueta(Textos.T("Edi_Contenido")));
                // The content is cut to 500 characters. The validator accepts everything, so the
                // change is applied 250 ms after each pause in typing.
                PanelEspecifico.Children.Add(Campo(codigo.Contenido, v =>
                { codigo.Contenido = v.Length > 500 ? v[..500] : v; Marcar(); Redibujar(); }, TamanoMinimo, _ => true));
                PanelEspecifico.Children.Add(new TextBlock
                {
                    Text = Textos.T("Edi_Contenido_Del_Qr"),
                    Style = (Style)FindResource("Explicacion")
                });
                break;
            case CapaDatoSesion dato:
                ConstruirPanelDeDato(dato);
                break;
            case CapaFigura figura:
                ConstruirPanelDeFigura(figura);
                break;
        }
    }

    /// <summary>
    /// El panel de un dato de la sesión: qué dato se muestra y su tamaño.
    /// </summary>
    private void ConstruirPanelDeDato(CapaDatoSesion dato)
    {
        PanelEspecifico.Children.Add(Etiqueta(Textos.T("Edi_Campo")));
        // The list shows Value and stores Key, so dato.Campo holds the key and not the visible
        // text.
        var lista = new ComboBox
        {
            ItemsSource = FichaDeCapa.CamposDeDato,
            DisplayMemberPath = "Value",
            SelectedValuePath = "Key",
            SelectedValue = dato.Campo,
            Margin = new Thickness(0, 4, 0, TamanoMinimo)
        };
        lista.SelectionChanged += (_, _) =>
        {
            if (lista.SelectedValue is not string campo) return;
            dato.Campo = campo;
            dato.Formato = null;    // el formato del dato anterior no vale para el nuevo
            Marcar();
            Redibujar();
        };
        PanelEspecifico.Children.Add(lista);
        PanelEspecifico.Children.Add(Etiqueta(Textos.T("Ui_Tamano")));
        // Data sizes are accepted from 1 to 400; any other value is ignored without a warning.
        PanelEspecifico.Children.Add(Campo(dato.Tamano.ToString(), texto =>
        {
            if (int.TryParse(texto, out var tamano) && tamano is > 0 and <= 400)
            { dato.Tamano = tamano; Marcar(); Redibujar(); }
        }, TamanoMinimo, texto => int.TryParse(texto, out var t) && t is > 0 and <= 400, true));
    }

    /// <summary>
    /// El texto, la fuente, el tamaño, los botones de estilo, la alineación, el color y el fondo.
    /// </summary>
    private void ConstruirPanelDeTexto(CapaTexto texto)
    {
        PanelEspecifico.Children.Add(Etiqueta(Textos.T("Ui_Texto")));
        // Enter en este campo salta de línea: el texto puede tener varias.
        var campoTexto = new TextBox { Text = texto.Texto, AcceptsReturn = true,
            TextWrapping = System.Windows.TextWrapping.Wrap, MinHeight = 64,
            VerticalContentAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 0, TamanoMinimo) };
        // Every keystroke redraws the whole canvas. Quick typing still falls into one undo step
        // through Marcar's 800 ms window.
        campoTexto.TextChanged += (_, _) => { texto.Texto = campoTexto.Text; Redibujar(); };
        PanelEspecifico.Children.Add(campoTexto);

        PanelEspecifico.Children.Add(Etiqueta(Textos.T("Pla_Fuente")));
        var fuentes = new ComboBox { Margin = new Thickness(0, 0, 0, TamanoMinimo) };
        // cada opción se pinta con la fuente que representa
        foreach (var fuente in CapaTexto.Fuentes)
            fuentes.Items.Add(new ComboBoxItem { Content = fuente, FontFamily = FamiliaDeFuente.De(fuente), Tag = fuente });
        // A font that is not in the list is added, so the current one still shows as selected.
        if (!CapaTexto.Fuentes.Contains(texto.Fuente))
            fuentes.Items.Add(new ComboBoxItem { Content = texto.Fuente, Tag = texto.Fuente });
        fuentes.SelectedItem = fuentes.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, texto.Fuente));
        // The handler is added after the initial selection, so loading the panel writes nothing.
        fuentes.SelectionChanged += (_, _) =>
        {
            if (fuentes.SelectedItem is ComboBoxItem { Tag: string fuente })
            { texto.Fuente = fuente; Redibujar(); }
        };
        PanelEspecifico.Children.Add(fuentes);

        // tamaño, negrita, cursiva y subrayado en una sola fila
        var fila = new Grid { Margin = new Thickness(0, 0, 0, TamanoMinimo) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TamanoMinimo) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var tamano = new StackPanel();
        tamano.Children.Add(Etiqueta(Textos.T("Ui_Tamano")));
        // Letter size accepts 6 to 400. The margin is 0 because the field shares a row with the
        // style buttons.
        tamano.Children.Add(Campo(texto.Tamano.ToString(), v =>
        {
            if (int.TryParse(v, out var px) && px is >= 6 and <= 400)
            { texto.Tamano = px; Redibujar(); }
            else { AvisarEnElEditor(Textos.T("Pla_TamanoDeLetra")); MostrarPropiedades(); }
        }, 0, v => int.TryParse(v, out var i) && i >= 6 && i <= 400, true));
        fila.Children.Add(tamano);

        var intensidad = Tira(
            Alternar(MaterialIconKind.FormatBold, Textos.T("Pla_Negrita"), texto.Negrita, v => { texto.Negrita = v; Redibujar(); }),
            Alternar(MaterialIconKind.FormatItalic, Textos.T("Pla_Cursiva"), texto.Cursiva, v => { texto.Cursiva = v; Redibujar(); }),
            Alternar(MaterialIconKind.FormatUnderline, Textos.T("Pla_Subrayado"), texto.Subrayado, v => { texto.Subrayado = v; Redibujar(); }));
        intensidad.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(intensidad, 2);
        fila.Children.Add(intensidad);
        PanelEspecifico.Children.Add(fila);

        // alineación: tres posiciones en cada eje
        PanelEspecifico.Children.Add(Etiqueta(Textos.T("Pla_AlineacionDelTexto")));
        var alineado = new Grid { Margin = new Thickness(0, 0, 0, TamanoMinimo) };
        alineado.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        alineado.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        alineado.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Choosing an option rebuilds the panel, because each button's highlight is fixed when it
        // is created.
        var horizontal = Tira(
            Eleccion(MaterialIconKind.FormatAlignLeft, Textos.T("Ui_Alinear_A_La_Izquierda"), texto.AlineacionHorizontal == "izquierda", () => { texto.AlineacionHorizontal = "izquierda"; Redibujar(); MostrarPropiedades(); }),
            Eleccion(MaterialIconKind.FormatAlignCenter, Textos.T("Ui_Centrar_En_Horizontal"), texto.AlineacionHorizontal == "centro", () => { texto.AlineacionHorizontal = "centro"; Redibujar(); MostrarPropiedades(); }),
            Eleccion(MaterialIconKind.FormatAlignRight, Textos.T("Ui_Alinear_A_La_Derecha"), texto.AlineacionHorizontal == "derecha", () => { texto.AlineacionHorizontal = "derecha"; Redibujar(); MostrarPropiedades(); }));
        var vertical = Tira(
            Eleccion(MaterialIconKind.FormatVerticalAlignTop, Textos.T("Ui_Alinear_Arriba"), texto.AlineacionVertical == "arriba", () => { texto.AlineacionVertical = "arriba"; Redibujar(); MostrarPropiedades(); }),
            Eleccion(MaterialIconKind.FormatVerticalAlignCenter, Textos.T("Ui_Centrar_En_Vertical"), texto.AlineacionVertical == "centro", () => { texto.AlineacionVertical = "centro"; Redibujar(); MostrarPropiedades(); }),
            Eleccion(MaterialIconKind.FormatVerticalAlignBottom, Textos.T("Ui_Alinear_Abajo"), texto.AlineacionVertical == "abajo", () => { texto.AlineacionVertical = "abajo"; Redibujar(); MostrarPropiedades(); }));
        // la alineación vertical va en la tercera columna
        Grid.SetColumn(vertical, 2);
        alineado.Children.Add(horizontal);
        alineado.Children.Add(vertical);
        PanelEspecifico.Children.Add(alineado);

        // el color del texto
        PanelEspecifico.Children.Add(Etiqueta(Textos.T("Edi_Color")));
        PanelEspecifico.Children.Add(CampoDeColor(texto.Color, v => { texto.Color = v; Redibujar(); }));

        // el rectángulo de detrás del texto: sin él, un blanco sobre una foto clara no se lee
        var fondo = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        fondo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fondo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fondo.Children.Add(Etiqueta(Textos.T("Pla_FondoDelTexto")));
        var conFondo = new CheckBox
        {
            Style = (Style)FindResource("InterruptorSiNo"),
            IsChecked = texto.ColorFondo != null
        };
        Grid.SetColumn(conFondo, 1);
        fondo.Children.Add(conFondo);
        PanelEspecifico.Children.Add(fondo);
        if (texto.ColorFondo != null)
            PanelEspecifico.Children.Add(CampoDeColor(texto.ColorFondo, v => { texto.ColorFondo = v; Redibujar(); }));
        conFondo.Click += (_, _) =>
        {
            // Turning the background on gives it a preset colour; turning it off stores null,
            // which DibujarTexto paints as transparent.
            texto.ColorFondo = conFondo.IsChecked == true ? "#CC000000" : null;
            Redibujar();
            // The rebuild shows or hides the background colour picker.
            MostrarPropiedades();
        };
    }

    /// <summary>La forma, los colores y los bordes de una figura.</summary>
    private void ConstruirPanelDeFigura(CapaFigura figura)
    {
        PanelEspecifico.Children.Add(Etiqueta(Textos.T("Pla_Forma")));
        (string forma, MaterialIconKind icono)[] formas =
        [
            ("rectangulo", MaterialIconKind.SquareOutline),
            ("redondeado", MaterialIconKind.SquareRoundedOutline),
            ("elipse", MaterialIconKind.CircleOutline),
            ("triangulo", MaterialIconKind.TriangleOutline),
            ("estrella", MaterialIconKind.StarOutline),
            ("linea", MaterialIconKind.Minus)
        ];
        // Choosing a shape rebuilds the panel, so the corner-radius slider appears only for
        // "redondeado".
        var botones = formas.Select(i => Eleccion(i.icono, Textos.T("Pla_Forma_" + i.forma), figura.Forma == i.forma,
            () => { figura.Forma = i.forma; Redibujar(); MostrarPropiedades(); })).ToArray();
        var fila = Tira(botones);
        fila.Margin = new Thickness(0, 0, 0, TamanoMinimo);
        PanelEspecifico.Children.Add(fila);

        PanelEspecifico.Children.Add(Etiqueta(Textos.T("Edi_Color_De_Relleno")));
        PanelEspecifico.Children.Add(CampoDeColor(figura.ColorRelleno, v => { figura.ColorRelleno = v; Redibujar(); }));
        // el borde: al elegirle color, si no tenía grosor se le da uno para que se vea
        PanelEspecifico.Children.Add(Etiqueta(Textos.T("Pla_Borde")));
        // With no Trazo, the picker starts from a placeholder code; the model is not changed until
        // a colour is chosen.
        PanelEspecifico.Children.Add(CampoDeColor(figura.Trazo?.Color ?? "#00000000", v =>
        {
            // A colour given to a figure with no border also gives it a thickness of 4, so the
            // border shows.
            figura.Trazo ??= new Trazo { Grosor = 0 };
            figura.Trazo.Color = v;
            if (figura.Trazo.Grosor <= 0) figura.Trazo.Grosor = 4;
            Redibujar();
        }));
        // Moving the slider with no Trazo creates one with a black colour.
        PanelEspecifico.Children.Add(Deslizador(Textos.T("Pla_GrosorDelBorde"), figura.Trazo?.Grosor ?? 0, 0, 60, "px",
            v => { figura.Trazo ??= new Trazo { Color = "#000000" }; figura.Trazo.Grosor = v; Redibujar(); }));
        if (figura.Forma == "redondeado")
            PanelEspecifico.Children.Add(Deslizador(Textos.T("Pla_RadioEsquinas"), figura.RadioEsquinas, 0, 400, "px",
                v => { figura.RadioEsquinas = v; Redibujar(); }));
        PanelEspecifico.Children.Add(Deslizador(Textos.T("Pla_Opacidad"), figura.Opacidad * 100, 0, 100, "%",
            v => { figura.Opacidad = v / 100; Redibujar(); }));
    }

    private TextBlock Etiqueta(string texto) =>
        new TextBlock { Text = texto, Style = (Style)FindResource("RotuloDeCampo") };

    private SelectorDeColor CampoDeColor(string valor, Action<string> alCambiar)
    {
        // Valor is set before subscribing, and setting it from code raises no ValorCambiado, so
        // the initial value does not write back.
        var campo = new SelectorDeColor { Valor = valor, Margin = new Thickness(0, 0, 0, TamanoMinimo) };
        campo.ValorCambiado += alCambiar;
        return campo;
    }

    private DeslizadorConValor Deslizador(string titulo, double valor, double minimo, double maximo, string unidad,
        Action<double> alCambiar)
    {
        var deslizador = new DeslizadorConValor
        {
            Titulo = titulo, Minimo = minimo, Maximo = maximo, Unidad = unidad,
            Valor = valor, Margin = new Thickness(0, 0, 0, 8)
        };
        // The handler reads the slider's current value, not a copy taken at creation.
        deslizador.ValorCambiado += (_, _) => alCambiar(deslizador.Valor);
        return deslizador;
    }

    private ComboBox Opciones((string valor, string texto)[] opciones, string actual, Action<string> alCambiar)
    {
        var lista = new ComboBox { Margin = new Thickness(0, 0, 0, TamanoMinimo) };
        foreach (var (valor, texto) in opciones)
            lista.Items.Add(new ComboBoxItem { Content = texto, Tag = valor });
        // An unknown current value shows the first option without writing it to the model.
        lista.SelectedItem = lista.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, actual))
                                   ?? lista.Items[0];
        // The handler is added after the initial selection, so loading writes nothing.
        lista.SelectionChanged += (_, _) =>
        {
            if (lista.SelectedItem is ComboBoxItem { Tag: string valor }) alCambiar(valor);
        };
        return lista;
    }

    /// <summary>Una fila de botones pegados sobre un fondo común.</summary>
    private Border Tira(params ButtonBase[] botones)
    {
        // One row of equal columns gives every button the same width.
        var fila = new UniformGrid { Rows = 1 };
        foreach (var boton in botones) fila.Children.Add(boton);
        return new Border
        {
            Background = (Brush)FindResource("PincelSuperficieAlta"),
            CornerRadius = new CornerRadius(TamanoMinimo),
            Padding = new Thickness(3),
            Child = fila
        };
    }

    private ToggleButton Alternar(MaterialIconKind icono, string ayuda, bool activo, Action<bool> alCambiar)
    {
        var boton = BotonDeTira<ToggleButton>(icono, ayuda, activo);
        boton.IsChecked = activo;
        // The panel is rebuilt after the change, because the highlight border is fixed when the
        // button is made.
        boton.Click += (_, _) => { alCambiar(boton.IsChecked == true); MostrarPropiedades(); };
        return boton;
    }

    private Button Eleccion(MaterialIconKind icono, string ayuda, bool activo, Action alElegir)
    {
        var boton = BotonDeTira<Button>(icono, ayuda, activo);
        boton.Click += (_, _) => alElegir();
        return boton;
    }

    /// <summary>El icono de un botón de la fila.</summary>
    private static MaterialIcon IconoDeTira(MaterialIconKind icono)
    {
        var dibujo = new MaterialIcon { Kind = icono, Width = 18, Height = 18, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // A resource reference makes the icon follow theme changes.
        dibujo.SetResourceReference(Control.ForegroundProperty, "PincelTexto");  // cambia con el tema
        return dibujo;
    }

    /// <summary>
    /// Un botón de una fila: solo el icono y su ayuda. Lleva una plantilla propia con un borde que
    /// toma el color de acento cuando la opción está activa.
    /// </summary>
    private T BotonDeTira<T>(MaterialIconKind icono, string ayuda, bool activo) where T : ButtonBase, new()
    {
        var plantilla = new ControlTemplate(typeof(T));
        var caja = new FrameworkElementFactory(typeof(Border));
        caja.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        caja.SetValue(Border.PaddingProperty, new Thickness(6));
        caja.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
        caja.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        // The highlight colour is chosen once, when the template is built; changing it means
        // building the button again.
        caja.SetResourceReference(Border.BorderBrushProperty, activo ? "PincelAcento" : "PincelSuperficieAlta");
        // The ContentPresenter shows the button's Content, which is the icon.
        caja.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        plantilla.VisualTree = caja;

        var boton = new T { Template = plantilla, Cursor = Cursors.Hand, ToolTip = ayuda, MinWidth = 34 };
        boton.Content = IconoDeTira(icono);
        return boton;
    }

    /// <summary>
    /// Un campo de una sola línea. Su valor se vuelca al soltar el foco y al pulsar Enter; si se da
    /// un validador, también mientras se escribe, un cuarto de segundo después de la última tecla y
    /// solo cuando el valor es válido.
    /// </summary>
    private TextBox Campo(string valor, Action<string> alCambiar, double margenInferior = TamanoMinimo,
        Func<string, bool>? esValido = null, bool numerico = false)
    {
        var campo = new TextBox { Text = valor, Margin = new Thickness(0, 0, 0, margenInferior) };
        string TextoDelCampo()
        {
            // Los campos numéricos pasan por EntradaNumerica antes de leerse.
            if (!numerico) return campo.Text;
            return TorvoTec.Core.Modelo.EntradaNumerica.Normalizar(campo.Text);
        }
        // Numeric fields turn off the input method editor, so digits go straight into the text.
        if (numerico) InputMethod.SetIsInputMethodEnabled(campo, false);   // sin editor de entrada (IME)
        // Leaving the field and pressing Enter apply any text, even invalid text; each handler
        // decides what to do with it.
        campo.LostFocus += (_, _) => alCambiar(TextoDelCampo());
        campo.KeyDown += (_, e) => { if (e.Key == Key.Enter) alCambiar(TextoDelCampo()); };
        if (esValido != null)
        {
            // Each field has its own 250 ms timer, restarted on every keystroke.
            var espera = new WpfTimer { Interval = TimeSpan.FromMilliseconds(250) };
            espera.Tick += (_, _) =>
            {
                // The timer fires once and stops until the next keystroke.
                espera.Stop();
                if (esValido(TextoDelCampo())) alCambiar(TextoDelCampo());
            };
            campo.TextChanged += (_, _) => { espera.Stop(); espera.Start(); };
            // Stopping on unload keeps a pending tick from writing into a layer after the panel
            // has been rebuilt.
            campo.Unloaded += (_, _) => espera.Stop();
        }
        return campo;
    }

    // ---------- Añadir y quitar capas ----------

    /// <summary>
    /// Mete una capa arriba de todas y la elige. Si hay un marco, la capa entra justo debajo de él.
    /// </summary>
    private void Anadir(Capa capa)
    {
        if (_plantilla == null) return;
        Apuntar();
        // If there is a frame, inserting at its index puts the new layer just below it.
        var marco = _plantilla.Capas.FindIndex(c => c is CapaImagen i && i.Funcion == "marco");
        if (marco >= 0) _plantilla.Capas.Insert(marco, capa);
        else _plantilla.Capas.Add(capa);
        // The canvas is redrawn first, so Seleccionar finds the new element and its card.
        Redibujar();
        Seleccionar(capa);
    }

    /// <summary>Guarda una copia de la capa elegida para pegarla después.</summary>
    private void CopiarCapa()
    {
        if (_seleccionada == null) return;
        // A clone keeps later edits to the original from changing what gets pasted.
        _portapapeles = JsonTorvoTec.Clonar(_seleccionada);
        MostrarPropiedades();
    }

    /// <summary>Pega la capa copiada con un id nuevo, desplazada 20 píxeles.</summary>
    private void PegarCapa()
    {
        if (_plantilla == null || _portapapeles == null) return;
        // Each paste clones again, so repeated pastes are independent layers.
        var c = JsonTorvoTec.Clonar(_portapapeles);
        c.Id = Guid.NewGuid().ToString("N");
        // la copia de un fondo o de un marco pasa a ser una imagen normal y desbloqueada
        if (c is CapaImagen pegado && pegado.Funcion != null)
        {
            pegado.Funcion = null;
            pegado.Bloqueada = false;
        }
        // The paste is shifted by 20 pixels and limited against the paper with Encerrar.
        c.X = GuiasDeAlineacion.Encerrar(c.X + 20, c.Ancho, _plantilla.AnchoPx);
        c.Y = GuiasDeAlineacion.Encerrar(c.Y + 20, c.Alto, _plantilla.AltoPx);
        Anadir(c);
    }

    private void AlBloquearCapa(object sender, RoutedEventArgs e) => AlternarBloqueo();

    /// <summary>
    /// Bloquea o desbloquea la capa elegida. Una capa bloqueada se ve y se imprime, pero no se
    /// mueve ni se le cambia el tamaño.
    /// </summary>
    private void AlternarBloqueo()
    {
        if (_seleccionada == null) return;
        Apuntar();
        _seleccionada.Bloqueada = !_seleccionada.Bloqueada;
        // The layer is selected again after the redraw so the panel and handles show the new lock
        // state.
        var mantener = _seleccionada;
        Redibujar();
        Seleccionar(mantener);
    }

    /// <summary>Lleva la capa al fondo o a la cima.</summary>
    private void LlevarAlExtremo(bool arriba)
    {
        if (_plantilla == null || _seleccionada == null) return;
        Apuntar();
        var capa = _seleccionada;
        _plantilla.Capas.Remove(capa);
        if (arriba)     // justo debajo del marco, si lo hay
        {
            var marco = _plantilla.Capas.FindIndex(c => c is CapaImagen { Funcion: "marco" });
            // With [fondo, A, B, marco], sending A to the top gives [fondo, B, A, marco]. With no
            // frame, A goes to the end.
            _plantilla.Capas.Insert(marco >= 0 && capa is not CapaImagen { Funcion: "marco" } ? marco : _plantilla.Capas.Count, capa);
        }
        else            // justo encima del fondo, si lo hay
        {
            var fondo = _plantilla.Capas.FindIndex(c => c is CapaImagen { Funcion: "fondo" });
            // Sending a layer to the bottom puts it just above the background (index 1), or at
            // index 0 when there is no background.
            _plantilla.Capas.Insert(fondo >= 0 && capa is not CapaImagen { Funcion: "fondo" } ? fondo + 1 : 0, capa);
        }
        Redibujar();
        Seleccionar(capa);
    }

    private void AlAnadirFoto(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null) return;
        var usados = _plantilla.Capas.OfType<CapaFoto>().Select(c => c.Indice).ToHashSet();
        // FirstOrDefault gives 0 when numbers 1 to 4 are all used, meaning there is no free slot.
        var indice = Enumerable.Range(1, 4).FirstOrDefault(i => !usados.Contains(i));
        if (indice == 0)
        {
            AvisarEnElEditor(Textos.T("Pla_MaximoDeFotos", 4));
            return;
        }

        // The four slots stack with margins. With AltoPx 1800: margin 36, height (1800 − 180) / 4
        // = 405, and photo 2 at y 36 + 405 + 36 = 477.
        var margen = Math.Round(_plantilla.AltoPx * 0.02);
        var alto = (_plantilla.AltoPx - 5 * margen) / 4;
        Anadir(new CapaFoto
        {
            Id = Guid.NewGuid().ToString("N"),
            Indice = indice,
            X = margen,
            Y = margen + (indice - 1) * (alto + margen),
            Ancho = _plantilla.AnchoPx - 2 * margen,
            Alto = alto
        });
    }

    private void AlAnadirImagen(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null) return;
        // Cancelling the file dialog adds nothing.
        if (PedirImagen() is not { } ruta) return;
        Anadir(new CapaImagen
        {
            Id = Guid.NewGuid().ToString("N"),
            Ruta = ruta,
            X = 0, Y = 0, Ancho = _plantilla.AnchoPx, Alto = _plantilla.AltoPx
        });
    }

    private string? PedirImagen()
    {
        var dialogo = new OpenFileDialog
        {
            Title = Textos.T("Ui_Imagen"),
            Filter = Textos.T("Edi_Imagenes_Png_Jpg_Jpeg")
        };
        return dialogo.ShowDialog(Window.GetWindow(this)) == true ? dialogo.FileName : null;
    }

    private void AlAnadirTexto(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null) return;
        // The letter size follows the paper width. On a paper 1200 wide it is 60; on narrow papers
        // it never goes below 20.
        Anadir(new CapaTexto
        {
            Id = Guid.NewGuid().ToString("N"),
            Texto = Textos.T("Pla_Texto_Nuevo"),
            Tamano = Math.Max(20, _plantilla.AnchoPx / 20),
            X = _plantilla.AnchoPx * 0.1, Y = _plantilla.AltoPx * 0.8,
            Ancho = _plantilla.AnchoPx * 0.8, Alto = 60
        });
    }

    private void AlAnadirFigura(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null) return;
        Anadir(new CapaFigura
        {
            Id = Guid.NewGuid().ToString("N"),
            Forma = "rectangulo",
            ColorRelleno = "#000000",
            X = _plantilla.AnchoPx * 0.25, Y = _plantilla.AltoPx * 0.4,
            Ancho = _plantilla.AnchoPx * 0.5, Alto = 100
        });
    }

    private void AlAnadirDato(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null) return;
        // Un dato nuevo muestra la fecha, en letra pequeña, cerca del pie del papel.
        Anadir(new CapaDatoSesion
        {
            Id = Guid.NewGuid().ToString("N"),
            Campo = "fecha",
            Tamano = Math.Max(16, _plantilla.AnchoPx / 28),
            X = _plantilla.AnchoPx * 0.1, Y = _plantilla.AltoPx * 0.9,
            Ancho = _plantilla.AnchoPx * 0.8, Alto = 40
        });
    }

    private void AlAnadirQr(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null) return;
        // Un QR nuevo es cuadrado, abajo a la derecha; lo que codifica se escribe en sus propiedades.
        var lado = Math.Round(Math.Min(_plantilla.AnchoPx, _plantilla.AltoPx) * 0.25);
        Anadir(new CapaCodigoQr
        {
            Id = Guid.NewGuid().ToString("N"),
            X = _plantilla.AnchoPx - lado * 1.2, Y = _plantilla.AltoPx - lado * 1.2,
            Ancho = lado, Alto = lado
        });
    }

    // ----- Los botones de orden sobre el lienzo -----

    /// <summary>
    /// Con la zona del lienzo estrecha, los botones de orden se quedan sin rótulo: solo el icono.
    /// </summary>
    private void AlCambiarZonaDelLienzo(object sender, SizeChangedEventArgs e)
    {
        // Below 640 pixels of width, the order buttons show only their icon.
        var escrito = e.NewSize.Width < 640 ? Visibility.Collapsed : Visibility.Visible;
        RotuloTraerAdelante.Visibility = RotuloEnviarAtras.Visibility = escrito;
    }

    private void AlTraerAdelante(object sender, RoutedEventArgs e) => Mover(+1);
    private void AlEnviarAtras(object sender, RoutedEventArgs e) => Mover(-1);

    /// <summary>Mueve la capa elegida una posición hacia arriba o hacia abajo en la pila.</summary>
    private void Mover(int direccion)
    {
        // The background and frame never change position this way.
        if (_plantilla == null || _seleccionada == null || EsFondoOMarco(_seleccionada)) return;
        var indice = _plantilla.Capas.IndexOf(_seleccionada);
        var destino = indice + direccion;
        // Moving past either end of the stack does nothing.
        if (indice < 0 || destino < 0 || destino >= _plantilla.Capas.Count) return;

        Apuntar();
        _plantilla.Capas.RemoveAt(indice);
        _plantilla.Capas.Insert(destino, _seleccionada);
        // Swapping with the background or frame is undone here. Marcar then sees no change and
        // records no step.
        FondoYMarcoEnSuSitio();
        var mantener = _seleccionada;
        Redibujar();
        Seleccionar(mantener);
    }

    /// <summary>
    /// Enciende los botones de subir y bajar capa según dónde está la capa elegida: nada con el
    /// fondo o el marco, nada en la cima ni en el fondo de la pila.
    /// </summary>
    private void ActualizarBotonesDeCapa()
    {
        var indice = _plantilla == null || _seleccionada == null ? -1 : _plantilla.Capas.IndexOf(_seleccionada);
        var puede = indice >= 0;
        // The null-forgiving operators only run when indice is at least 0, which needs both a
        // template and a selection.
        puede = puede && !EsFondoOMarco(_seleccionada!);
        BotonSubirCapa.IsEnabled = puede && indice < _plantilla!.Capas.Count - 1;
        BotonBajarCapa.IsEnabled = puede && indice > 0;
    }

    /// <summary>El fondo y el marco, que no cambian de orden.</summary>
    private static bool EsFondoOMarco(Capa capa) => capa is CapaImagen { Funcion: "fondo" or "marco" };

    /// <summary>
    /// Devuelve el fondo abajo del todo y el marco arriba del todo después de reordenar capas.
    /// </summary>
    private void FondoYMarcoEnSuSitio()
    {
        if (_plantilla == null) return;
        // ToList takes a snapshot, so the list can be changed while looping.
        foreach (var fondo in _plantilla.Capas.Where(c => c is CapaImagen { Funcion: "fondo" }).ToList())
        { _plantilla.Capas.Remove(fondo); _plantilla.Capas.Insert(0, fondo); }
        foreach (var marco in _plantilla.Capas.Where(c => c is CapaImagen { Funcion: "marco" }).ToList())
        { _plantilla.Capas.Remove(marco); _plantilla.Capas.Add(marco); }
    }

    private void AlDuplicarCapa(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null || _seleccionada == null) return;
        var copia = JsonTorvoTec.Clonar(_seleccionada);
        copia.Id = Guid.NewGuid().ToString("N");
        // A copy is unlocked and loses its Funcion, so copying a background or frame gives a
        // normal image.
        copia.Bloqueada = false;
        if (copia is CapaImagen copiada)
            copiada.Funcion = null;
        // The copy is shifted 20 pixels so it does not sit exactly on top of the original.
        copia.X += 20;
        copia.Y += 20;
        Anadir(copia);
    }

    private void AlEliminarCapa(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null || _seleccionada == null) return;
        Apuntar();
        _plantilla.Capas.Remove(_seleccionada);
        // Removing a photo renumbers the rest, so the numbers stay 1..n with no gaps.
        if (_seleccionada is CapaFoto)
            _plantilla.CompactarFotos();    // las fotos que quedan se renumeran sin huecos
        _seleccionada = null;
        Redibujar();
        MostrarPropiedades();
    }

    private void AlAlinear(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null || _seleccionada == null || _seleccionada.Bloqueada) return;
        if (sender is not Button { Tag: string accion }) return;
        Apuntar();
        switch (accion)
        {
            case "izquierda": _seleccionada.X = 0; break;
            // Centring uses the layer's size: a layer 400 wide on paper 1200 wide gets x 400.
            case "centroH": _seleccionada.X = (_plantilla.AnchoPx - _seleccionada.Ancho) / 2; break;
            case "derecha": _seleccionada.X = _plantilla.AnchoPx - _seleccionada.Ancho; break;
            case "arriba": _seleccionada.Y = 0; break;
            case "centroV": _seleccionada.Y = (_plantilla.AltoPx - _seleccionada.Alto) / 2; break;
            case "abajo": _seleccionada.Y = _plantilla.AltoPx - _seleccionada.Alto; break;
        }
        var mantener = _seleccionada;
        Redibujar();
        Seleccionar(mantener);
    }

    private void AlAcercar(object sender, RoutedEventArgs e) => CambiarZoom(1.25);
    private void AlAlejar(object sender, RoutedEventArgs e) => CambiarZoom(0.8);

    private void CambiarZoom(double factor)
    {
        // Zoom stays between 5 % and 300 %.
        var escala = Math.Clamp(Zoom.ScaleX * factor, 0.05, 3);
        Zoom.ScaleX = Zoom.ScaleY = escala;
        ActualizarZoom();
        DibujarSeleccion();     // el marco y los tiradores se rehacen con su tamaño en pantalla
    }

    private void ActualizarZoom() => TextoZoom.Text = $"{Zoom.ScaleX * 100:0}%";

    /// <summary>
    /// Ctrl+rueda sobre el lienzo acerca o aleja manteniendo bajo el cursor el mismo punto del papel.
    /// </summary>
    private void AlGirarRuedaEnLienzo(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;    // la rueda a secas desplaza
        var antes = e.GetPosition(VistaDelLienzo);                       // dónde está el cursor ahora
        var sobreLienzo = e.GetPosition(Lienzo);                         // el punto del papel bajo él
        CambiarZoom(e.Delta > 0 ? 1.15 : 1 / 1.15);
        // UpdateLayout applies the new scale, so TranslatePoint gives the point's position after
        // the zoom.
        VistaDelLienzo.UpdateLayout();                                   // el lienzo ya tiene su tamaño nuevo
        var despues = Lienzo.TranslatePoint(sobreLienzo, VistaDelLienzo);
        // The scroll shifts by how far the point has moved, so the same spot of paper stays under
        // the pointer.
        VistaDelLienzo.ScrollToHorizontalOffset(VistaDelLienzo.HorizontalOffset + despues.X - antes.X);
        VistaDelLienzo.ScrollToVerticalOffset(VistaDelLienzo.VerticalOffset + despues.Y - antes.Y);
        e.Handled = true;
    }

    private Point? _desplazandoDesde;
    private Point _desplazamientoInicial;

    /// <summary>
    /// Empieza a desplazar la vista con el botón central, o con el izquierdo mientras se mantiene
    /// pulsada la barra espaciadora.
    /// </summary>
    private void AlEmpezarDesplazamiento(object sender, MouseButtonEventArgs e)
    {
        // Both the middle button and Space with the left button start the pan.
        var conBarraEspaciadora = e.ChangedButton == MouseButton.Left && Keyboard.IsKeyDown(Key.Space);
        if (e.ChangedButton != MouseButton.Middle && !conBarraEspaciadora) return;
        _desplazandoDesde = e.GetPosition(VistaDelLienzo);
        _desplazamientoInicial = new Point(VistaDelLienzo.HorizontalOffset, VistaDelLienzo.VerticalOffset);
        // With capture, the pan keeps working when the pointer leaves the view.
        VistaDelLienzo.CaptureMouse();      // por si el puntero se va de los bordes mientras se desliza
        VistaDelLienzo.Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    private void AlDesplazar(object sender, MouseEventArgs e)
    {
        if (_desplazandoDesde is not { } origen) return;
        var ahora = e.GetPosition(VistaDelLienzo);
        // The view moves against the pointer: dragging 50 pixels to the right lowers the offset by
        // 50, so the paper follows the hand.
        VistaDelLienzo.ScrollToHorizontalOffset(_desplazamientoInicial.X - (ahora.X - origen.X));
        VistaDelLienzo.ScrollToVerticalOffset(_desplazamientoInicial.Y - (ahora.Y - origen.Y));
        e.Handled = true;
    }

    private void AlTerminarDesplazamiento(object sender, MouseButtonEventArgs e)
    {
        if (_desplazandoDesde == null) return;
        _desplazandoDesde = null;
        VistaDelLienzo.ReleaseMouseCapture();
        VistaDelLienzo.Cursor = null;
        e.Handled = true;
    }

    /// <summary>Un aviso con el título del editor de plantillas.</summary>
    private void AvisarEnElEditor(string texto) =>
        Alertas.Aviso(texto, Textos.T("Imp_Plantillas_Titulo"));

    private void AlAjustarZoom(object sender, RoutedEventArgs e) => AjustarZoom();

    /// <summary>Ajusta el zoom para que el papel entero quepa en la vista del lienzo.</summary>
    private void AjustarZoom()
    {
        // Before layout the viewport width is 0, so nothing is fitted yet.
        if (_plantilla == null || VistaDelLienzo.ViewportWidth <= 0) return;
        // un margen a cada lado para que el papel no toque los bordes
        var anchura = VistaDelLienzo.ViewportWidth - 80;
        var altura = VistaDelLienzo.ViewportHeight - 120;
        // On a 1000×900 view, the margins leave 920×780. A 1200×1800 paper fits at min(0.767,
        // 0.433) = 43 %.
        var escala = Math.Clamp(Math.Min(anchura / Math.Max(1, _plantilla.AnchoPx),
                                         altura / Math.Max(1, _plantilla.AltoPx)), 0.05, 3);
        Zoom.ScaleX = Zoom.ScaleY = escala;
        ActualizarZoom();
        DibujarSeleccion();
    }

    // ---------- Cambiar de plantilla y gestionarlas ----------

    /// <summary>
    /// Abre un borrador en blanco con el nombre del evento y un sufijo, sin repetir el de otra plantilla.
    /// </summary>
    private void CrearEnBlanco() =>
        AbrirUnBorrador(NombreLibre($"{_evento.Nombre} - {Textos.T("Pla_Sufijo_Nueva")}"));

    /// <summary>
    /// Crea una plantilla en blanco sin guardarla, la deja de borrador (<see cref="_borrador"/>) y
    /// la abre. Solo pasa a la biblioteca del evento cuando se pulsa Guardar.
    /// </summary>
    private void AbrirUnBorrador(string nombre)
    {
        // Any earlier draft is dropped before a new one is made.
        QuitarElBorrador();
        _borrador = _repositorio.NuevaSinGuardar(nombre, TamanoPapel.CuatroPorSeis);
        // CargarBiblioteca adds the draft to the list itself, because it is not on disk.
        CargarBiblioteca(_borrador.Id);
    }

    /// <summary>
    /// Olvida el borrador. Nunca se guardó, así que no hay fichero que borrar.
    /// </summary>
    private void QuitarElBorrador()
    {
        if (_borrador == null) return;
        _borrador = null;
    }

    private async void AlNueva(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null) return;
        if (_plantilla.Capas.Count > 0 && !await DialogoTexto.ConfirmarAsync(this,
            Textos.T("Pla_Nueva_Titulo"), Textos.T("Pla_Nueva_Pregunta"), Textos.T("Pla_Nueva_Aceptar")))
            return;

        Apuntar();
        // This empties the same template and keeps its id and name; it does not create a new one.
        _plantilla.Capas.Clear();
        _plantilla.ColorDeFondo = "#FFFFFF";
        _seleccionada = null;
        MostrarDiseno();
        Redibujar();
        Seleccionar(null);
        MostrarBiblioteca();
    }

    private async void AlEliminar(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null) return;
        var abierta = _plantilla;
        if (!await DialogoTexto.ConfirmarAsync(this,
            Textos.T("Edi_Eliminar_Plantilla"), Textos.T("Edi_Eliminar_Plantilla_Pregunta", abierta.Nombre),
            null, null, true))
            return;
        // If another template was opened while the dialog was up, nothing is deleted.
        if (!ReferenceEquals(_plantilla, abierta)) return;
        // como en Guardar: si el disco no se puede tocar, se avisa y no se sigue.
        if (!Intentar(() => _repositorio.EliminarDelEvento(_evento, abierta))) return;
        // With _plantilla set to null, HayCambios is false, so closing asks no questions.
        _plantilla = null;                      // ya no hay nada sin guardar que perder
        _guardado = string.Empty;
        ImagenesDeBiblioteca.Vaciar();
        Cerrado?.Invoke();
    }

    /// <summary>
    /// Imprime una copia de prueba de la plantilla con la impresora del evento. Cada hueco de foto
    /// se rellena con una imagen de color con su número.
    /// </summary>
    private async void AlImprimirPrueba(object sender, RoutedEventArgs e)
    {
        if (_plantilla == null) return;
        var impresora = ImpresionDirecta.ImpresoraPara(_evento);
        if (!impresora.Configurada)
        {
            Alertas.Aviso(Textos.T("Edi_Sin_Impresora"), Textos.T("Edi_Copia_De_Prueba"));
            return;
        }

        // The template and the settings are copied before Task.Run, so the background thread
        // touches no editor object.
        var plantilla = JsonTorvoTec.Clonar(_plantilla);
        var nitidez = _evento.Impresion.Nitidez;
        var rotar = _evento.Impresion.RotarParaEncajar;
        var nombreDelEvento = _evento.Nombre;
        // The button stays off until the print finishes or fails, so only one test print runs at a
        // time.
        BotonImprimirPrueba.IsEnabled = false;
        try
        {
            var resultado = await Task.Run(() =>
            {
                // The temporary folder is reused on every test print, and CreateDirectory does
                // nothing if it already exists.
                var carpeta = Path.Combine(Path.GetTempPath(), "TorvoTec", "prueba_plantilla");
                Directory.CreateDirectory(carpeta);
                var fotos = FotosDeRelleno(carpeta, plantilla.NumeroDeFotos);
                var contexto = new ContextoDeSesion { NumeroDeSesion = 1, NombreDelEvento = nombreDelEvento };
                var plan = ImpresionDirecta.PlanPara(plantilla, impresora);
                var impreso = new GeneradorDeImpresion().Generar(plantilla, fotos, contexto, nitidez,
                    Path.Combine(carpeta, "prueba_1x.jpg"), Path.Combine(carpeta, "prueba_2x.jpg"),
                    Path.Combine(carpeta, "prueba_thumb.jpg"), null, plan.Hoja);
                // Whether the printer uses a sheet decides between the 2x file and the 1x file.
                return new ServicioDeImpresion(Secreto.Desproteger).Imprimir(
                    plan.UsaHoja ? impreso.Ruta2x : impreso.Ruta1x, impresora, 1, rotar);
            });
            if (!resultado.Correcto) Alertas.Error(Textos.T("Edi_No_Se_Pudo_Imprimir", resultado.Error),
                Textos.T("Edi_Copia_De_Prueba"));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                                  or InvalidOperationException or ArgumentException)
        { Alertas.Error(Textos.T("Edi_No_Se_Pudo_Preparar_Copia", error.Message), Textos.T("Edi_Copia_De_Prueba")); }
        finally { BotonImprimirPrueba.IsEnabled = true; }
    }

    /// <summary>Una foto de relleno por cada hueco de la plantilla: un color liso con su número.</summary>
    private static List<string> FotosDeRelleno(string carpeta, int cuantas)
    {
        var rutas = new List<string>();
        // At least one photo is generated, even for a template with no slots.
        for (var i = 0; i < Math.Max(1, cuantas); i++)
        {
            var ruta = Path.Combine(carpeta, $"relleno_{i + 1}.jpg");
            using var foto = new SKBitmap(1800, 1200);
            using (var sobre = new SKCanvas(foto))
            {
                // Colours repeat every five photos.
                var color = ColoresDeFoto[i % ColoresDeFoto.Length];
                sobre.Clear(new SkiaSharp.SKColor(color.R, color.G, color.B));
                using var texto = new SKPaint
                {
                    Color = SKColors.White,
                    TextSize = 400,
                    IsAntialias = true,
                    TextAlign = SKTextAlign.Center
                };
                // The number is centred at x 900 on a 1800×1200 image, with its baseline at y 740.
                sobre.DrawText($"{i + 1}", 900, 740, texto);
            }
            Nitidez.GuardarJpeg(foto, ruta);
            rutas.Add(ruta);
        }
        return rutas;
    }

    /// <summary>Los colores de los huecos de foto, uno por número.</summary>
    private static readonly Color[] ColoresDeFoto =
    [
        Color.FromRgb(232, 58, 79),
        Color.FromRgb(155, 209, 74),
        Color.FromRgb(79, 195, 190),
        Color.FromRgb(232, 176, 58),
        Color.FromRgb(142, 124, 232)
    ];

    // ---------- Salir ----------

    /// <summary>
    /// Se dispara cuando el editor termina y la ventana debe volver a la pantalla anterior.
    /// </summary>
    public event Action? Cerrado;

    private void AlCerrar(object sender, RoutedEventArgs e) => Cerrar();

    /// <summary>
    /// Para la guía: pone el primer marco del catálogo y elige la primera capa de texto.
    /// </summary>
    internal void MuestraDeMarcoYTexto()
    {
        if (_plantilla == null) return;
        var marco = TorvoTec.Storage.CatalogoDeFondosYMarcos.PorDefecto
            .Listar("marco", _plantilla.AnchoPx, _plantilla.AltoPx).FirstOrDefault();
        if (marco != null) AlElegirDeLaBiblioteca("marco", marco.Ruta);
        var texto = _plantilla.Capas.OfType<CapaTexto>().FirstOrDefault();
        if (texto != null) Seleccionar(texto);
    }

    /// <summary>Para la guía: abre la biblioteca de fondos y marcos.</summary>
    internal void AbrirBibliotecaDeMuestra() =>
        AlAbrirBiblioteca(this, new RoutedEventArgs());

    /// <summary>
    /// Para la guía: la paleta de colores con un color ya elegido, para que no se vea vacía.
    /// </summary>
    internal UIElement PaletaDeMuestra()
    {
        // Setting Valor from code raises no ValorCambiado, so the template's background colour is
        // not changed.
        CampoColorFondo.Valor = "#B3CF3011";
        // From here on, the background field's picker no longer holds its palette content.
        return CampoColorFondo.SacarPaletaParaMuestra();
    }

    /// <summary>
    /// Cierra el editor preguntando antes qué hacer con los cambios sin guardar.
    /// </summary>
    public async void Cerrar()
    {
        await CerrarPreguntandoAsync();
    }

    /// <summary>
    /// Escape en el editor. Por orden: deja que un desplegable abierto se cierre; suelta el foco de
    /// un campo; quita la selección; y si no queda nada de eso, sale del editor preguntando por los
    /// cambios sin guardar.
    /// </summary>
    /// <returns>True si el editor ha atendido la tecla.</returns>
    public bool AtenderEscape()
    {
        if (_plantilla == null) return false;
        var foco = Keyboard.FocusedElement;
        // An open dropdown handles its own Escape, so the editor leaves it alone.
        if (foco is ComboBox { IsDropDownOpen: true } or ComboBoxItem)
            return false;                   // el desplegable se cierra él mismo

        foco = Keyboard.FocusedElement;
        if (foco is TextBox or ComboBox or PasswordBox or Slider)
        {
            Keyboard.ClearFocus();          // se suelta el campo, no se sale
            return true;
        }

        if (_seleccionada != null)
        {
            Seleccionar(null);              // se quita la selección, no se sale
            return true;
        }

        // A second Escape while the question is showing is swallowed without effect.
        if (_saliendoConEscape) return false;
        _saliendoConEscape = true;
        // The exit runs without being awaited; SalirConEscapeAsync clears the flag however it
        // ends.
        _ = SalirConEscapeAsync();          // una segunda Escape mientras se pregunta no repite la salida
        return true;
    }

    private bool _saliendoConEscape;

    /// <summary>Sale del editor y deja de marcar que se está saliendo, acabe como acabe.</summary>
    private async Task SalirConEscapeAsync()
    {
        try { await CerrarPreguntandoAsync(); }
        finally { _saliendoConEscape = false; }
    }

    /// <summary>
    /// Resuelve los cambios sin guardar y, si no se ha cancelado, suelta las miniaturas y cierra.
    /// </summary>
    private async Task CerrarPreguntandoAsync()
    {
        if (!await ResolverCambiosAsync()) return;
        ImagenesDeBiblioteca.Vaciar();
        Cerrado?.Invoke();
    }

    /// <summary>
    /// Un nombre de plantilla que no repite el de ninguna otra, de como mucho 80 caracteres. Si está
    /// ocupado se le añade " (2)", " (3)"… Vacío, se usa el nombre por defecto.
    /// </summary>
    /// <param name="idPropio">El id de la plantilla que se renombra, para que su nombre no choque consigo misma.</param>
    private string NombreLibre(string nombre, string? idPropio = null)
    {
        var n = nombre.Trim();
        if (n.Length == 0) n = Textos.T("Pla_NombrePorDefecto");
        // Names over 80 characters are cut and the trailing spaces trimmed.
        if (n.Length > 80) n = n[..80].TrimEnd();       // el nombre de una plantilla no pasa de 80 caracteres
        var usados = _repositorio.Listar().Where(p => p.Id != idPropio).Select(p => p.Nombre)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (!usados.Contains(n)) return n;

        // The set of used names is finite, so some suffix is always free.
        for (var i = 2; ; i++)
        {
            var sufijo = $" ({i})";
            // The base is shortened so the name with its suffix stays within 80. A 78-character
            // name plus " (2)" is cut to 76 characters first.
            var candidato = (n.Length + sufijo.Length > 80 ? n[..(80 - sufijo.Length)].TrimEnd() : n) + sufijo;
            if (!usados.Contains(candidato)) return candidato;
        }
    }
}
