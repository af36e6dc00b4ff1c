using System.Diagnostics;

namespace TorvoTec.Media;

/// <summary>
/// Guarda los últimos cuadros recibidos, como mucho uno cada 120 ms, durante la
/// ventana indicada: el GIF de la pose se arma con lo que pasó antes del gesto.
/// </summary>
public sealed class BufferDePose
{
    private readonly Func<long> _ahoraMs;
    private readonly long _ventanaMs;

    private long? _ultimaMarca;
    private readonly object _candado = new();
    private readonly Queue<(long Marca, byte[] Jpeg)> _cuadros = new();

    public BufferDePose(TimeSpan ventana, Func<long>? ahoraMs = null)
    {
        _ventanaMs = (long)ventana.TotalMilliseconds;
        // Stopwatch ticks scaled to milliseconds give a monotonic clock, unaffected by wall-clock
        // changes.
        _ahoraMs = ahoraMs ?? (() => Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency);
    }

    /// <summary>Milisegundos mínimos entre dos cuadros guardados.</summary>
    public static long Separacion => 120;

    /// <summary>Cuántos hay guardados ahora.</summary>
    public int Cuadros { get { lock (_candado) return _cuadros.Count; } }

    /// <summary>Guarda el cuadro si pasó la separación desde el anterior y descarta
    /// los que quedan fuera de la ventana.</summary>
    public void Recibir(byte[] jpeg)
    {
        long ahora = _ahoraMs();
        lock (_candado)
        {
            // The first frame after creation or Vaciar is always kept; spacing counts from the
            // last kept frame, not the last received one.
            if (_ultimaMarca is long ultima && ahora - ultima < Separacion) return;
            _ultimaMarca = ahora;
            _cuadros.Enqueue((ahora, jpeg));
            // Trimming stops at the first frame still inside the window. A frame exactly the
            // window old stays: a 3000 ms window at 10000 keeps mark 7000.
            while (_cuadros.Count > 0 && ahora - _cuadros.Peek().Marca > _ventanaMs)
                _cuadros.Dequeue();
        }
    }

    /// <summary>Los cuadros guardados dentro de la última duración indicada.</summary>
    public IReadOnlyList<byte[]> Ultimos(TimeSpan duracion)
    {
        long desde = _ahoraMs() - (long)duracion.TotalMilliseconds;
        lock (_candado)
        {
            var lleno = new List<byte[]>();
            lleno.AddRange(_cuadros.Where(c => c.Marca >= desde).Select(c => c.Jpeg));
            return lleno.AsReadOnly();
        }
    }

    /// <summary>
    /// Descarta todos los cuadros guardados.
    /// </summary>
    public void Vaciar()
    {
        // Clearing the mark lets the next frame be stored at once.
        lock (_candado) { _cuadros.Clear(); _ultimaMarca = null; }
    }
}
