namespace TorvoTec.App.Vistas;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.App.Temas;
using TorvoTec.Core.Modelo;

public partial class PanelDeAjustesGenerales : UserControl
{
    /// <summary>Pasos de la guía de este panel: la barra de secciones, la entrada de la
    /// cuenta y el contenido de la sección abierta.</summary>
    public IReadOnlyList<PasoDeGuia> PasosDeLaGuia() =>
    [
        new(Riel, Textos.T("GuiaGen_Riel_Titulo"), Textos.T("GuiaGen_Riel_Texto")),
        new(EntradaCuenta, Textos.T("GuiaGen_Cuenta_Titulo"), Textos.T("GuiaGen_Cuenta_Texto")),
        new(Contenido, Textos.T("GuiaGen_Contenido_Titulo"), Textos.T("GuiaGen_Contenido_Texto")),
    ];

    /// <summary>
    /// Cómo crear el panel de la cuenta: <em>lo pone quien abre el ajuste</em>, no este
    /// control. Sin fábrica, la entrada de la cuenta queda oculta.
    /// </summary>
    public Func<UIElement>? CrearCuenta
    {
        get => _crearCuenta;
        set
        {
            _crearCuenta = value;
            // The setter can run while the named element is still null; the entry's visibility is
            // then left as it is.
            if (EntradaCuenta is not null)
            {
                EntradaCuenta.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
    private Func<UIElement>? _crearCuenta;

    /// <summary>
    /// Without a factory, the "camara" or "impresion" key opens the general page instead.
    /// </summary>
    public Func<UIElement>? CrearCamara { get; set; }
    public Func<UIElement>? CrearImpresion { get; set; }

    /// <summary>
    /// Raised only by Cerrar, after the settings have been saved.
    /// </summary>
    public event Action? Cerrado;

    /// <summary>
    /// La sección abierta. «Refrescar» la genera de nuevo y, con ella, los selectores
    /// con los valores guardados.
    /// </summary>
    private string _clave = "general";

    public PanelDeAjustesGenerales()
    {
        InitializeComponent();
        // The panel takes keyboard focus on load so that Escape reaches AlPulsarTecla without a
        // click first.
        Loaded += (_, _) => Focus();
        IrA("general");
        // «Refrescar» reconstruye la página de la sección abierta: con ella, los
        // selectores vuelven a leer los ajustes y los textos salen en el idioma nuevo.
        Textos.AlCambiarElIdioma(this, Refrescar);
    }

    /// <summary>
    /// Atiende Escape. Con un desplegable abierto devuelve false y se lo deja a él; en un
    /// campo de texto solo le quita el foco; si no, cierra el panel.
    /// </summary>
    public bool AtenderEscape()
    {
        // An open drop-down closes its own list on Escape, so returning false leaves the panel
        // open.
        if (Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true } or ComboBoxItem) return false;

        if (Keyboard.FocusedElement is TextBox or PasswordBox)
        {
            // In a text field, Escape only drops the focus and the panel stays open; true marks
            // the key as handled.
            Keyboard.ClearFocus();
            return true;
        }

        Cerrar();
        return true;
    }

    /// <summary>
    /// Rehace lo que hay abierto: hace falta cuando se cambia algo que afecta a más de
    /// una página a la vez.
    /// </summary>
    public void Refrescar() => IrA(_clave);

    /// <summary>Abre la sección con esa clave, como cuando se pulsa en la barra.</summary>
    public void IrA(string clave)
    {
        // Refrescar reopens whatever key is stored here, so it is set before anything else.
        _clave = clave;

        // Lo que se estaba ajustando se da por bueno antes de cambiar de página.
        App.GuardarAjustesAhora();

        // Primero se quita la página vieja y después se pone la nueva.
        Contenido.Content = null;
        Contenido.Content = CrearSeccion(clave);
        // Al pasar de una sección a otra se ve el arranque de la página nueva, no
        // la posición a medio bajar de la de antes.
        if (!Equals(Desplazador.Tag, clave)) Desplazador.ScrollToTop();
        // Tag records which section the scroll position belongs to. A refresh of the same section
        // keeps its offset.
        Desplazador.Tag = clave;

        foreach (var boton in Riel.Children.OfType<RadioButton>())
        {
            // The bar is synced from here, so calls from code and from a click leave the same
            // button checked. Equals is used because Tag is an object.
            boton.IsChecked = Equals(boton.Tag, clave);
        }
    }

    /// <summary>
    /// Any unknown key, and a factory key whose factory is null, falls through to the general page.
    /// </summary>
    private UIElement CrearSeccion(string clave) => clave switch
    {
        "bloqueo" => new PaginaBloqueo(App.Ajustes),
        "cuenta" when CrearCuenta is not null => CrearCuenta(),
        "camara" when CrearCamara is not null => CrearCamara(),
        "impresion" when CrearImpresion is not null => CrearImpresion(),
        "acerca" => new PaginaAcercaDe(),
        _ => CrearGeneral(),
    };

    // ===================  General  (ajustes generales de la app)  ===================

    private static UIElement CrearGeneral()
    {
        // The method is static, so styles come from application resources and not from this
        // control.
        var tema = Application.Current;

        var idioma = new ComboBox { MinWidth = 220, ItemsSource = Textos.Disponibles };
        // A saved code that is not in the list falls back to the first language, so the list must
        // not be empty. The selection is set before the handler is attached, so it neither saves
        // nor reapplies.
        idioma.SelectedItem = Textos.Disponibles.FirstOrDefault(i => i.Codigo == App.Ajustes.IdiomaDeLaInterfaz)
                              ?? Textos.Disponibles[0];
        idioma.SelectionChanged += (_, _) =>
        {
            if (idioma.SelectedItem is not IdiomaDeLaInterfaz elegido) return;
            App.Ajustes.IdiomaDeLaInterfaz = elegido.Codigo;
            App.GuardarAjustesAhora();
            // Applying the language comes last. The language change runs Refrescar, which rebuilds
            // this page and replaces this combo box.
            Textos.Aplicar(elegido.Codigo);
        };

        var fila = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        fila.Children.Add(idioma);

        var contenido = new StackPanel();
        contenido.Children.Add(new TextBlock { Text = Textos.T("Idioma_Titulo"), Style = (Style)tema.FindResource("TituloTarjeta") });
        contenido.Children.Add(new TextBlock { Text = Textos.T("Idioma_Explicacion"), Style = (Style)tema.FindResource("Explicacion") });
        contenido.Children.Add(fila);

        var pagina = new PaginaGeneral(App.Ajustes);
        // Inserted at index 0, so these cards sit above the page's own cards, with a 16-unit gap
        // below them.
        pagina.ColumnaIzquierda.Children.Insert(0, CrearTarjeta(contenido, new Thickness(0, 0, 0, 16)));
        pagina.ColumnaDerecha.Children.Insert(0, CrearTarjeta(CrearApariencia(), new Thickness(0, 0, 0, 16)));
        return pagina;
    }

    /// <summary>Envuelve un bloque suelto en la misma tarjeta del resto de la página.</summary>
    private static Border CrearTarjeta(UIElement contenido, Thickness margen) => new()
    {
        Style = (Style)Application.Current.FindResource("Tarjeta"),
        Margin = margen,
        Child = contenido,
    };

    /// <summary>Elegir el aspecto de la ventana: se guarda y se aplica en seguida, como el
    /// idioma: no hay nada sin guardar que se pierda por cambiar de sección.</summary>
    private static UIElement CrearApariencia()
    {
        var tema = Application.Current;

        (TemaDeLaInterfaz Tema, string Texto)[] opciones =
        [
            (TemaDeLaInterfaz.Sistema, Textos.T("Vis_TemaComoWindows")),
            (TemaDeLaInterfaz.Claro, Textos.T("Vis_TemaClaro")),
            (TemaDeLaInterfaz.Oscuro, Textos.T("Vis_TemaOscuro")),
        ];

        var lista = new ComboBox { MinWidth = 220, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (opcion, texto) in opciones)
            lista.Items.Add(new ComboBoxItem { Content = texto, Tag = opcion });
        // If the saved theme is not among the options, FindIndex returns -1 and nothing is
        // selected.
        lista.SelectedIndex = Array.FindIndex(opciones, o => o.Tema == App.Ajustes.TemaDeLaInterfaz);

        lista.SelectionChanged += (_, _) =>
        {
            if (lista.SelectedItem is not ComboBoxItem { Tag: TemaDeLaInterfaz elegido }) return;
            // Choosing the theme already stored neither saves nor reapplies anything.
            if (elegido == App.Ajustes.TemaDeLaInterfaz) return;
            App.Ajustes.TemaDeLaInterfaz = elegido;
            App.GuardarAjustesAhora();
            // No desde dentro del propio cambio: el tema se aplica cuando este termine.
            lista.Dispatcher.InvokeAsync(() => Tema.Aplicar(elegido));
        };

        return new StackPanel
        {
            Children =
            {
                new TextBlock { Text = Textos.T("Vis_Apariencia"), Style = (Style)tema.FindResource("TituloTarjeta") },
                new TextBlock { Text = Textos.T("Vis_AparienciaDetalle"), Style = (Style)tema.FindResource("Explicacion") },
                lista,
            },
        };
    }

    private void AlElegir(object sender, RoutedEventArgs e)
    {
        // Only a button whose Tag is a string navigates. The Tag must match a key in CrearSeccion.
        if (sender is ButtonBase { Tag: string clave })
        {
            IrA(clave);
        }
    }

    private void AlVolver(object sender, RoutedEventArgs e) => Cerrar();

    private void AlPulsarTecla(object sender, KeyEventArgs e)
    {
        // The key stays unhandled when AtenderEscape returns false, so an open drop-down can close
        // itself.
        if (e.Key == Key.Escape && AtenderEscape()) e.Handled = true;
    }

    /// <summary>Guarda los ajustes y avisa de que el panel se cierra.</summary>
    public void Cerrar()
    {
        // Saving happens before Cerrado, so listeners already find the settings stored.
        App.GuardarAjustesAhora();
        Cerrado?.Invoke();
    }

    /// <summary>
    /// Controla la rueda sobre el desplazador de la página.
    /// </summary>
    private void AlGirarLaRueda(object sender, MouseWheelEventArgs e) => GirarLaRueda(Desplazador, e);

    /// <summary>
    /// Con un desplegable abierto, la rueda mueve solo la lista de ese desplegable y la
    /// página se queda quieta. Si no, la atiende primero una columna interior que aún
    /// pueda desplazarse, y si no la hay, la página.
    /// Estático e interno para que otros desplazadores usen el mismo giro.
    /// </summary>
    internal static void GirarLaRueda(ScrollViewer pagina, MouseWheelEventArgs e)
    {
        // While its list is open, the combo box holds the mouse capture. The event is marked
        // handled even when the list's scroller is not found, so the page never moves.
        if (Mouse.Captured is ComboBox { IsDropDownOpen: true } menu)
        {
            // The walk goes up from the element under the pointer and stops at the page, so the
            // page itself is never taken for the list.
            for (var mas = e.OriginalSource as DependencyObject; mas is not null && mas != pagina; mas = TreeWalk.Parent(mas))
            {
                if (mas is ScrollViewer { TemplatedParent: var t } lista && t == menu)
                {
                    // Subtracting Delta scrolls up on a positive value: an offset of 300 with a
                    // Delta of 120 becomes 180.
                    lista.ScrollToVerticalOffset(lista.VerticalOffset - e.Delta);
                    break;
                }
            }
            e.Handled = true;
            return;
        }

        // Otra columna de la página con desplazamiento propio: la rueda le llega a ella
        // mientras el puntero esté encima y aún pueda moverse.
        for (var mas = e.OriginalSource as DependencyObject; mas is not null && mas != pagina; mas = TreeWalk.Parent(mas))
        {
            // A negative Delta scrolls down. An inner scroller takes the wheel while it has room
            // left in that direction, and the event is left unhandled for it.
            if (mas is ScrollViewer propia && (e.Delta < 0
                    ? propia.VerticalOffset < propia.ScrollableHeight
                    : propia.VerticalOffset > 0))
            {
                return;
            }
        }

        pagina.ScrollToVerticalOffset(pagina.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Solo deja que la página se desplace hasta lo que tiene el foco del teclado; las
    /// demás peticiones se descartan para que la página no salte por su cuenta.
    /// </summary>
    private void AlPedirQueSeVea(object sender, RequestBringIntoViewEventArgs e)
    {
        // Requests from inside the element with keyboard focus are allowed, so tabbing keeps the
        // focused control visible.
        if (e.TargetObject is UIElement { IsKeyboardFocusWithin: true })
        {
            return;
        }

        e.Handled = true;
    }
}
