using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorvoTec.Core.Sesiones;

/// <summary>
/// Abstracción del reloj para poder stubearlo en tests.
/// </summary>
public interface IReloj
{
    /// <summary>
    /// Waits for cuanto, so tests can stub it to return with no real delay.
    /// </summary>
    Task EsperarAsync(TimeSpan cuanto, CancellationToken ct);
}
