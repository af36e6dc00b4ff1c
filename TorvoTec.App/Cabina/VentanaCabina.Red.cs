using System.Windows.Threading;
using TorvoTec.App.Controles;
using TorvoTec.Camera;
using TorvoTec.RedLocal;

namespace TorvoTec.App.Cabina;

/// <summary>
/// La red local de la cabina (galería, mural, mando y QR de las sesiones): se enciende con los ajustes
/// del equipo y sigue a los cambios de red del ordenador.
/// </summary>
public partial class VentanaCabina
{
    /// <summary>Mientras la página de compartir prueba la red, se mantiene encendida aunque esté apagada en los ajustes.</summary>
    private bool _redMantenida;

    /// <summary>El servidor de la red local, o nada si aún no se ha arrancado.</summary>
    internal ServidorDeRedLocal? RedLocal => _redLocal;

    /// <summary>
    /// Enciende, mueve o apaga el servidor según los ajustes y el evento abierto. Devuelve por qué no está escuchando, o
    /// nada si escucha (o si está apagado a propósito).
    /// </summary>
    internal async Task<string?> AplicarRedLocalAsync()
    {
        // The server has not been created yet, so there is nothing to apply; this returns null
        // just like "switched off on purpose".
        if (_redLocal is not { } servidor) return null;
        var ajustes = App.Ajustes.RedLocal;
        var compartir = _evento?.Compartir;
        // It stops only when all three are off: the equipment settings, the hold from the share
        // page, and the open event's QR, Wi-Fi gallery and phone remote switches.
        if (!ajustes.Habilitada && !_redMantenida
            && compartir is not ({ QrLocal: true } or { GaleriaWifi: true } or { MandoMovil: true }))
        {
            await servidor.DetenerAsync();
            return null;
        }

        // Los interruptores del evento abierto encienden también su galería y su mando.
        var paraArrancar = new TorvoTec.Core.Modelo.RedLocal
        {
            Habilitada = true,
            Puerto = ajustes.Puerto,
            DireccionPreferida = ajustes.DireccionPreferida,
            GaleriaDelEvento = ajustes.GaleriaDelEvento || compartir is { GaleriaWifi: true },
            ControlRemoto = ajustes.ControlRemoto || compartir is { MandoMovil: true },
        };
        var resultado = await servidor.ArrancarAsync(paraArrancar);
        RegistroEnDisco.Anotar("red-local", resultado.Arrancado
            ? "Red local en " + resultado.DireccionBase + "."
            : "La red local no arranca: " + resultado.Motivo);
        return resultado.Arrancado ? null : resultado.Motivo;
    }

    /// <summary>Al abrir un evento, la red se pone en marcha con él; lo que falle se avisa.</summary>
    private async Task EncenderLaRedDelEventoAsync()
    {
        var aviso = await AplicarRedLocalAsync();
        // The warning appears only when the settings enable the network; if only the event
        // switched it on, a failure is just logged by AplicarRedLocalAsync.
        if (aviso is not null && App.Ajustes.RedLocal.Habilitada)
            Alertas.Aviso(aviso, Idiomas.Textos.T("Red_Entrada"));
    }

    /// <summary>La página de compartir pide que la red siga encendida mientras se prueba desde un móvil.</summary>
    internal void MantenerLaRedEncendida(bool mantener)
    {
        // Repeating the same value does not reapply the network.
        if (_redMantenida == mantener) return;
        _redMantenida = mantener;
        // Fire and forget: the reason it is not listening is only logged.
        _ = AplicarRedLocalAsync();
    }

    /// <summary>
    /// Cambia la dirección del ordenador (otra Wi-Fi, un cable): se espera a que se asiente y se vuelve a
    /// escuchar en las direcciones nuevas.
    /// </summary>
    private void AlCambiarLaRed(object? sender, EventArgs e)
    {
        // The network change can arrive off the UI thread; the timer is touched only through the
        // dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            if (_redLocal is null) return;
            _relojDeLaRed ??= CrearElRelojDeLaRed();
            // Stop then Start restarts the 3-second wait, so a burst of changes reapplies once, 3
            // s after the last one.
            _relojDeLaRed.Stop();
            _relojDeLaRed.Start();
        });
    }

    private DispatcherTimer CrearElRelojDeLaRed()
    {
        var reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        reloj.Tick += async (_, _) =>
        {
            // One tick per burst; the next change starts it again.
            reloj.Stop();
            RegistroEnDisco.Anotar("red-local", "La red del equipo ha cambiado: se vuelve a aplicar.");
            await AplicarRedLocalAsync();
            // The address may have changed, so a visible QR is redrawn.
            if (PantallaCompartir.Visibility == System.Windows.Visibility.Visible) MostrarQr();
        };
        return reloj;
    }
}
