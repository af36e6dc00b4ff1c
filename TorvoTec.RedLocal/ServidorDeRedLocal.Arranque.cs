using System.Net;
using System.Net.Sockets;

namespace TorvoTec.RedLocal;

public sealed partial class ServidorDeRedLocal
{
    /// <summary>
    /// Arranca, o deja como está, el servidor en las direcciones privadas del momento y en
    /// <paramref name="puerto"/>. Se llama con el turno tomado. <c>cambio</c> dice si hay que
    /// avisar a quien enseña los enlaces.
    /// </summary>
    private async Task<(ResultadoDeArranque, bool cambio)> ArrancarDentroAsync(int puerto, CancellationToken cancelacion)
    {
        // Sin clave no se puede firmar ningún enlace: de nada sirve escuchar.
        if (_almacen.LeerOCrear() is null)
            return (ResultadoDeArranque.Fallo(MotivosDeRedLocal.SinClave), await PararDentroAsync());

        // Preferir puts the operator's choice first, which makes it the address used for
        // DireccionBase.
        var direcciones = DireccionesDeRedLocal.Preferir(_direcciones(), _preferida);
        if (direcciones.Count == 0)
        {
            _anotar("No hay ninguna red privada en la que escuchar.");
            // Stopping here means that a network with no private address left also takes down a
            // server that was already running.
            return (ResultadoDeArranque.Fallo(MotivosDeRedLocal.SinRedPrivada), await PararDentroAsync());
        }

        // Ya escucha donde debe: nada que cambiar.
        if (_app is not null && _puertoEnUso == puerto && direcciones.SequenceEqual(_direccionesEnUso))
            return (ResultadoDeArranque.Exito(DireccionBase!), false);

        // The old addresses and port are saved before stopping so they can be brought back if the
        // new bind fails.
        IReadOnlyList<IPAddress>? anteriores = _app is null ? null : _direccionesEnUso;
        var puertoAnterior = _puertoEnUso;
        // The old server has to stop before the new one starts, because it may still hold the same
        // port.
        await PararDentroAsync();

        var app = Construir(direcciones, puerto);
        try
        {
            await app.StartAsync(cancelacion);
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            // The failed app is disposed before recovery, so it holds no socket while the old one
            // tries to bind again.
            await app.DisposeAsync();
            _anotar($"No se pudo escuchar en el puerto {puerto} ({ex.GetType().Name}: {ex.Message}).");
            await RecuperarElAnteriorAsync(anteriores, puertoAnterior, cancelacion);
            // The change flag is true only if a server was running before and could not be
            // restored, because then the links shown are stale.
            return (ResultadoDeArranque.Fallo(MotivosDeRedLocal.PuertoOcupado(puerto)), anteriores is not null && _app is null);
        }

        _app = app;
        _direccionesEnUso = direcciones;
        _puertoEnUso = puerto;
        DireccionBase = $"http://{direcciones[0]}:{puerto}";
        _anotar($"Servidor escuchando en {string.Join(", ", direcciones)}, puerto {puerto}.");
        return (ResultadoDeArranque.Exito(DireccionBase), true);
    }
}
