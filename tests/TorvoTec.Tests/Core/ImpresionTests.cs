/*
 * Covers printing decisions: whether a design fits a printer and paper and which notices that
 * raises, paper choice on a DNP WCM printer, which paper a session is reprinted on and how sizes
 * read in centimetres, the order of primary and secondary printers, what blocks a reprint, the
 * print button's job tracking, and copy limits per session and per event. The pixel sizes match
 * paper sizes at 300 px per inch, e.g. 600×1800 is 2×6 and 1350×2400 is 4.5×8.
 */
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;

namespace TorvoTec.Tests.Core;

public class ImpresionTests
{
    private static Plantilla Diseno(int ancho, int alto) => new() { AnchoPx = ancho, AltoPx = alto };

    /// <summary>
    /// varias sets SeveralPerSheet, which the fitting rules read; it is on by default.
    /// </summary>
    private static Impresora Driver(string nombre = "DNP DS620", bool varias = true)
        => new() { Nombre = nombre, SeveralPerSheet = varias };

    [Fact]
    public void UnaTiraDe2x6SeMontaDosVecesEnUn4x6()
    {
        // A 2×6 strip on 4×6 paper: the expected plan puts two strips (2 × 2 in = 4 in) on one
        // sheet.
        var plan = CompatibilidadDeImpresion.Evaluar(Diseno(600, 1800), Driver(), MedidaDePapel.Parsear("4x6"));

        Assert.Equal("2x6", plan.Diseno.Nombre);
        Assert.Equal("4x6", plan.Papel?.Nombre);
        Assert.Equal(2, plan.Tiras);
        Assert.True(plan.UsaHoja);
        Assert.True(plan.SinErrores);
        // Two notices are expected, strips per sheet and the driver's cut, in that order; the
        // first one's values are the count, the paper and the design.
        Assert.Equal(["NImp_Compat_TirasPorHoja", "NImp_Compat_CorteDriver"], plan.Avisos.Select(a => a.Clave));
        Assert.Equal(["2", "4x6", "2x6"], plan.Avisos[0].Valores);
    }

    /// <summary>
    /// A 6×8 design does not fit 4×6; a 4×6 design on 5×7 leaves paper over; a lone strip on 4×6
    /// without several-per-sheet is an error; a 4×6 design on 6×8 is a hint that two would fit or,
    /// with several-per-sheet, two per sheet; the DS620 model has no 4.5×8 paper.
    /// </summary>
    [Theory]
    [InlineData(1200, 1800, "4x6", true, "NImp_Compat_Correcto", GravedadDelAviso.Informacion)]
    [InlineData(1800, 2400, "4x6", true, "NImp_Compat_NoCabe", GravedadDelAviso.Error)]
    [InlineData(1200, 1800, "5x7", true, "NImp_Compat_Sobra", GravedadDelAviso.Aviso)]
    [InlineData(600, 1800, "4x6", false, CompatibilidadDeImpresion.ClaveTiraSolaEnPapelGrande, GravedadDelAviso.Error)]
    [InlineData(1200, 1800, "6x8", false, "NImp_Compat_CabenDos", GravedadDelAviso.Aviso)]
    [InlineData(1200, 1800, "6x8", true, "NImp_Compat_DosPorHoja", GravedadDelAviso.Informacion)]
    [InlineData(1350, 2400, "4.5x8", true, CompatibilidadDeImpresion.ClaveModeloSinEsePapel, GravedadDelAviso.Error)]
    [InlineData(1200, 1800, null, true, "NImp_Compat_PapelDesconocido", GravedadDelAviso.Informacion)]
    public void CadaDisenoEnCadaPapelDaSuAviso(int ancho, int alto, string? papel, bool varias, string clave, GravedadDelAviso gravedad)
    {
        // MedidaDePapel.Parsear(null) gives no paper, which the last row expects to be reported as
        // unknown.
        var plan = CompatibilidadDeImpresion.Evaluar(Diseno(ancho, alto), Driver(varias: varias), MedidaDePapel.Parsear(papel));

        // Only the first notice of the expected severity is checked; SinErrores must be false
        // exactly when that severity is Error.
        var aviso = plan.Avisos.First(a => a.Gravedad == gravedad);
        Assert.Equal(clave, aviso.Clave);
        Assert.Equal(gravedad != GravedadDelAviso.Error, plan.SinErrores);
    }

