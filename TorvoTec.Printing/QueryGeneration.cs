namespace TorvoTec.Printing;

/// <summary>Número de petición de una comprobación cara, en la que solo vale la última.
///
/// Se pide el número con <see cref="Next"/> al empezar y se mira con <see cref="IsCurrent"/> entre cada paso y antes de
/// escribir el resultado: una petición ya superada por otra más nueva no pasa de ahí.</summary>
public sealed class QueryGeneration
{
    /// <summary>
    /// Only read and written through Interlocked and Volatile, so Next and IsCurrent can run on
    /// different threads without a lock.
    /// </summary>
    private int _current;

    /// <summary>Empieza una petición que deja sin valor a las de antes. Devuelve el número de esta.</summary>
    public int Next() => Interlocked.Increment(ref _current);

    /// <summary>¿Sigue siendo la última la petición que tiene este número?</summary>
    public bool IsCurrent(int ticket) => Volatile.Read(in _current) == ticket;
}
