using TorvoTec.Media;

namespace TorvoTec.Tests.Media;

public class PoseTests
{
    [Fact]
    public void LaPoseGuardaUnCuadroCada120MsDentroDeLaVentana()
    {
        long ahora = 0;
        var pose = new BufferDePose(TimeSpan.FromSeconds(1), () => ahora);
        // Thirty frames 50 ms apart, from 0 to 1450 ms; the clock ends at 1500.
        for (var i = 0; i < 30; i++, ahora += 50)
            pose.Recibir([(byte)i]);

        // De 50 en 50 ms se guarda uno de cada tres (150 ms); lo de más de 1 s atrás se va.
        Assert.Equal(7, pose.Cuadros);
        // Stepping back to 1450 puts the clock on the last frame, so 300 ms reaches back to 1150
        // and only frames 24 (1200) and 27 (1350) fall inside.
        ahora -= 50;
        Assert.Equal([[24], [27]], pose.Ultimos(TimeSpan.FromMilliseconds(300)));

        pose.Vaciar();
        Assert.Equal(0, pose.Cuadros);
        pose.Recibir([99]); // tras vaciar no hay que esperar la separación
        Assert.Equal(1, pose.Cuadros);
    }

    /// <summary>
    /// Zero photos gives 0; otherwise the time per photo shrinks as photos grow, from 4 s for one
    /// down to 0.8 s for ten.
    /// </summary>
    [Theory]
    [InlineData(1, 4.0)]
    [InlineData(2, 2.5)]
    [InlineData(10, 0.8)]
    [InlineData(0, 0)]
    public void LosSegundosPorFotoDeLaPoseVanDe08A4(int fotos, double segundos)
        => Assert.Equal(segundos, GifDeLaPose.SegundosPorFoto(fotos), 3);
}