    [Fact]
    public void SinImpresoraNoSeImprime()
    {
        // An Impresora with no settings and no paper yields a plan that prints nothing and uses no
        // sheet.
        var plan = CompatibilidadDeImpresion.Evaluar(Diseno(1200, 1800), new Impresora(), null);

        Assert.True(plan.NoSeImprime);
        Assert.False(plan.UsaHoja);
    }

    [Fact]
    public void ElWcmDaElPapelCargadoQueMejorLeVaAlDiseno()
    {
        // The WCM has 5×7 and 4×6 loaded besides its configured 6×8.
        var wcm = new AjustesDnpWcm { Servidor = "127.0.0.1", Usuario = "dnp", Formato = "6x8", FormatosCargados = ["5x7", "4x6"] };
        var impresora = new Impresora { Tipo = TipoDeImpresora.DnpWcm, DnpWcm = wcm };

        // With no paper given, the strip design gets 4×6 from the loaded formats.
        Assert.Equal("4x6", CompatibilidadDeImpresion.Evaluar(Diseno(600, 1800), impresora, null).Papel?.Nombre);
        // A 4.5×5 size is too wide for 4×6 (4.5 > 4), so 5×7 is the loaded format expected.
        Assert.Equal("5x7", CompatibilidadDeImpresion.ElegirPapelDelWcm(MedidaDePapel.DeLados(4.5, 5), wcm)?.Nombre);
        // A 2400×1800 file is 8×6 at 300 px per inch and maps to the 6×8 format.
        Assert.Equal("6x8", CompatibilidadDeImpresion.PapelParaElFichero(wcm, 2400, 1800));
        // A DnpWcm printer with no WCM settings is expected to report the QW410 model.
        Assert.Equal("QW410", CompatibilidadDeImpresion.ModeloDe(new Impresora { Tipo = TipoDeImpresora.DnpWcm }));
    }

    [Fact]
    public void UnaSesionSeReimprimeEnSuPapelYSeMuestraEnCentimetros()
    {
        var cuatroPorSeis = new Plantilla { Id = "p", TamanoPapel = TamanoPapel.CuatroPorSeis, AnchoPx = 1800, AltoPx = 1200 };
        // An 1800×1200 template is landscape, so its format id is "6x4", not "4x6".
        Assert.Equal("6x4", FormatosDePapel.De(cuatroPorSeis).Id);

        var tira = FormatosDePapel.Todos.Single(f => f.Id == "2x6");
        var sesion = new Sesion { Id = "s", IdEvento = "e", IdPlantilla = "p", Papel = tira };
        // The session's own paper wins: the template found by id keeps its Id but gets the 2×6
        // size and 600×1800 pixels; the new Plantilla fallback is not reached.
        var reimpresa = FormatosDePapel.ParaReimprimir(sesion, id => id == "p" ? cuatroPorSeis : null, new Plantilla());
        Assert.Equal(("p", TamanoPapel.DosPorSeis, 600, 1800),
            (reimpresa.Id, reimpresa.TamanoPapel, reimpresa.AnchoPx, reimpresa.AltoPx));
        var sinPapel = new Sesion { Id = "s2", IdEvento = "e", IdPlantilla = "p" };
        // With no paper on the session, the looked-up template object comes back unchanged.
        Assert.Same(cuatroPorSeis, FormatosDePapel.ParaReimprimir(sinPapel, _ => cuatroPorSeis, new Plantilla()));

        // Unidad is static, so it is reset in finally to keep other tests from seeing centimetres.
        FormatosDePapel.Unidad = UnidadDeMedida.Centimetros;
        try
        {
            // Each inch figure is multiplied by 2.54 and rounded: 3.5 → 8.89 → 9 and 5 → 12.7 →
            // 13; comma-separated lists are converted item by item and text that is not a size is
            // left alone.
            Assert.Equal(["10x15", "5x15, 15x20", "DS620", "9x13"], FormatosDePapel.EnLaUnidad(["4x6", "2x6, 6x8", "DS620", "3.5x5"]));
        }
        finally { FormatosDePapel.Unidad = UnidadDeMedida.Pulgadas; }
    }

