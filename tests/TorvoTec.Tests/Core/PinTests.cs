/*
 * Tests PIN storage and lockout: SeguridadDelPin hashes, checks and migrates stored PINs, and
 * IntentosDelPin tracks failures and the wait before another attempt, reading time from an
 * injected clock.
 */
using TorvoTec.Core.Modelo;

namespace TorvoTec.Tests.Core;

public class PinTests
{
    [Fact]
    public void UnPinGuardadoSeComprueba()
    {
        // The stored value starts with the scheme name and its iteration count, 100000.
        var guardado = SeguridadDelPin.Proteger("4821");

        Assert.StartsWith("pbkdf2-sha256$100000$", guardado);
        Assert.True(SeguridadDelPin.Comprobar("4821", guardado));
        Assert.False(SeguridadDelPin.Comprobar("4822", guardado));
        Assert.False(SeguridadDelPin.EsElDeFabrica(guardado));
        // An already hashed value needs no migration, so Migrar gives null.
        Assert.Null(SeguridadDelPin.Migrar(guardado));
    }

    [Theory]
    [InlineData("1234", null, true)]      // sin PIN guardado vale el de fábrica
    [InlineData("7777", "7777", true)]    // uno en claro de antes
    [InlineData("1234", "7777", false)]
    [InlineData("1234", "12a4", true)]    // lo ilegible se toma como el de fábrica
    [InlineData("12345", "12345", false)] // solo cuatro cifras
    [InlineData("1234", "pbkdf2-sha256$5$AAAA$AAAA", true)]
    public void ElPinEnClaroOIlegibleSeComparaYSeMigra(string tecleado, string? guardado, bool vale)
    {
        Assert.Equal(vale, SeguridadDelPin.Comprobar(tecleado, guardado));

        // Migrar turns each of these stored values into one that accepts exactly the same typed
        // PIN.
        var migrado = SeguridadDelPin.Migrar(guardado)!;
        Assert.Equal(vale, SeguridadDelPin.Comprobar(tecleado, migrado));
    }

    [Fact]
    public void LosFallosBloqueanElPinCadaVezMasHastaUnTope()
    {
        var ahora = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The clock reads the local variable ahora, so moving it in the test moves time for the
        // counter.
        var intentos = new IntentosDelPin(() => ahora);
        var esperas = new List<TimeSpan>();
        for (var i = 0; i < 12; i++)
        {
            intentos.Fallo();
            esperas.Add(intentos.Espera);
        }

        // The first four failures cost nothing; from the fifth the wait starts at 30 s and
        // doubles, until 480 × 2 = 960 would pass the 900 s cap.
        Assert.Equal([0, 0, 0, 0, 30, 60, 120, 240, 480, 900, 900, 900], esperas.Select(e => e.TotalSeconds));

        // After 15 minutes the last wait has fully run out.
        ahora = ahora.AddMinutes(15);
        Assert.Equal(TimeSpan.Zero, intentos.Espera);
        // Restores a saved state of 7 failures locked until 10 s from now.
        intentos.Restaurar(7, ahora.AddSeconds(10));
        Assert.Equal(TimeSpan.FromSeconds(10), intentos.Espera);
        intentos.Acierto();
        Assert.Equal((0, TimeSpan.Zero), (intentos.Fallos, intentos.Espera));
    }
}
