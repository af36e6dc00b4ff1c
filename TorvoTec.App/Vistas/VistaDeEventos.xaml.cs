using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.App.Temas;
using TorvoTec.App.VistaModelo;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Storage;

namespace TorvoTec.App.Vistas;

/// <summary>
/// La lista de eventos guardados: buscar, filtrar y ordenar; crear, editar, duplicar y borrar; y abrir
/// uno en la cabina o en su configuración. Cada tarjeta enseña el estado de su impresora y el de la
/// cámara, y pulsarlos lleva a sus ajustes. La ficha, las plantillas, la galería y las analíticas se
/// abren encima, en <see cref="CapaDeDialogo"/>.
/// </summary>
public partial class VistaDeEventos : UserControl
{
    private readonly GestorDeEventosVM _vm;
    private readonly RepositorioDeEventos _repositorio;

    /// <summary>Abrir el evento en la cabina, con su plantilla.</summary>
    public event Action<Evento, Plantilla>? Lanzar;

    /// <summary>Abrir el evento en su configuración, sin arrancar la cabina.</summary>
    public event Action<Evento, Plantilla>? Configurar;

    /// <summary>Los ajustes generales en la sección de un dispositivo: «impresion» o «camara».</summary>
    public event Action<string>? DispositivoSolicitado;

    /// <summary>El diseñador de plantillas, con el evento elegido (o ninguno).</summary>
    public event Action<Evento?>? DisenarPlantillas;

    /// <summary>El diseñador desde el selector de plantillas del evento: la plantilla (o ninguna) y si es nueva.</summary>
    public event Action<Evento, string?, bool>? DisenarDesdeElListado;

    public VistaDeEventos(GestorDeEventosVM vm, RepositorioDeEventos repositorio)
    {
        InitializeComponent();
        _vm = vm;
        _repositorio = repositorio;
        DataContext = vm;

        PintarListas();
        // Combo texts are built in code, so they are rebuilt on every language change along with
        // the VM's texts.
        Textos.AlCambiarElIdioma(this, () =>
        {
            PintarListas();
            _vm.RefrescarTextos();
        });
        Tema.Cambiado += _vm.RefrescarColoresDeTema;
        // La cuenta decide qué eventos se ven: al entrar o salir se vuelve a leer, después de que se apunte.
        App.CuentaCambiada += () => Dispatcher.InvokeAsync(() =>
        {
            if (RepositorioDeEventos.ExigeCuenta && RepositorioDeEventos.CuentaActual is null) _vm.Vaciar();
            else _vm.Recargar();
        });
        _vm.Eventos.CollectionChanged += (_, _) => PintarVacia();
        IsVisibleChanged += (_, _) =>
        {
            // Printer status is read again each time the view becomes visible, not only at
            // construction.
            if (IsVisible) _vm.RefrescarEstadoDeImpresoras();
        };
        PintarVacia();
    }

    internal int CuantosEventos => _vm.Eventos.Count;

    public void Recargar() => _vm.Recargar();

    public void MostrarEstadoDeCamara(EstadoDeCamara? estado) => _vm.MostrarCamara(estado);

    public IReadOnlyList<PasoDeGuia> PasosDeLaGuia() =>
    [
        new(BotonNuevo, Textos.T("GuiaEve_Nuevo_Titulo"), Textos.T("GuiaEve_Nuevo_Texto")),
        new(BarraDeBusqueda, Textos.T("GuiaEve_Buscar_Titulo"), Textos.T("GuiaEve_Buscar_Texto")),
        new(Lista, Textos.T("GuiaEve_Tarjetas_Titulo"), Textos.T("GuiaEve_Tarjetas_Texto")),
        new(BotonCamara, Textos.T("GuiaEve_Camara_Titulo"), Textos.T("GuiaEve_Camara_Texto")),
    ];

    // ---------------------------------------------------- la lista

    /// <summary>El filtro y el orden, con sus textos en el idioma de ahora.</summary>
    private void PintarListas()
    {
        // Each text key is the prefix plus the enum member's name.
        Rellenar(ListaFiltro, Enum.GetValues<FiltroDeEventos>(), f => Textos.T("Eve_Filtro_" + f), _vm.Filtro);
        Rellenar(ListaOrden, Enum.GetValues<OrdenDeEventos>(), o => Textos.T("Eve_Orden_" + o), _vm.Orden);
    }

    private static void Rellenar<T>(ComboBox lista, T[] valores, Func<T, string> texto, T elegido) where T : struct, Enum
    {
        lista.Items.Clear();
        foreach (var valor in valores)
            lista.Items.Add(new ComboBoxItem { Content = texto(valor), Tag = valor });
        // Clearing leaves SelectedItem null, which the change handlers' patterns ignore. The VM's
        // value therefore survives the rebuild and is reselected here. It becomes -1 if that value
        // is missing from the array.
        lista.SelectedIndex = Array.IndexOf(valores, elegido);
    }