    /// <summary>
    /// With Alternar, turn 1 puts the secondary first and turn 2 the primary; Respaldo keeps the
    /// primary first with the secondary behind it.
    /// </summary>
    [Theory]
    [InlineData(UsoDeLaSecundaria.NoUsar, 1, true, "A")]
    [InlineData(UsoDeLaSecundaria.Respaldo, 1, true, "A,B")]
    [InlineData(UsoDeLaSecundaria.Alternar, 1, true, "B,A")]
    [InlineData(UsoDeLaSecundaria.Alternar, 2, true, "A,B")]
    [InlineData(UsoDeLaSecundaria.Alternar, 1, false, "A,B")] // la que no está lista pasa detrás
    public void ElRepartoOrdenaLasImpresoras(UsoDeLaSecundaria uso, int turno, bool bDisponible, string orden)
    {
        var impresion = new ConfiguracionImpresion
        {
            Principal = new Impresora { Nombre = "A" }, Secundaria = new Impresora { Nombre = "B" }, UsoDeLaSecundaria = uso,
        };

        // The availability check reports B as ready only when bDisponible is true; A is always
        // ready.
        var impresoras = RepartoDeImpresion.Orden(impresion, turno, i => i.Nombre != "B" || bDisponible);

        Assert.Equal(orden, string.Join(",", impresoras.Select(i => i.Nombre)));
    }

    /// <summary>
    /// A sticker printer is enough when a sticker is marked along with a photo, even with no main
    /// printer; marking only Gif or Video leaves nothing printable.
    /// </summary>
    [Theory]
    [InlineData(new ModoCaptura[0], true, true, ReprintBlock.NothingMarked)]
    [InlineData(new[] { ModoCaptura.Gif, ModoCaptura.Video }, true, true, ReprintBlock.NothingPrintable)]
    [InlineData(new[] { ModoCaptura.Foto }, false, true, ReprintBlock.NoPrinter)]
    [InlineData(new[] { ModoCaptura.Sticker }, true, false, ReprintBlock.NoStickerPrinter)]
    [InlineData(new[] { ModoCaptura.Foto, ModoCaptura.Sticker }, false, true, ReprintBlock.None)]
    public void LoQueImpideReimprimir(ModoCaptura[] marcadas, bool impresora, bool deStickers, ReprintBlock esperado)
        => Assert.Equal(esperado, ReprintRules.Check(marcadas, impresora, deStickers));

    [Fact]
    public void ElBotonDeImprimirSigueSoloAlTrabajoEnCurso()
    {
        var boton = new PrintButtonState();
        // TryStart hands out a token identifying the new job, returned as a nullable.
        var primero = boton.TryStart()!.Value;
        // While a job is running, a second start is refused with null.
        Assert.Null(boton.TryStart());
        Assert.True(boton.ReportStep(primero, "Enviando 40 %"));
        // The percentage is read from the step text, here 40 from "Enviando 40 %".
        Assert.Equal(40, boton.Percent);

        boton.Reset();
        var segundo = boton.TryStart()!.Value;
        Assert.False(boton.ReportStep(primero, "90%"));     // un aviso del trabajo anterior no cuenta
        Assert.True(boton.ReportStep(segundo, "100%"));
        // Reaching 100% moves the button to the Printing phase.
        Assert.Equal(PrintButtonPhase.Printing, boton.Phase);
        Assert.True(boton.EndConfirmation(segundo));
        // Ending the confirmation of the current job lets the button accept taps again.
        Assert.True(boton.AcceptsTap);
    }

    /// <summary>
    /// Row 1: 1 + 2 = 3 and 8 + 2 = 10 stay at the limits; row 3: 2 + 2 = 4 exceeds 3 per session;
    /// row 4: 10 + 1 = 11 exceeds 10 per event; row 2 has limits off.
    /// </summary>
    [Theory]
    [InlineData(true, 2, 1, 8, null)]
    [InlineData(false, 5, 5, 50, null)]
    [InlineData(true, 2, 2, 0, "Nuc_Imp_TopeSesion")]
    [InlineData(true, 1, 0, 10, "Nuc_Imp_TopeEvento")]
    public void ElTopeDeCopiasPorSesionYPorEvento(bool limitar, int pedidas, int deLaSesion, int delEvento, string? clave)
    {
        var impresion = new ConfiguracionImpresion { LimitarImpresiones = limitar, MaximoPorSesion = 3, MaximoPorEvento = 10 };

        var motivo = CalculoDeCopias.MotivoParaNoImprimir(impresion, pedidas, deLaSesion, delEvento);

        // The session message takes the copies already made and the limit; the event message takes
        // only the limit.
        Assert.Equal(clave switch
        {
            null => null,
            "Nuc_Imp_TopeSesion" => TextosDelNucleo.T(clave, deLaSesion, 3),
            _ => TextosDelNucleo.T(clave, 10),
        }, motivo);
    }
}
