using System.Windows;
using System.Windows.Controls;
using Material.Icons;
using Material.Icons.WPF;

namespace TorvoTec.App.Controles;

/// <summary>
///     Fabrica de controles para las «líneas de estado»: las filas con icono que
///     enseñan el estado de algo en las listas de la cuenta y la consola
///     (impresora, cámara, sesión abierta…). Es el mismo lenguaje de siempre —
///     icono a la izquierda, texto que parte de línea— y así no hay que repetir
///     en cada sitio la receta de alineación ni el tamaño del icono.
/// </summary>
public static class LineaDeEstado
{
    /// <summary>
    ///     Una fila de estado con un icono y un texto sueltos. <paramref name="pincel" />
    ///     es el nombre del pincel de recurso con el que se pinta el icono: no es
    ///     un botón, la fila no pregunta ni responde.
    /// </summary>
    public static FrameworkElement Crear(MaterialIconKind icono, string pincel, string texto)
    {
        // The 18-pixel size and the margins are fixed here so every status row lines up the same
        // way.
        var marca = new MaterialIcon
        {
            Kind = icono,
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 1, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // A resource reference rather than a one-off lookup, so the icon follows if the brush
        // resource is replaced.
        marca.SetResourceReference(Control.ForegroundProperty, pincel);

        var fila = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        // The icon is docked left and the text, added last, fills the remaining width, which is
        // where it wraps.
        DockPanel.SetDock(marca, Dock.Left);
        fila.Children.Add(marca);
        fila.Children.Add(new TextBlock
        {
            Text = texto,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return fila;
    }

    /// <summary>
    ///     Una comprobación de «esto está listo»: un ✓ de color de éxito cuando
    ///     <paramref name="cumple" />, y un aspa de color de aviso (ámbar por
    ///     defecto) cuando no.
    /// </summary>
    public static FrameworkElement Comprobacion(bool cumple, string texto,
        string pincelSiNo = "PincelAviso")
        => Crear(cumple ? MaterialIconKind.Check : MaterialIconKind.Close,
            cumple ? "PincelExito" : pincelSiNo, texto);
}
