using TorvoTec.Core.Modelo;

namespace TorvoTec.Core.Sesiones;

/// <summary>
/// Lo que una sesión puede pedirle a la máquina y al publicador: capturar,
/// procesar, imprimir y grabar. La sesión solo recibe estados y rutas ya
/// resueltas.
/// </summary>
public interface IAccionesDeSesion
{
    /// <summary>
    /// Captura la foto de este momento. Devuelve su ruta; null si no hubo ninguna.
    /// </summary>
    Task<string?> CapturarFotoAsync(int indice, CancellationToken ct);

    /// <summary>
    /// Procesa las fotos de esta pasada.
    /// </summary>
    Task ProcesarAsync(IReadOnlyList<string> fotos, CancellationToken ct);

    /// <summary>
    /// Receives no photos or path, so the implementation must already know what to print. Unlike
    /// GrabarAsync it has no default body, so every implementation has to provide it.
    /// </summary>
    Task ImprimirAsync(CancellationToken ct);

    /// <summary>
    /// Graba lo que corresponde al modo indicado y devuelve la ruta resultante, o
    /// null. Por defecto no graba nada y devuelve null.
    /// </summary>
    Task<string?> GrabarAsync(ModoCaptura modo, int indice, CancellationToken ct)
        => Task.FromResult<string?>(null);
}
