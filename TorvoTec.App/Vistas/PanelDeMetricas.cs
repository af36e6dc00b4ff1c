/*
 * Builds account-wide figures once, in the constructor. It reads the current account's sessions
 * from the activity log and lays out three totals, the session count per mode and a per-event
 * breakdown. Nothing refreshes while the panel is open, so it has to be rebuilt to see new
 * sessions. Cifra, Seccion and Fila only build the visual pieces.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Material.Icons;
using Material.Icons.WPF;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Storage;

namespace TorvoTec.App.Vistas;

/// <summary>
/// Las cifras de la cuenta en todos sus eventos: sesiones, hojas impresas, cuántas de cada modo y
/// el reparto por evento. Salen del registro de actividad, que sigue contando lo de los eventos ya
/// borrados.
/// </summary>
public sealed class PanelDeMetricas : UserControl
{
    /// <summary>Se pide cerrar el panel.</summary>
    public event Action? Cerrado;

    public PanelDeMetricas(IReadOnlyList<Evento> eventos, string carpetaDeDatos)
    {
        // The log is read only here, so the panel shows a snapshot taken when it is created.
        var sesiones = new RegistroDeActividad(carpetaDeDatos).Sesiones(RepositorioDeEventos.CuentaActual);
        var cultura = CultureInfo.CurrentCulture;

        var raiz = new StackPanel { Margin = new Thickness(32), MaxWidth = 900 };

        var cabecera = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
        var cerrar = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 20, Height = 20 } };
        cerrar.SetResourceReference(StyleProperty, "BotonContorno");
        cerrar.Click += (_, _) => Cerrado?.Invoke();
        DockPanel.SetDock(cerrar, Dock.Right);
        cabecera.Children.Add(cerrar);
        cabecera.Children.Add(new TextBlock { Text = Textos.T("Met_Titulo"), FontSize = 24, FontWeight = FontWeights.SemiBold });
        raiz.Children.Add(cabecera);

        // Las tres cifras grandes.
        var cifras = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 20) };
        // This figure counts only the events passed in. The session figures come from the log and
        // include deleted events, so the per-event section can have more rows than this number.
        cifras.Children.Add(Cifra(Textos.T("Ui_Eventos"), eventos.Count.ToString("N0", cultura)));
        cifras.Children.Add(Cifra(Textos.T("Met_Sesiones"), sesiones.Count.ToString("N0", cultura)));
        // Adds HojasImpresas across every session. "N0" groups thousands by the current culture,
        // for example 12345 shows as "12,345" under en-US.
        cifras.Children.Add(Cifra(Textos.T("Ui_Hojas_Impresas"), sesiones.Sum(s => s.Sesion.HojasImpresas).ToString("N0", cultura)));
        raiz.Children.Add(cifras);

        // Cuántas sesiones de cada modo.
        raiz.Children.Add(Seccion(Textos.T("Met_PorModo")));
        // Modes are ordered by session count, so the most used comes first.
        var porModo = sesiones.GroupBy(s => s.Sesion.Modo).OrderByDescending(g => g.Count()).ToList();
        foreach (var modo in porModo)
            raiz.Children.Add(Fila(Textos.ModeName(modo.Key), modo.Count().ToString("N0", cultura), string.Empty));
        // The empty message appears only under the modes heading. The per-event section then stays
        // empty, since there are no sessions to group.
        if (porModo.Count == 0)
            raiz.Children.Add(new TextBlock { Text = Textos.T("Met_SinSesiones"), Style = (Style)FindResource("Explicacion") });

        // Y de cada evento, con los borrados bajo el nombre que tenían.
        raiz.Children.Add(Seccion(Textos.T("Met_PorEvento")));
        // Maps each listed event's Id to its current name, so events that still exist show under
        // their present name.
        var nombres = eventos.ToDictionary(e => e.Id, e => e.Nombre);
        // Events are ordered by their latest session start, newest first.
        foreach (var evento in sesiones.GroupBy(s => s.Sesion.IdEvento).OrderByDescending(g => g.Max(s => s.Sesion.Inicio)))
        {
            // A deleted event has no entry in the dictionary. Its name falls back to the one
            // recorded with the group's last session in log order, so a renamed event shows the
            // name it had at its final recorded session.
            var nombre = nombres.GetValueOrDefault(evento.Key) ?? evento.Last().NombreDelEvento;
            raiz.Children.Add(Fila(nombre,
                Textos.T("Met_SesionesDelEvento", evento.Count()),
                Textos.T("Met_HojasDelEvento", evento.Sum(s => s.Sesion.HojasImpresas))));
        }

        Content = new ScrollViewer { Content = raiz, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        SetResourceReference(BackgroundProperty, "PincelFondo");
    }

    /// <summary>
    /// This is an instance method because FindResource looks up the styles from this control's
    /// resources.
    /// </summary>
    private Border Cifra(string rotulo, string valor)
    {
        var caja = new StackPanel();
        caja.Children.Add(new TextBlock { Text = valor, FontSize = 32, FontWeight = FontWeights.Bold });
        caja.Children.Add(new TextBlock { Text = rotulo, Style = (Style)FindResource("TextoPequeno") });
        return new Border { Style = (Style)FindResource("Tarjeta"), Margin = new Thickness(0, 0, 12, 0), Child = caja };
    }

    private TextBlock Seccion(string titulo) =>
        new() { Text = titulo, Style = (Style)FindResource("TituloTarjeta"), Margin = new Thickness(0, 12, 0, 8) };

    /// <summary>
    /// The name takes the star column and the two figures get fixed 140-wide columns. Mode rows
    /// pass an empty third text, leaving that column blank. CharacterEllipsis cuts long names
    /// instead of letting them push the figures aside.
    /// </summary>
    private static Grid Fila(string nombre, string primero, string segundo)
    {
        var fila = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        fila.ColumnDefinitions.Add(new ColumnDefinition());
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        // The column index increases with each text, placing name, first and second in columns 0,
        // 1 and 2.
        var columna = 0;
        foreach (var texto in new[] { nombre, primero, segundo })
        {
            var celda = new TextBlock { Text = texto, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(celda, columna++);
            fila.Children.Add(celda);
        }
        return fila;
    }
}