    private void AlCambiarFiltro(object sender, SelectionChangedEventArgs e)
    {
        if (ListaFiltro.SelectedItem is ComboBoxItem { Tag: FiltroDeEventos filtro }) _vm.Filtro = filtro;
    }

    private void AlCambiarOrden(object sender, SelectionChangedEventArgs e)
    {
        if (ListaOrden.SelectedItem is ComboBoxItem { Tag: OrdenDeEventos orden }) _vm.Orden = orden;
    }

    private void AlBuscar(object sender, TextChangedEventArgs e) =>
        PistaBusqueda.Visibility = CampoBusqueda.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void PintarVacia() =>
        SinEventos.Visibility = _vm.Eventos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>La ficha de la tarjeta (o de uno de sus botones), que queda como la elegida.</summary>
    private FichaDeEvento? Ficha(object sender)
    {
        // Side effect: any button on a card also makes its event the selected one.
        if ((sender as FrameworkElement)?.DataContext is not FichaDeEvento ficha) return null;
        _vm.Seleccionado = ficha;
        return ficha;
    }

    private void AlElegirTarjeta(object sender, MouseButtonEventArgs e)
    {
        // Outside selection mode a press only selects; in selection mode it also toggles the mark.
        if (Ficha(sender) is { } ficha && _vm.EnSeleccion) ficha.Marcado = !ficha.Marcado;
    }

    /// <summary>
    /// Resolves the active template through DeArranque with a repository over the same data folder.
    /// </summary>
    private Plantilla PlantillaDe(Evento evento) =>
        new RepositorioDePlantillas(_repositorio.CarpetaDeDatos).DeArranque(evento.PlantillaActiva);

    private void AlAbrir(object sender, RoutedEventArgs e)
    {
        if (Ficha(sender) is { } ficha) Lanzar?.Invoke(ficha.Evento, PlantillaDe(ficha.Evento));
    }

    private void AlConfigurar(object sender, RoutedEventArgs e)
    {
        if (Ficha(sender) is { } ficha) Configurar?.Invoke(ficha.Evento, PlantillaDe(ficha.Evento));
    }

    private void AlPedirDispositivo(object sender, RoutedEventArgs e)
    {
        // Called only to select the card's event. Tag carries the section name, and Handled keeps
        // the press from also reaching the card.
        Ficha(sender);
        if (sender is FrameworkElement { Tag: string seccion }) DispositivoSolicitado?.Invoke(seccion);
        e.Handled = true;
    }

    private void AlDisenarPlantillas(object sender, RoutedEventArgs e) => DisenarPlantillas?.Invoke(_vm.Seleccionado?.Evento);

    private void AlCrearEvento(object sender, RoutedEventArgs e) => AbrirFicha(null);

    private void AlEditar(object sender, RoutedEventArgs e) => AbrirFicha(Ficha(sender));

    private void AlElegirPlantillas(object sender, RoutedEventArgs e) => AbrirSelector(Ficha(sender));

    private void AlAbrirGaleria(object sender, RoutedEventArgs e) => AbrirGaleria(Ficha(sender));

    private void AlAbrirAnaliticas(object sender, RoutedEventArgs e) => AbrirAnaliticas(Ficha(sender));

    private void AlAbrirMetricas(object sender, RoutedEventArgs e) => AbrirMetricas();

    private void AlDuplicar(object sender, RoutedEventArgs e)
    {
        if (Ficha(sender) is not { } ficha) return;
        try
        {
            _vm.Duplicar(ficha, Textos.T("Cab_NombreCopia", ficha.Evento.Nombre));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Alertas.Error(Textos.T("Vis_NoSePudoGuardarElEvento", ex.Message));
        }
    }

    private async void AlEliminar(object sender, RoutedEventArgs e)
    {
        if (Ficha(sender) is { } ficha) await EliminarAsync([ficha]);
    }

    private async void AlEliminarMarcados(object sender, RoutedEventArgs e)
    {
        var marcados = _vm.Objetivo();
        if (marcados.Count == 0) return;
        await EliminarAsync(marcados);
        // Selection mode ends once the delete flow returns, whether it deleted or was declined.
        _vm.EnSeleccion = false;
    }

