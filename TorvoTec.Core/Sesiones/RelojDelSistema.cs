namespace TorvoTec.Core.Sesiones;

/// <summary>
/// El reloj real. Las esperas de una sesión pasan por acá; una espera nula o
/// negativa termina enseguida.
/// </summary>
public sealed class RelojDelSistema : IReloj
{
    /// <summary>
    /// Task.Delay rejects negative spans and waits forever on -1 ms.
    /// </summary>
    public Task EsperarAsync(TimeSpan cuanto, CancellationToken ct)
        => cuanto <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(cuanto, ct);
}
