/*
 * Asks the guest three kinds of question before a session: a name and message typed on an
 * on-screen keyboard, a choice among the event's templates, and a choice among its AI styles. Each
 * Ask method completes any earlier pending answer of its kind with null, creates a new
 * TaskCompletionSource, puts a panel on CapaDePregunta and starts a DispatcherTimer. The matching
 * Responder method stops that timer, removes the panel, clears the field and then sets the result
 * that the caller awaits. The template and style questions share one timer, while the name
 * question has its own, which each keystroke restarts. The internal members at the end let the
 * application's tests read and drive these questions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;
using TorvoTec.Storage;

namespace TorvoTec.App.Cabina;

/// <summary>
/// Lo que se le pregunta al invitado antes de la sesión: su nombre y su mensaje (la caricatura), la
/// plantilla entre las que el evento le deja elegir y el estilo de la foto con IA. Cada pregunta tapa
/// la cabina, se cancela con la X y se da por cancelada si nadie contesta a tiempo.
/// </summary>
public partial class VentanaCabina
{
    /// <summary>
    /// Non-null only while a name question is waiting, which is what PideElNombre reports. The
    /// Responder methods null it before completing it.
    /// </summary>
    private TaskCompletionSource<(string Nombre, string Mensaje)?>? _respuestaDelNombre;
    private TaskCompletionSource<Plantilla?>? _respuestaDePlantilla;
    private TaskCompletionSource<AiStyleChoice?>? _respuestaDeEstilo;
    /// <summary>
    /// Timeout of the name question. It is null once the question has been answered, so
    /// ReiniciarElRelojDelNombre then does nothing.
    /// </summary>
    private DispatcherTimer? _relojDelNombre;
    private TextBox? _campoDelNombre;
    private TextBox? _campoDelMensaje;
    private TextBlock? _avisoDelNombre;
    /// <summary>
    /// Kept only so GuestTemplateNamesForTest can list what was offered. ResponderALaPlantilla
    /// empties it.
    /// </summary>
    private IReadOnlyList<Plantilla> _plantillasOfrecidas = [];

    // ---------------------------------------------------------------- plantillas y estilos del evento

    private static RepositorioDePlantillas Plantillas() => new(App.CarpetaDeDatosEnUso);

    /// <summary>La plantilla con la que sale el modo: la suya (foto con IA) o la del evento.</summary>
    private static Plantilla? DefaultTemplate(Evento evento, ModoCaptura modo)
    {
        // A new repository is built over App.CarpetaDeDatosEnUso on every call, so it reads
        // whatever data folder is in use at that moment.
        var plantillas = Plantillas();
        // Buscar is passed to DefaultId as a lookup, and the returned id is looked up again to get
        // the Plantilla. A null id gives a null template.
        return ExperienceTemplates.DefaultId(evento, modo, plantillas.Buscar) is { } id ? plantillas.Buscar(id) : null;
    }

    /// <summary>Las plantillas entre las que el invitado elige; vacía si no se le deja.</summary>
    private static IReadOnlyList<Plantilla> GuestTemplateChoices(Evento evento, ModoCaptura modo, Plantilla? propia) =>
        ExperienceTemplates.GuestChoices(evento, modo, Plantillas().Buscar, propia);

    // ---------------------------------------------------------------- el nombre y el mensaje

    /// <summary>
    /// El nombre y el mensaje del invitado, con el teclado en pantalla. Un insulto no pasa: se avisa y
    /// se sigue preguntando. Nulo si se cancela o si pasa el minuto sin tocar nada.
    /// </summary>
    private Task<(string Nombre, string Mensaje)?> PedirElNombreAsync()
    {
        // An earlier caller still awaiting is released with null rather than left hanging when a
        // new question replaces the old one.
        _respuestaDelNombre?.TrySetResult(null);
        // With RunContinuationsAsynchronously, the awaiting code does not run inside TrySetResult,
        // which is called from click and timer handlers. It resumes afterwards, once the layer is
        // already gone.
        var respuesta = new TaskCompletionSource<(string Nombre, string Mensaje)?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _respuestaDelNombre = respuesta;

        // MaxLength only limits what is typed into the box directly. Text that the on-screen
        // keyboard sets in code is checked against it separately in Escribir.
        _campoDelNombre = new TextBox { MaxLength = ModoCaricatura.LargoDelNombre, FontSize = 30, Padding = new Thickness(10) };
        _campoDelMensaje = new TextBox { MaxLength = ModoCaricatura.LargoDelMensaje, FontSize = 24, Padding = new Thickness(10) };
        _avisoDelNombre = new TextBlock
        {
            Text = Textos.T("Cab_Nombre_NoPermitido"),
            Foreground = Brushes.OrangeRed,
            FontSize = 20,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        // Any change in either field, including changes made by the on-screen keyboard or by the
        // test hook, hides the rejection warning and gives the guest the full wait again.
        foreach (var campo in new[] { _campoDelNombre, _campoDelMensaje })
            campo.TextChanged += (_, _) => { _avisoDelNombre.Visibility = Visibility.Collapsed; ReiniciarElRelojDelNombre(); };

        var panel = new StackPanel { MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Rotulo(Textos.T("Cab_Nombre_Titulo"), 40, FontWeights.Bold));
        panel.Children.Add(Rotulo(Textos.T("Cab_Nombre_Tu_Nombre"), 20, FontWeights.Normal, 24));
        panel.Children.Add(_campoDelNombre);
        panel.Children.Add(Rotulo(Textos.T("Cab_Nombre_Tu_Mensaje"), 20, FontWeights.Normal, 16));
        panel.Children.Add(_campoDelMensaje);
        panel.Children.Add(_avisoDelNombre);
        panel.Children.Add(TecladoEnPantalla());
        panel.Children.Add(BotonesDeLaPregunta(ConfirmarElNombre, () => ResponderAlNombre(null)));
        MostrarLaPregunta(panel);
        // The name field starts with focus, so the on-screen keys write into it until the guest
        // taps the message field.
        _campoDelNombre.Focus();

        // The previous timer is stopped so that its pending tick cannot cancel the new question.
        _relojDelNombre?.Stop();
        _relojDelNombre = new DispatcherTimer { Interval = EsperaDelNombre };
        _relojDelNombre.Tick += (_, _) =>
        {
            RegistroEnDisco.Anotar("cabina", "Nadie escribió el nombre a tiempo: no se empieza la sesión.");
            ResponderAlNombre(null);
        };
        _relojDelNombre.Start();
        return respuesta.Task;
    }

    /// <summary>Cada tecla vuelve a dar al invitado el minuto entero.</summary>
    private void ReiniciarElRelojDelNombre()
    {
        // Restarts only a running timer. Stop followed by Start makes the DispatcherTimer count
        // its whole interval again from now.
        if (_relojDelNombre is not { IsEnabled: true } reloj) return;
        reloj.Stop();
        reloj.Start();
    }

    private void ConfirmarElNombre()
    {
        // Whatever Recortar returns is used, and a null result becomes an empty string, so the
        // answer never carries null.
        var nombre = ModoCaricatura.Recortar(_campoDelNombre?.Text, ModoCaricatura.LargoDelNombre) ?? string.Empty;
        var mensaje = ModoCaricatura.Recortar(_campoDelMensaje?.Text, ModoCaricatura.LargoDelMensaje) ?? string.Empty;
        // When either text is rejected, the question stays open, the warning appears and the wait
        // restarts. Editing a field hides the warning again through TextChanged.
        if (FiltroDePalabras.Contiene(nombre) || FiltroDePalabras.Contiene(mensaje))
        {
            RegistroEnDisco.Anotar("cabina", "El nombre o el mensaje no pasa el filtro de palabras.");
            _avisoDelNombre!.Visibility = Visibility.Visible;
            ReiniciarElRelojDelNombre();
            return;
        }
        ResponderAlNombre((nombre, mensaje));
    }

    /// <summary>
    /// The timer is stopped first so it cannot fire a second answer. The field is cleared before
    /// TrySetResult so that PideElNombre is already false when the caller resumes. TrySetResult
    /// ignores a source that is already completed.
    /// </summary>
    private void ResponderAlNombre((string Nombre, string Mensaje)? respuesta)
    {
        _relojDelNombre?.Stop();
        _relojDelNombre = null;
        QuitarLaPregunta();
        var espera = _respuestaDelNombre;
        _respuestaDelNombre = null;
        espera?.TrySetResult(respuesta);
    }

    /// <summary>Las filas del teclado, más el espacio y el borrado; cada tecla va al campo que tenga el foco.</summary>
    private UIElement TecladoEnPantalla()
    {
        var teclado = new StackPanel { Margin = new Thickness(0, 24, 0, 0) };
        void Escribir(string texto)
        {
            // The message box gets the text only while it holds keyboard focus. In every other
            // case the name box gets it.
            var campo = _campoDelMensaje!.IsKeyboardFocusWithin ? _campoDelMensaje : _campoDelNombre!;
            // Input that would exceed the limit is dropped whole. For example, a 64-wide key on a
            // box at 19 of 20 characters adds its single letter, and a further key is then
            // ignored.
            if (campo.Text.Length + texto.Length > campo.MaxLength) return;
            // Text is inserted at the caret, and the caret moves past it. For example, "Ana" with
            // the caret at 1 becomes "Axna" with the caret at 2 after typing "x".
            var donde = campo.CaretIndex;
            campo.Text = campo.Text.Insert(donde, texto);
            campo.CaretIndex = donde + texto.Length;
        }
        void Borrar()
        {
            var campo = _campoDelMensaje!.IsKeyboardFocusWithin ? _campoDelMensaje : _campoDelNombre!;
            var donde = campo.CaretIndex;
            // With the caret at the start there is nothing before it to delete.
            if (donde == 0) return;
            // Deletes the character before the caret. For example, "Ana" with the caret at 3
            // becomes "An" with the caret at 2.
            campo.Text = campo.Text.Remove(donde - 1, 1);
            campo.CaretIndex = donde - 1;
        }
        Button Tecla(string rotulo, Action alPulsar, double ancho = 64)
        {
            // Focusable=false keeps the tap from taking focus away from the text box, because
            // Escribir and Borrar decide their target by focus.
            var tecla = new Button { Content = rotulo, Width = ancho, Height = 64, Margin = new Thickness(3), FontSize = 24, Focusable = false };
            tecla.Click += AlPulsarYReiniciar(alPulsar);
            return tecla;
        }

        foreach (var fila in FilasDelTeclado)
        {
            var teclas = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var letra in fila)
            {
                // Each key's lambda captures its own string, so every button writes its own
                // letter.
                var texto = letra.ToString();
                teclas.Children.Add(Tecla(texto, () => Escribir(texto)));
            }
            teclado.Children.Add(teclas);
        }
        var ultima = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        ultima.Children.Add(Tecla(Textos.T("Cab_Teclado_Espacio"), () => Escribir(" "), 420));
        ultima.Children.Add(Tecla("⌫", Borrar, 120));
        teclado.Children.Add(ultima);
        return teclado;
    }

    // ---------------------------------------------------------------- la plantilla

    /// <summary>El invitado elige una de las plantillas; nulo si cancela o si pasa el minuto.</summary>
    private Task<Plantilla?> AskTemplateAsync(IReadOnlyList<Plantilla> plantillas)
    {
        _respuestaDePlantilla?.TrySetResult(null);
        var respuesta = new TaskCompletionSource<Plantilla?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _respuestaDePlantilla = respuesta;
        // Only the test property reads this list.
        _plantillasOfrecidas = plantillas;

        var repositorio = Plantillas();
        var opciones = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 32, 0, 0) };
        foreach (var plantilla in plantillas)
        {
            // When no preview comes back, the option shows just the template's name.
            var vista = VistaPreviaDePlantilla.Obtener(plantilla, repositorio.CarpetaDe(plantilla), 360);
            opciones.Children.Add(Opcion(plantilla.Nombre, vista is null ? null : Cargar(vista, 480),
                () => ResponderALaPlantilla(plantilla)));
        }
        // Cancelling and running out of time both end up in ResponderALaPlantilla(null).
        MostrarLaEleccion(Textos.T("Cab_EligePlantilla"), opciones, () => ResponderALaPlantilla(null), TemplateWait);
        return respuesta.Task;
    }

    /// <summary>
    /// Follows the same order as ResponderAlNombre: stop the timer, remove the panel, clear the
    /// state, and only then complete the task.
    /// </summary>
    private void ResponderALaPlantilla(Plantilla? plantilla)
    {
        PararElRelojDeLaEleccion();
        QuitarLaPregunta();
        var espera = _respuestaDePlantilla;
        _respuestaDePlantilla = null;
        _plantillasOfrecidas = [];
        espera?.TrySetResult(plantilla);
    }

    // ---------------------------------------------------------------- el estilo de la IA

    /// <summary>El invitado elige uno de los estilos de IA del evento; nulo si cancela o si pasa el minuto.</summary>
    private Task<AiStyleChoice?> AskAiStyleAsync(IReadOnlyList<AiStyleChoice> estilos)
    {
        _respuestaDeEstilo?.TrySetResult(null);
        var respuesta = new TaskCompletionSource<AiStyleChoice?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _respuestaDeEstilo = respuesta;

        // Style names are shown in the interface language that is set when the question opens.
        var idioma = App.Ajustes.IdiomaDeLaInterfaz;
        var opciones = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 32, 0, 0) };
        foreach (var estilo in estilos)
            opciones.Children.Add(Opcion(estilo.DisplayName(idioma), null, () => ResponderAlEstilo(estilo)));
        MostrarLaEleccion(Textos.T("Cab_EligeEstilo"), opciones, () => ResponderAlEstilo(null), AiStyleWait);
        return respuesta.Task;
    }

    private void ResponderAlEstilo(AiStyleChoice? estilo)
    {
        PararElRelojDeLaEleccion();
        QuitarLaPregunta();
        var espera = _respuestaDeEstilo;
        _respuestaDeEstilo = null;
        espera?.TrySetResult(estilo);
    }

    // ---------------------------------------------------------------- la capa de la pregunta

    private DispatcherTimer? _relojDeLaEleccion;

    /// <summary>
    /// Shared by the template and style questions. There is no Accept button, because tapping an
    /// option answers at once. The ScrollViewer lets a long list be panned vertically.
    /// </summary>
    private void MostrarLaEleccion(string titulo, UIElement opciones, Action alCancelar, TimeSpan espera)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Rotulo(titulo, 40, FontWeights.Bold));
        panel.Children.Add(opciones);
        panel.Children.Add(BotonesDeLaPregunta(null, alCancelar));
        MostrarLaPregunta(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly });

        // Any previous choice timer is stopped before it is replaced, so only the newest question
        // can time out.
        PararElRelojDeLaEleccion();
        _relojDeLaEleccion = new DispatcherTimer { Interval = espera };
        _relojDeLaEleccion.Tick += (_, _) =>
        {
            RegistroEnDisco.Anotar("cabina", "Nadie eligió a tiempo: no se empieza la sesión.");
            // The timeout goes through the same cancel action as the button, which also stops this
            // timer through PararElRelojDeLaEleccion.
            alCancelar();
        };
        _relojDeLaEleccion.Start();
    }

    private void PararElRelojDeLaEleccion()
    {
        _relojDeLaEleccion?.Stop();
        _relojDeLaEleccion = null;
    }

    private void MostrarLaPregunta(UIElement contenido)
    {
        // Clearing first means only one question is ever on the layer.
        CapaDePregunta.Children.Clear();
        CapaDePregunta.Children.Add(contenido);
        CapaDePregunta.Visibility = Visibility.Visible;
        // The floating button is refreshed after the layer's visibility changes. QuitarLaPregunta
        // does the same.
        ActualizarBotonFlotante();
    }

    private void QuitarLaPregunta()
    {
        CapaDePregunta.Children.Clear();
        CapaDePregunta.Visibility = Visibility.Collapsed;
        ActualizarBotonFlotante();
    }

    private static TextBlock Rotulo(string texto, double tamano, FontWeight peso, double arriba = 0) => new()
    {
        Text = texto,
        FontSize = tamano,
        FontWeight = peso,
        Foreground = Brushes.White,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, arriba, 0, 6),
    };

    /// <summary>Una opción que se toca: su imagen, si la tiene, y su nombre debajo.</summary>
    private static Button Opcion(string nombre, ImageSource? imagen, Action alElegir)
    {
        var contenido = new StackPanel { Width = 260 };
        if (imagen is not null)
            contenido.Children.Add(new Image { Source = imagen, Height = 300, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 12) });
        contenido.Children.Add(new TextBlock { Text = nombre, FontSize = 24, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
        var boton = new Button { Content = contenido, Margin = new Thickness(12), Padding = new Thickness(16), Cursor = Cursors.Hand };
        boton.Click += (_, _) => alElegir();
        return boton;
    }

    /// <summary>
    /// Cancel is always present. Accept is added to its right only when an accept action is given,
    /// as it is for the name question.
    /// </summary>
    private static StackPanel BotonesDeLaPregunta(Action? alAceptar, Action alCancelar)
    {
        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 28, 0, 0) };
        var cancelar = new Button { Content = Textos.T("Ui_Cancelar"), FontSize = 24, Padding = new Thickness(32, 12, 32, 12), Margin = new Thickness(8) };
        cancelar.Click += (_, _) => alCancelar();
        botones.Children.Add(cancelar);
        if (alAceptar is null) return botones;
        var aceptar = new Button { Content = Textos.T("Ui_Aceptar"), FontSize = 24, Padding = new Thickness(32, 12, 32, 12), Margin = new Thickness(8) };
        // SetResourceReference makes the Accept button follow the BotonPrimario style from
        // resources, including later changes to that resource.
        aceptar.SetResourceReference(StyleProperty, "BotonPrimario");
        aceptar.Click += (_, _) => alAceptar();
        botones.Children.Add(aceptar);
        return botones;
    }

    // ---------------------------------------------------------------- para las pruebas de la aplicación

    internal bool PideElNombre => _respuestaDelNombre is not null;
    internal bool AvisaDelNombre => _avisoDelNombre?.Visibility == Visibility.Visible;
    internal bool AsksForTemplate => _respuestaDePlantilla is not null;
    internal bool AsksForAiStyle => _respuestaDeEstilo is not null;
    internal IReadOnlyList<string> GuestTemplateNamesForTest => _plantillasOfrecidas.Select(p => p.Nombre).ToList();

    /// <summary>
    /// Does nothing until a name question has built its fields. Setting Text raises TextChanged,
    /// which hides the warning and restarts the wait, just as real typing does.
    /// </summary>
    internal void EscribirElNombreDeMuestra(string nombre, string mensaje)
    {
        if (_campoDelNombre is null || _campoDelMensaje is null) return;
        _campoDelNombre.Text = nombre;
        _campoDelMensaje.Text = mensaje;
    }

    /// <summary>
    /// Goes through the same filter and answer path that the Accept button uses.
    /// </summary>
    internal void ConfirmarElNombreDeMuestra() => ConfirmarElNombre();

    internal void PickTemplateForTest(Plantilla plantilla) => ResponderALaPlantilla(plantilla);

    internal void PickAiStyleForTest(AiStyleChoice estilo) => ResponderAlEstilo(estilo);

    /// <summary>El último fotograma que ha mandado la cámara, o nada si aún no ha mandado ninguno.</summary>
    internal System.Windows.Media.Imaging.BitmapSource? CuadroDeLaCamara => _ultimoFotograma is { } jpeg ? Cargar(jpeg) : null;
}
