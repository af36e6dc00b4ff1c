using System.Diagnostics;
using System.IO;
using System.Threading.Channels;

namespace TorvoTec.Media;

public sealed partial class GrabadorDeVistaEnVivo
{
    /// <summary>
    /// Graba lo que llega por <see cref="Recibir"/> durante el tiempo dado, sin
    /// contar las pausas, o hasta que se pida <see cref="Terminar"/>. Una pausa no
    /// alarga la toma más allá del margen absoluto. Las imágenes quedan numeradas
    /// desde 00001.jpg en una carpeta temporal que se borra con la toma.
    /// </summary>
    public async Task<TomaGrabada> TomarAsync(TimeSpan duracion, CancellationToken ct)
    {
        var carpeta = Path.Combine(Path.GetTempPath(), "TorvoTec", "toma_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);

        var cola = Channel.CreateUnbounded<(int indice, byte[] jpeg)>(new UnboundedChannelOptions { SingleReader = true });
        Task escritor;
        lock (_candado)
        {
            _contador = 0;
            _ultimoGuardado = null;
            _terminar = false;
            _cola = cola;
            escritor = Task.Run(() => EscribirSegunLlegan(cola, carpeta));
            _grabando = true;
            _reloj.Restart();
        }

        var pared = Stopwatch.StartNew();
        try
        {
            while (true)
            {
                TimeSpan falta;
                lock (_candado)
                {
                    if (_terminar || escritor.IsCompleted) break;
                    falta = duracion - _reloj.Elapsed;
                }
                if (falta <= TimeSpan.Zero || pared.Elapsed > duracion + _margenDePausaAbsoluto) break;
                await Task.Delay(falta < TimeSpan.FromMilliseconds(20) ? falta : TimeSpan.FromMilliseconds(20), ct)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            Parar(cola);
            try { await escritor.ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            new TomaGrabada(carpeta, 0).Dispose();
            throw;
        }

        Parar(cola);
        try
        {
            await escritor.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            new TomaGrabada(carpeta, 0).Dispose();
            throw;
        }

        lock (_candado)
        {
            UltimoRecuento = _contador;
            return new TomaGrabada(carpeta, _contador);
        }
    }

    /// <summary>
    /// Para el reloj sin ponerlo a cero (la velocidad del vídeo sale de lo grabado)
    /// y deja de admitir imágenes; las que ya llegaron se siguen escribiendo.
    /// </summary>
    private void Parar(Channel<(int indice, byte[] jpeg)> cola)
    {
        lock (_candado)
        {
            _reloj.Stop();
            _grabando = false;
            _cola = null;
            cola.Writer.TryComplete();
        }
    }
}
