/*
 * Shows the event's local-network links as QR cards, plus a Wi-Fi card when the event has a
 * password. On Loaded the panel subscribes to whatever server the delegate returns, then paints.
 * Each EstadoCambiado from that server schedules a repaint, and Unloaded drops the subscription.
 * Pintar clears the list and rebuilds it through Anadir, which skips links that come back null.
 */
using System.Windows;
using System.Windows.Controls;
using Material.Icons;
using Material.Icons.WPF;
using TorvoTec.App.Cabina;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.RedLocal;

namespace TorvoTec.App.Vistas;

/// <summary>
/// Los enlaces del evento en la red local, cada uno con su QR para enseñarlo a los invitados: la
/// galería, el mural y el mando del móvil, más el QR que conecta a la Wi-Fi si el evento tiene su
/// contraseña. Se repinta solo cuando el servidor arranca, se para o cambia de dirección.
/// </summary>
public sealed class PanelDeEnlacesWifi : UserControl
{
    /// <summary>
    /// The delegate is called again on every load and paint, so the panel follows whichever server
    /// is current rather than one captured at construction.
    /// </summary>
    private readonly Func<ServidorDeRedLocal?> _servidor;
    private readonly Evento _evento;
    private readonly StackPanel _enlaces = new();
    /// <summary>
    /// This is the instance whose EstadoCambiado holds the handler. Keeping it lets the handler be
    /// removed from that same server even if the delegate later returns another one.
    /// </summary>
    private ServidorDeRedLocal? _escuchado;

    /// <summary>Se pide cerrar el panel.</summary>
    public event Action? Cerrado;

    public PanelDeEnlacesWifi(Func<ServidorDeRedLocal?> servidor, Evento evento)
    {
        _servidor = servidor;
        _evento = evento;

        var raiz = new StackPanel { Margin = new Thickness(32), MaxWidth = 900 };
        var cabecera = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var cerrar = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 20, Height = 20 } };
        cerrar.SetResourceReference(StyleProperty, "BotonContorno");
        cerrar.Click += (_, _) => Cerrado?.Invoke();
        DockPanel.SetDock(cerrar, Dock.Right);
        cabecera.Children.Add(cerrar);
        cabecera.Children.Add(new TextBlock { Text = Textos.T("Cab_EnlacesWifi"), FontSize = 24, FontWeight = FontWeights.SemiBold });
        raiz.Children.Add(cabecera);
        raiz.Children.Add(_enlaces);
        Content = new ScrollViewer { Content = raiz, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        SetResourceReference(BackgroundProperty, "PincelFondo");

        // Subscribing on Loaded and unsubscribing on Unloaded leaves no handler of this panel on
        // the server while it is out of the tree.
        Loaded += (_, _) => { Escuchar(_servidor()); Pintar(); };
        Unloaded += (_, _) => Escuchar(null);
    }

    private void Escuchar(ServidorDeRedLocal? servidor)
    {
        // Removing from the previous server first means a repeated Loaded on the same server still
        // leaves exactly one handler.
        if (_escuchado is not null) _escuchado.EstadoCambiado -= AlCambiarElServidor;
        _escuchado = servidor;
        if (_escuchado is not null) _escuchado.EstadoCambiado += AlCambiarElServidor;
    }

    /// <summary>
    /// BeginInvoke queues Pintar on this control's dispatcher, so the rebuild touches the elements
    /// on their own thread, whichever thread raised the event.
    /// </summary>
    private void AlCambiarElServidor(object? sender, EventArgs e) => Dispatcher.BeginInvoke(Pintar);

    private void Pintar()
    {
        _enlaces.Children.Clear();
        var servidor = _servidor();
        // The property pattern catches both a null server and one that is not active.
        if (servidor is not { Activo: true })
        {
            _enlaces.Children.Add(new TextBlock { Text = Textos.T("Red_EnciendeParaQr"), Style = (Style)FindResource("Explicacion") });
            return;
        }

        Anadir(Textos.T("Cab_Enlace_Galeria"), servidor.EnlaceDeGaleria(_evento.Id), TipoDeQr.Galeria);
        Anadir(Textos.T("Cab_Enlace_Mural"), servidor.EnlaceDelMural(_evento.Id), TipoDeQr.Galeria);
        Anadir(Textos.T("Cab_Enlace_Mando"), servidor.EnlaceDelMando(_evento.Id), TipoDeQr.Mando);

        // La Wi-Fi del evento: el QR que conecta el móvil a la misma red que la cabina.
        var clave = Secreto.Desproteger(_evento.Compartir.ContrasenaDelWifiCifrada);
        var red = Uri.TryCreate(servidor.DireccionBase, UriKind.Absolute, out var base_)
            ? DireccionesDeRedLocal.LeerDelSistema().FirstOrDefault(c => c.Direccion.ToString() == base_.Host)?.Red
            : null;
        // With permitirCopiar false, Anadir leaves out the text line, so the connection string
        // holding the password appears only inside the QR.
        if (!string.IsNullOrEmpty(clave))
            Anadir(red is null ? Textos.T("Qrl_ConectateSinNombre") : Textos.T("Qrl_Conectate", red),
                CadenaDeWifi.Construir(red, clave), TipoDeQr.Wifi, permitirCopiar: false);

        // This is reached only with an active server. When every link is null and there is no
        // password, a message stands in for the empty list.
        if (_enlaces.Children.Count == 0)
            _enlaces.Children.Add(new TextBlock { Text = Textos.T("Cab_Enlaces_Ninguno"), Style = (Style)FindResource("Explicacion") });
    }

    private void Anadir(string titulo, string? enlace, TipoDeQr tipo, bool permitirCopiar = true)
    {
        // A null link adds nothing, so Pintar can pass whatever the server returns without
        // checking it.
        if (enlace is null) return;
        var tarjeta = new TarjetaDeEnlaceWifi { Tipo = tipo, Margin = new Thickness(0, 6, 0, 0) };
        tarjeta.Mostrar(enlace, permitirCopiar);
        var caja = new StackPanel();
        caja.Children.Add(new TextBlock { Text = titulo, Style = (Style)FindResource("TituloTarjeta") });
        if (permitirCopiar) caja.Children.Add(new TextBlock { Text = enlace, Style = (Style)FindResource("TextoPequeno") });
        caja.Children.Add(tarjeta);
        _enlaces.Children.Add(new Border { Style = (Style)FindResource("Tarjeta"), Margin = new Thickness(0, 0, 0, 12), Child = caja });
    }
}
