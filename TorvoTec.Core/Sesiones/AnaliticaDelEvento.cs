using TorvoTec.Core.Modelo;

namespace TorvoTec.Core.Sesiones;

/// <summary>Resumen de <i>una</i> noche: cuántos lo han hecho, cuándo, cuánto tiempo les ha llevado.</summary>
/// <remarks>Se calcula a partir de las sesiones ya guardadas, sin abrir cada carpeta.</remarks>
public sealed record AnaliticaDelEvento
{
    /// <summary>Personas que se han hecho al menos una foto.</summary>
    public int Sesiones { get; init; }

    /// <summary>Fotos guardadas en total, impresas o no.</summary>
    public int Fotos { get; init; }

    /// <summary>Copias que han salido de la impresora.</summary>
    public int HojasImpresas { get; init; }

    /// <summary>Cuántos se han grabado también la mini animación.</summary>
    public int Animaciones { get; init; }

    /// <summary>Duración media de las sesiones que tienen fin posterior a su inicio.</summary>
    public TimeSpan? DuracionMedia { get; init; }

    /// <summary>Cuándo llegó la primera persona.</summary>
    public DateTimeOffset? Primera { get; init; }

    /// <summary>Cuándo llegó la última.</summary>
    public DateTimeOffset? Ultima { get; init; }

    /// <summary>La hora del día en que más gente se ha hecho fotos (0–23, hora local). Nulo si no hay sesiones.</summary>
    public int? HoraPunta { get; init; }

    /// <summary>Cuántas sesiones hay en cada hora del día, las 24 horas, aunque a esa hora nadie se haya hecho foto.</summary>
    public IReadOnlyList<int> PorHora { get; init; } = new int[24];

    /// <summary>Reparto de sesiones por modo de captura.</summary>
    public IReadOnlyDictionary<ModoCaptura, int> PorModo { get; init; } = new Dictionary<ModoCaptura, int>();

    /// <summary>Resume un conjunto de sesiones. Vacío si no hay ninguna.</summary>
    public static AnaliticaDelEvento Calcular(IEnumerable<Sesion> sesiones)
    {
        // The sequence is materialized so it is enumerated only once across all the aggregates
        // below.
        var lista = sesiones.ToList();
        var porHora = new int[24];
        // Sessions are bucketed by the local hour of their start. For example, 23:30 +00:00 on a
        // machine at +01:00 counts in hour 0.
        foreach (var s in lista) porHora[s.Inicio.ToLocalTime().Hour]++;

        // Sessions with no end, or with an end not after their start, are left out. With 60 s and
        // 120 s, the mean is 90 s.
        var duraciones = lista
            .Where(s => s.Fin is { } fin && fin > s.Inicio)
            .Select(s => s.Fin!.Value - s.Inicio)
            .ToList();

        // The Count == 0 guards are needed because Min, Max and Average throw on an empty
        // sequence. On a tie, IndexOf picks the earliest hour. PorModo lists only modes that have
        // sessions.
        return new AnaliticaDelEvento
        {
            Sesiones = lista.Count,
            Fotos = lista.Sum(s => s.NumeroDeFotos),
            HojasImpresas = lista.Sum(s => s.HojasImpresas),
            Animaciones = lista.Count(s => !string.IsNullOrWhiteSpace(s.RutaAnimacion)),
            DuracionMedia = duraciones.Count == 0 ? null : TimeSpan.FromSeconds(duraciones.Average(d => d.TotalSeconds)),

            Primera = lista.Count == 0 ? null : lista.Min(s => s.Inicio),
            Ultima = lista.Count == 0 ? null : lista.Max(s => s.Inicio),
            HoraPunta = lista.Count == 0 ? null : Array.IndexOf(porHora, porHora.Max()),

            PorHora = porHora,
            PorModo = lista.GroupBy(s => s.Modo).ToDictionary(g => g.Key, g => g.Count()),
        };
    }
}