    /// <summary>
    /// Borra tras confirmarlo, avisando antes si alguno está abierto en otra cabina. El repositorio los
    /// apunta en la lista de borrados, para que ninguna cabina que los tenga abiertos los vuelva a crear.
    /// </summary>
    private async Task EliminarAsync(IReadOnlyList<FichaDeEvento> fichas)
    {
        // One warning per event open on another machine. Declining any of them cancels the whole
        // deletion before the general confirmation.
        foreach (var ficha in fichas)
        {
            if (MarcaDeUso.AbiertoEnOtraMaquina(ficha.Evento.CarpetaDeDatos) is not { } maquina) continue;
            var nl = Environment.NewLine;
            var aviso = Textos.T("Vis_CuidadoUnaCabina") + nl + nl + Textos.T("Vis_EventoAbiertoEn", ficha.Nombre, maquina)
                + nl + nl + Textos.T("Vis_SiLoBorraUna");
            if (!await DialogoTexto.ConfirmarAsync(this, Textos.T("Vis_EventoEnUso"), aviso, Textos.T("Vis_BorrarIgualmente"), null, peligro: true))
                return;
        }
        var pregunta = fichas.Count == 1
            ? Textos.T("Vis_EliminarEvento", fichas[0].Nombre)
            : Textos.T("Eve_EliminarVarios", fichas.Count);
        if (!await DialogoTexto.ConfirmarAsync(this, Textos.T("Vis_TituloEliminarEvento"), pregunta, Textos.T("Ui_Eliminar"), null, peligro: true))
            return;
        try
        {
            _vm.Eliminar(fichas);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed delete may have removed some events already, so the list is read again
            // before reporting.
            _vm.Recargar();
            Alertas.Error(Textos.T("Eve_NoSePudoEliminar", ex.Message));
        }
    }

    // ---------------------------------------------------- lo que se abre encima

    internal void AbrirEdicionDelElegido() => AbrirFicha(_vm.Seleccionado);
    internal void AbrirSelectorDelElegido() => AbrirSelector(_vm.Seleccionado);
    internal void AbrirAnaliticasDelElegido() => AbrirAnaliticas(_vm.Seleccionado);
    internal void AbrirGaleriaDelElegido() => AbrirGaleria(_vm.Seleccionado);

    private void MostrarDialogo(UIElement contenido)
    {
        CapaDeDialogo.Content = contenido;
        CapaDeDialogo.Visibility = Visibility.Visible;
    }

    private void CerrarDialogo()
    {
        CapaDeDialogo.Content = null;
        CapaDeDialogo.Visibility = Visibility.Collapsed;
    }

    /// <summary>La ficha de un evento nuevo (sin <paramref name="ficha"/>) o de uno que ya existe.</summary>
    private void AbrirFicha(FichaDeEvento? ficha)
    {
        var editor = new EditorDeEvento();
        if (ficha is null)
        {
            editor.PrepararNuevo();
            // A new event is created on confirm; an existing one is updated through its card.
            editor.AlConfirmar = (datos, miniatura) => _vm.Crear(datos, miniatura);
        }
        else
        {
            editor.PrepararEdicion(ficha.Evento);
            editor.AlConfirmar = (datos, miniatura) => _vm.Actualizar(ficha, datos, miniatura);
        }
        editor.Cerrado += CerrarDialogo;
        MostrarDialogo(editor);
    }

    private void AbrirSelector(FichaDeEvento? ficha)
    {
        if (ficha is null) return;
        var evento = ficha.Evento;
        // Opened for the event's own template, neither for AI PHOTO nor for a guest capture.
        var selector = new SelectorDePlantilla(evento, new RepositorioDePlantillas(_repositorio.CarpetaDeDatos));
        selector.Cerrado += cambio =>
        {
            CerrarDialogo();
            // The event is saved and the list reloaded only when the selector reports a change.
            if (!cambio) return;
            _repositorio.Guardar(evento);
            _vm.Recargar();
        };
        // The overlay closes first. A new design passes no id and true; editing passes the
        // template id and false.
        selector.DisenarSolicitado += () => { CerrarDialogo(); DisenarDesdeElListado?.Invoke(evento, null, true); };
        selector.EditarSolicitado += id => { CerrarDialogo(); DisenarDesdeElListado?.Invoke(evento, id, false); };
        MostrarDialogo(selector);
    }

    private void AbrirGaleria(FichaDeEvento? ficha)
    {
        if (ficha is null) return;
        var galeria = new GaleriaDelEvento(ficha.Evento);
        galeria.Cerrado += CerrarDialogo;
        galeria.Cambiado += _vm.Recargar;
        MostrarDialogo(galeria);
    }

    private void AbrirAnaliticas(FichaDeEvento? ficha)
    {
        if (ficha is null) return;
        var analiticas = new PanelDeAnaliticas(ficha.Evento);
        analiticas.Cerrado += CerrarDialogo;
        MostrarDialogo(analiticas);
    }

    /// <summary>Las métricas de todos los eventos de la lista.</summary>
    internal void AbrirMetricas()
    {
        // A snapshot of the events currently listed, so filters in effect apply to the metrics.
        var metricas = new PanelDeMetricas([.. _vm.Eventos.Select(f => f.Evento)], _repositorio.CarpetaDeDatos);
        metricas.Cerrado += CerrarDialogo;
        MostrarDialogo(metricas);
    }
}
