/*
 * Checks two summaries of booth sessions: per-event analytics (counts, average duration, busiest
 * hour, counts by hour and by mode) and operator metrics that add up several events, optionally
 * within a start and end. The Sesion helper builds sessions on 1 May 2026 local time, so the hours
 * and days in the assertions follow directly from its arguments.
 */
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;

namespace TorvoTec.Tests.Core;

public class AnaliticaTests
{
    /// <summary>Una sesión que empieza a esa hora local del 1 de mayo (o del día que se diga).</summary>
    private static Sesion Sesion(int hora, int minutos, ModoCaptura modo = ModoCaptura.Foto, int fotos = 1, int hojas = 0,
        string? animacion = null, int dia = 1)
    {
        // Fin is Inicio plus the given minutes; zero minutes gives a session whose end is not
        // after its start.
        var inicio = new DateTimeOffset(new DateTime(2026, 5, dia, hora, 0, 0, DateTimeKind.Local));
        return new Sesion
        {
            Id = $"{dia}-{hora}-{minutos}", IdEvento = "e", Modo = modo, Inicio = inicio, Fin = inicio.AddMinutes(minutos),
            Originales = Enumerable.Range(0, fotos).Select(i => $"{i}.jpg").ToList(), HojasImpresas = hojas, RutaAnimacion = animacion,
        };
    }

    [Fact]
    public void LaAnaliticaDeUnaNocheCuentaYEncuentraLaHoraPunta()
    {
        var analitica = AnaliticaDelEvento.Calcular(
        [
            Sesion(21, 2, fotos: 3, hojas: 2, animacion: "a.gif"), Sesion(22, 4, fotos: 3, hojas: 1),
            Sesion(22, 0, ModoCaptura.Gif, fotos: 4), // sin fin posterior: no cuenta para la duración
        ]);

        // 3 + 3 + 4 = 10 photos and 2 + 1 = 3 sheets; only the first session has an animation.
        Assert.Equal((3, 10, 3, 1), (analitica.Sesiones, analitica.Fotos, analitica.HojasImpresas, analitica.Animaciones));
        // Average of 2 and 4 minutes; the zero-length Gif session is left out.
        Assert.Equal(TimeSpan.FromMinutes(3), analitica.DuracionMedia);
        // Two sessions start at 22:00 against one at 21:00.
        Assert.Equal(22, analitica.HoraPunta);
        Assert.Equal(2, analitica.PorHora[22]);
        Assert.Equal(1, analitica.PorModo[ModoCaptura.Gif]);
        Assert.Null(AnaliticaDelEvento.Calcular([]).HoraPunta);
    }

    [Fact]
    public void LasMetricasDelOperadorSumanEventosDentroDelRango()
    {
        var boda = new Evento { Id = "b", Nombre = "Boda" };
        var feria = new Evento { Id = "f", Nombre = "Feria" };
        var sesionesBoda = new[] { Sesion(20, 10), Sesion(23, 30, ModoCaptura.Video), Sesion(20, 5, dia: 2) };
        var sesionesFeria = new[] { Sesion(10, 5, dia: 20) };

        // The Feria session starts exactly at hasta and is not counted, so only Boda's three
        // sessions remain.
        var metricas = MetricasDelOperador.Calcular([(boda, sesionesBoda), (feria, sesionesFeria)],
            desde: sesionesBoda[0].Inicio, hasta: sesionesFeria[0].Inicio);

        Assert.Equal((1, 3, 1, ModoCaptura.Foto), (metricas.Eventos, metricas.Sesiones, metricas.Clips, metricas.ModoMasUsado));
        // Cada día desde la primera hasta el fin de la última: 3,5 h el 1 y 5 min el 2.
        Assert.Equal(3.5 + 5 / 60.0, metricas.HorasActivas, 6);
        Assert.Equal("Boda", Assert.Single(metricas.PorEvento).Nombre);

        var todo = MetricasDelOperador.Calcular([(boda, sesionesBoda), (feria, sesionesFeria)]);
        // Without a range all four sessions count; the expected order puts Feria, whose only
        // session is the latest, ahead of Boda.
        Assert.Equal(["Feria", "Boda"], todo.PorEvento.Select(f => f.Nombre));
        Assert.Equal(4, todo.Detalle.Sesiones);
    }
}
