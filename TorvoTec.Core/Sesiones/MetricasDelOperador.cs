using TorvoTec.Core.Modelo;

namespace TorvoTec.Core.Sesiones;

/// <summary>
/// Lo que el operador se llevó del aparato: cuánto se hizo, en qué evento, y en
/// qué se va el tiempo. Es una proyección «read-only»: recibe lo ya leído del
/// historial y lo agrega, sin volver a tocar disco ni a la cámara.
///
/// El cálculo toma las sesiones por evento y devuelve únicamente cifras, nunca
/// una colección de fotos.
/// </summary>
public sealed record MetricasDelOperador
{
    /// <summary>
    /// Eventos con al menos una sesión dentro del rango del filtro.
    /// </summary>
    public int Eventos { get; init; }
    public int Sesiones { get; init; }
    public int Fotos { get; init; }
    public int HojasImpresas { get; init; }
    public int Clips { get; init; }

    /// <summary>
    /// Tiempo de cabina, no la suma de las sesiones. Ver <see cref="HorasDeCabina"/>.
    /// </summary>
    public double HorasActivas { get; init; }

    /// <summary>Modo más usado; null si no hubo sesiones.</summary>
    public ModoCaptura? ModoMasUsado { get; init; }

    /// <summary>Un evento por renglón, el primero el más reciente.</summary>
    public IReadOnlyList<FilaDeEvento> PorEvento { get; init; } = [];

    /// <summary>
    /// Analítica detallada de las mismas sesiones que entran en las cifras.
    /// </summary>
    public AnaliticaDelEvento Detalle { get; init; } = AnaliticaDelEvento.Calcular([]);

    /// <summary>
    /// Agrega las sesiones de un conjunto de eventos. Acepta <c>desde</c> y
    /// <c>hasta</c> para el filtro por rango de fechas de la colección —
    /// «cuánto hice este mes» es la pregunta que motiva todo esto.
    /// </summary>
    public static MetricasDelOperador Calcular(
        IEnumerable<(Evento Evento, IReadOnlyList<Sesion> Sesiones)> eventos,
        DateTimeOffset? desde = null,
        DateTimeOffset? hasta = null)
    {
        var filas = new List<FilaDeEvento>();
        var todas = new List<Sesion>();

        foreach (var (evento, lista) in eventos)
        {
            // Inclusivo de un lado y no del otro: una sesión que arranca
            // puntualmente a medianoche no debe caer en dos días distintos.
            var dentro = lista
                .Where(s => (desde is null || s.Inicio >= desde)
                         && (hasta is null || s.Inicio < hasta))
                .ToList();

            // An event with no session in range adds no row and does not count in Eventos.
            if (dentro.Count == 0) continue;

            todas.AddRange(dentro);
            // Each row's hours come from that event's sessions only, so two events on the same day
            // each count their own span.
            filas.Add(new FilaDeEvento(
                evento.Nombre,
                dentro.Count,
                dentro.Sum(s => s.NumeroDeFotos),
                dentro.Sum(s => s.HojasImpresas),
                HorasDeCabina(dentro),
                dentro.Max(s => s.Inicio)));
        }

        // Totals use only the filtered sessions. HorasActivas adds the rows, so overlapping events
        // are not merged into one span. A tie for ModoMasUsado goes to the mode seen first, since
        // GroupBy keeps first-appearance order and OrderByDescending is stable.
        return new MetricasDelOperador
        {
            Eventos = filas.Count,
            Sesiones = todas.Count,
            Fotos = todas.Sum(s => s.NumeroDeFotos),
            HojasImpresas = todas.Sum(s => s.HojasImpresas),
            Clips = todas.Count(s => s.Modo is ModoCaptura.Video),
            HorasActivas = filas.Sum(f => f.HorasActivas),

            ModoMasUsado = todas.Count == 0
                ? null
                : todas.GroupBy(s => s.Modo)
                       .OrderByDescending(g => g.Count())
                       .First()
                       .Key,

            PorEvento = [.. filas.OrderByDescending(f => f.Ultima)],

            Detalle = AnaliticaDelEvento.Calcular(todas),
        };
    }

    /// <summary>
    /// Tiempo de cabina real, no la suma de las sesiones.
    ///
    /// Se cuenta por día local: en cada día, desde el primer inicio hasta el fin
    /// de la última sesión que arrancó (o su inicio, si no tiene un fin posterior).
    /// Los días se suman por separado, así no se cuenta el tiempo entre jornadas.
    /// </summary>
    private static double HorasDeCabina(IEnumerable<Sesion> sesiones)
        => sesiones.GroupBy(s => s.Inicio.ToLocalTime().Date)
                   .Sum(dia =>
                   {
                       // Days are keyed by the machine's local time zone. A group is never empty,
                       // so Min and MaxBy always find a session.
                       var primera = dia.Min(s => s.Inicio);
                       // The end used is that of the session that started last, even if an earlier
                       // one ran later; on a tie in Inicio, MaxBy keeps the first.
                       var ultima = dia.MaxBy(s => s.Inicio)!;
                       // A missing Fin, or one not after Inicio, adds nothing past the last start.
                       // Example: first start 10:00, last start 14:00 ending 14:30 → 4.5 hours.
                       var fin = ultima.Fin is { } f && f > ultima.Inicio ? f : ultima.Inicio;
                       return (fin - primera).TotalHours;
                   });

    /// <summary>Una fila por evento del resumen.</summary>
    public sealed record FilaDeEvento(
        string Nombre,
        int Sesiones,
        int Fotos,
        int HojasImpresas,
        double HorasActivas,
        DateTimeOffset Ultima);
}
