// El plan de una WCM no pregunta nada a Windows: se prueba en cualquier sistema.
#pragma warning disable CA1416
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;

namespace TorvoTec.Tests.Printing;

public class PlanDeImpresionTests
{
    private static Impresora Wcm() => new()
    {
        Tipo = TipoDeImpresora.DnpWcm,
        DnpWcm = new AjustesDnpWcm { Servidor = "wcm.local", Usuario = "dnpwcm", Modelo = "QW410", Formato = "4x6" },
    };

    [Fact]
    public void UnaTiraDe2x6EnLa4x6DeLaWcmVaDosPorHoja()
    {
        // 600×1800 px is the 2x6 strip of the test name. Plan puts two strips on each 4x6 sheet
        // and adds two warnings, one for strips per sheet and one for the WCM cut.
        var plan = ServicioDeImpresion.Plan(new Plantilla { AnchoPx = 600, AltoPx = 1800 }, Wcm());

        Assert.Equal("4x6", plan.Papel?.Nombre);
        Assert.Equal(2, plan.Tiras);
        Assert.True(plan.UsaHoja);
        Assert.True(plan.SinErrores);
        Assert.Equal(["NImp_Compat_TirasPorHoja", "NImp_Compat_CorteWcm"], plan.Avisos.Select(a => a.Clave));
    }

    /// <summary>
    /// 1500×2100 doesn't fit 4x6, and the expected fix is choosing another WCM paper; 1500×1500
    /// gets no fix. In both cases the NoCabe warning comes last.
    /// </summary>
    [Theory]
    [InlineData(1500, 2100, ArregloDeImpresion.ElegirPapelDelWcm)]
    [InlineData(1500, 1500, ArregloDeImpresion.Ninguno)]
    public void UnDisenoQueNoCabeOfreceElegirSuPapelSiLaWcmLoTiene(int ancho, int alto, ArregloDeImpresion arreglo)
    {
        var plan = ServicioDeImpresion.Plan(new Plantilla { AnchoPx = ancho, AltoPx = alto }, Wcm());

        Assert.False(plan.SinErrores);
        Assert.Equal(("NImp_Compat_NoCabe", arreglo), (plan.Avisos[^1].Clave, plan.Avisos[^1].Arreglo));
    }
}
