using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorvoTec.Camera;

/// <summary>
/// Fuente de cámara: estado, vista en vivo y disparo.
/// </summary>
public interface IFuenteDeCamara : IAsyncDisposable
{
    event Action<EstadoDeCamara>? EstadoCambiado;
    event Action<byte[]>? FotogramaRecibido;
    event Action<string>? Registro;

    Task IniciarAsync(CancellationToken ct = default);
    Task IniciarVistaEnVivoAsync();
    Task PararVistaEnVivoAsync();

    /// <summary>
    /// Dispara y devuelve la ruta donde quedó la fotografía.
    /// </summary>
    Task<string> CapturarAsync(string rutaDestino, CancellationToken ct = default);

    /// <summary>
    /// Aviso de que la cámara ha aceptado el disparo.
    /// </summary>
    event Action Disparado;

    /// <summary>
    /// Empieza la espera del disparador unos milisegundos antes de pedirlo. Quien no
    /// lo necesita lo deja sin implementar.
    /// </summary>
    Task AdelantarDisparoAsync(int milisegundosHastaElCero = 0)
    {
        // Sources that do not override this get an already completed task, so callers can await it
        // on any source.
        return Task.CompletedTask;
    }
}
