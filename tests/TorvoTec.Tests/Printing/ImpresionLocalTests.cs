/*
 * Covers the local-printing helpers. These are finding the WCM at the network gateway, placing the
 * photo on the page, deciding rotation, and recognising driverless USB printers by id. They also
 * include PrinterQuery's fallback for a hung printer query, and QueryGeneration keeping only the
 * latest request.
 */
using System.Drawing;
using System.Net;
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;

namespace TorvoTec.Tests.Printing;

public class ImpresionLocalTests
{
    [Fact]
    public void LaWcmEsLaPuertaDeEnlaceDeLaRed()
    {
        // Las puertas de enlace que el sistema tiene en su tabla de rutas, leídas por otro camino.
        List<string> puertas = [.. File.ReadLines("/proc/net/route").Skip(1)
            .Select(l => l.Split('\t', StringSplitOptions.RemoveEmptyEntries))
            .Where(c => c.Length > 2 && c[2] != "00000000")
            .Select(c => new IPAddress(Convert.ToUInt32(c[2], 16)).ToString())];

        string? ip = EnviadorDnpWcm.DetectarIpDelWcm(anotar: false);

        if (puertas.Count == 0) Assert.Null(ip);
        else Assert.Contains(ip, puertas);
    }

    /// <summary>
    /// The rows fix scale to 90–110 % and each offset to ±50 px around a centred image. 105 % gives
    /// 1260×1890 centred at −30, −45, and 130 % is held at 110 %, giving 1320×1980. 80 % is held at
    /// 90 %, giving 1080×1620 centred at 60, 90, which +20, −10 moves to 80, 80. Offsets of 70 and
    /// −99 become 50 and −50.
    /// </summary>
    [Theory]
    [InlineData(100, 0, 0, 0, 0, 1200, 1800)]
    [InlineData(105, 0, 0, -30, -45, 1260, 1890)]
    [InlineData(130, 0, 0, -60, -90, 1320, 1980)]
    [InlineData(80, 20, -10, 80, 80, 1080, 1620)]
    [InlineData(100, 70, -99, 50, -50, 1200, 1800)]
    public void LaFotoSeEscalaYSeDesplazaDentroDeSusLimites(int escala, int horizontal, int vertical, int x, int y, int ancho, int alto)
    {
        var impresora = new Impresora { Escala = escala, PosicionHorizontal = horizontal, PosicionVertical = vertical };

        Assert.Equal(new Rectangle(x, y, ancho, alto), AlineacionDeImpresion.DestinoPara(new Rectangle(0, 0, 1200, 1800), impresora));
    }

    [Theory]
    [InlineData(1800, 1200, 1200, 1800, true)]
    [InlineData(1200, 1800, 1200, 1800, false)]
    [InlineData(1800, 1200, 1800, 1200, false)]
    public void LaFotoSeGiraSiNoVaComoLaHoja(int anchoFoto, int altoFoto, int anchoHoja, int altoHoja, bool girar)
        => Assert.Equal(girar, AlineacionDeImpresion.NecesitaGiro(new Size(anchoFoto, altoFoto), new Size(anchoHoja, altoHoja)));

    /// <summary>
    /// The brand comes from the USBPRINT name, case-insensitively, or from the vendor id. An
    /// unknown name falls back to the trimmed friendly name with no web link. A device whose
    /// compatible id is Class_06 rather than the printer class 07 gives null.
    /// </summary>
    [Theory]
    [InlineData(@"USBPRINT\DAI_NIPPONDS-RX1HS\7&1A2B", "DS-RX1HS", null, "DNP", true)]
    [InlineData(@"USB\VID_06D3&PID_03A1\123", "CP-D70", "USB\\Class_07&SubClass_01", "Mitsubishi", true)]
    [InlineData(@"usbprint\hiti_p525l\1", null, null, "HiTi", true)]
    [InlineData(@"USBPRINT\ACME_PHOTO\1", " Acme Photo ", null, "Acme Photo", false)]
    [InlineData(@"USB\VID_04A9&PID_32D1\1", "Canon EOS", "USB\\Class_06", null, false)]
    public void UnaImpresoraUsbSinControladorSeReconocePorSuMarca(
        string id, string? nombre, string? compatible, string? marca, bool conWeb)
    {
        var impresora = ImpresorasSinControlador.Reconocer(id, nombre, compatible is null ? null : [compatible]);

        Assert.Equal(marca, impresora?.Marca);
        Assert.Equal(conWeb, impresora?.Web?.StartsWith("https://") ?? false);
    }

    [Fact]
    public async Task UnaImpresoraQueNoContestaDaLaReservaSinAbrirOtraConsulta()
    {
        using var empezada = new ManualResetEventSlim();
        using var suelta = new ManualResetEventSlim();
        string impresora = "Colgada " + Guid.NewGuid();
        int consultas = 0;
        // The query counts its calls and blocks until suelta is set.
        string Consulta() { Interlocked.Increment(ref consultas); empezada.Set(); suelta.Wait(); return "tarde"; }

        Assert.Equal("reserva", await PrinterQuery.RunAsync(Consulta, "reserva", impresora, "estado", TimeSpan.FromMilliseconds(50)));
        // This asks for the same printer in upper case with the default timeout. The reserve comes
        // back at once and consultas stays 1, so the pending query is matched by name ignoring
        // case.
        Assert.Equal("reserva", await PrinterQuery.RunAsync(Consulta, "reserva", impresora.ToUpperInvariant(), "estado"));
        Assert.True(empezada.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(1, consultas);

        // Cuando la colgada vuelve, la impresora se consulta otra vez; una consulta que falla da la reserva.
        suelta.Set();
        string respuesta = "reserva";
        // Polls up to 200 times, 25 ms apart, until the released query has finished and a new one
        // is run.
        for (int i = 0; i < 200 && respuesta == "reserva"; i++)
        {
            await Task.Delay(25);
            respuesta = await PrinterQuery.RunAsync(() => "a tiempo", "reserva", impresora, "estado");
        }
        Assert.Equal("a tiempo", respuesta);
        Assert.Equal("reserva", await PrinterQuery.RunAsync<string>(() => throw new InvalidOperationException("sin driver"), "reserva", impresora, "papel"));
    }

    [Fact]
    public void SoloValeLaUltimaPeticion()
    {
        var generacion = new QueryGeneration();
        int primera = generacion.Next();
        int segunda = generacion.Next();

        Assert.False(generacion.IsCurrent(primera));
        Assert.True(generacion.IsCurrent(segunda));
    }
}
