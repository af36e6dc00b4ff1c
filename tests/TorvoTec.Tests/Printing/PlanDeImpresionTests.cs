// El plan de una WCM no pregunta nada a Windows: se prueba en cualquier sistema.
#pragma warning disable CA1416
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;

namespace TorvoTec.Tests.Printing;

public class PlanDeImpresionTests
{
    private static Impresora Wcm(string modelo, params string[] papeles) => new()
    {
        Tipo = TipoDeImpresora.DnpWcm,
        DnpWcm = new AjustesDnpWcm { Servidor = "wcm.local", Usuario = "dnpwcm", Modelo = modelo, Formato = papeles[0], FormatosCargados = [.. papeles[1..]] },
    };

    [Fact]
    public void UnaTiraDe2x6EnLa4x6DeLaWcmVaDosPorHoja()
    {
        var plan = ServicioDeImpresion.Plan(new Plantilla { AnchoPx = 600, AltoPx = 1800 }, Wcm("QW410", "4x6"));

        Assert.Equal("4x6", plan.Papel?.Nombre);
        Assert.Equal(2, plan.Tiras);
        Assert.True(plan.UsaHoja);
        Assert.True(plan.SinErrores);
        Assert.Equal(["NImp_Compat_TirasPorHoja", "NImp_Compat_CorteWcm"], plan.Avisos.Select(a => a.Clave));
    }

    [Theory]
    [InlineData(1200, 1800, "QW410", "4x6", "4x6", "NImp_Compat_Correcto", ArregloDeImpresion.Ninguno)]
    [InlineData(1200, 1800, "QW410", "2x6,4x6", "4x6", "NImp_Compat_Correcto", ArregloDeImpresion.Ninguno)]
    [InlineData(1500, 2100, "QW410", "4x6", "4x6", "NImp_Compat_NoCabe", ArregloDeImpresion.ElegirPapelDelWcm)]
    [InlineData(1200, 1800, "DS620", "6x8", "6x8", "NImp_Compat_DosPorHoja", ArregloDeImpresion.Ninguno)]
    [InlineData(1200, 1800, "QW410", "8x10", "8x10", "NImp_Compat_ModeloPapel", ArregloDeImpresion.Ninguno)]
    public void ElPapelDeLaWcmSeEligePorElDisenoYAvisaDeLoQueNoCabe(
        int ancho, int alto, string modelo, string papeles, string papel, string primerAviso, ArregloDeImpresion arreglo)
    {
        var plan = ServicioDeImpresion.Plan(new Plantilla { AnchoPx = ancho, AltoPx = alto }, Wcm(modelo, papeles.Split(',')));

        Assert.Equal(papel, plan.Papel?.Nombre);
        var aviso = plan.Avisos[0];
        Assert.Equal(primerAviso, aviso.Clave);
        Assert.Equal(arreglo, aviso.Arreglo);
        Assert.Equal(aviso.Gravedad != GravedadDelAviso.Error, plan.SinErrores);
    }

    [Fact]
    public void SinLaWcmConfiguradaNoSeImprime()
    {
        var plan = ServicioDeImpresion.Plan(new Plantilla(), new Impresora { Tipo = TipoDeImpresora.DnpWcm });

        Assert.True(plan.NoSeImprime);
        Assert.Null(plan.Papel);
    }
}
