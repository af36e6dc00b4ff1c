/*
 * Checks localized texts: core strings formatted with their values, the help questions and their
 * search, mapping the system culture to an app language, the word filter, and booth texts that
 * follow the guest's language while keeping fields edited by hand.
 */
using TorvoTec.Core.Ayuda;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Tests.Core;

public class TextosTests
{
    [Fact]
    public void UnTextoDelNucleoSaleConSusValores()
    {
        // The value 60 is formatted into the string's placeholder.
        Assert.Equal("El nombre puede tener como mucho 60 caracteres.", TextosDelNucleo.T("Nuc_Evento_Val_NombreLargo", 60));
        // A missing key comes back as the key in square brackets, which is why other tests look
        // for '['.
        Assert.Equal("[Nuc_NoExiste]", TextosDelNucleo.T("Nuc_NoExiste"));
    }

    [Fact]
    public void LaAyudaBuscaSinAcentosNiMayusculas()
    {
        Assert.Equal(15, PreguntasFrecuentes.Todas.Count);
        // No '[' anywhere means every question, answer and category resolved to a real text.
        Assert.DoesNotContain(PreguntasFrecuentes.Todas, p => (p.Pregunta + p.Respuesta + p.Categoria).Contains('['));

        Assert.Equal(PreguntasFrecuentes.PrimerosPasos, Assert.Single(PreguntasFrecuentes.Buscar("PIN fabrica")).Categoria);
        var deImpresion = PreguntasFrecuentes.Buscar("impresora", PreguntasFrecuentes.Impresion);
        Assert.All(deImpresion, p => Assert.Equal(PreguntasFrecuentes.Impresion, p.Categoria));
        // Filtering by category keeps at least one match but fewer than the unfiltered search
        // returns.
        Assert.InRange(deImpresion.Count, 1, PreguntasFrecuentes.Buscar("impresora").Count - 1);
    }

    /// <summary>
    /// Regional variants collapse to the base language, and Chinese goes to Hant or Hans by region
    /// or script. An empty, unknown or invalid culture falls back to "es".
    /// </summary>
    [Theory]
    [InlineData("pt-BR", "pt")]
    [InlineData("de", "de")]
    [InlineData("zh-TW", "zh-Hant")]
    [InlineData("zh-Hant-HK", "zh-Hant")]
    [InlineData("zh-CN", "zh-Hans")]
    [InlineData("ja-JP", "es")]  // uno que la app no trae
    [InlineData("", "es")]
    [InlineData("no-es-una-cultura-valida", "es")]
    public void ElIdiomaDelSistemaSeLlevaAUnoDeLaApp(string cultura, string idioma)
        => Assert.Equal(idioma, IdiomaDelSistema.Elegir(cultura));

    /// <summary>
    /// Only whole insults count. Digits standing for letters, repeated letters and spaces between
    /// letters are still caught, while the same letters inside a normal word are not.
    /// </summary>
    [Theory]
    [InlineData("Feliz cumpleaños, Ana", false)]
    [InlineData("Café con leche", false)]   // «con» dentro de una frase es corriente
    [InlineData("con", true)]
    [InlineData("M1erd4", true)]            // cifras que imitan letras
    [InlineData("Fuuuuck", true)]           // letras repetidas
    [InlineData("h i j o p u t a", true)]   // espacios para esquivarla
    [InlineData("Constitución", false)]
    public void ElFiltroCazaInsultosDisfrazados(string texto, bool contiene)
        => Assert.Equal(contiene, FiltroDePalabras.Contiene(texto));

    [Fact]
    public void LaCabinaHablaEnElIdiomaDelInvitadoSalvoLoQueSeCambio()
    {
        var textos = new TextosDeLaCabina();
        // Switches to English first; the field assigned afterwards overrides that one text only.
        IdiomasDeLaCabina.AlIdiomaDeLaInterfaz(textos, "en");
        textos.RepetirGif = "¡Otra vez!";

        Assert.Equal("Your GIF is ready!", textos.TituloFinalParaElInvitado(ModoCaptura.Gif));
        Assert.Equal("¡Otra vez!", textos.RepetirParaElInvitado(ModoCaptura.Gif));
        Assert.Equal("Sending to the printer… 40%", textos.PrintButtonText(PrintButtonPhase.Sending, 40));
        Assert.Equal("Capturing...", textos.CapturandoParaElInvitado);
        // A fresh instance keeps the Spanish text, with a non-breaking space before the percent
        // sign.
        Assert.Equal("Enviando a la impresora… 40\u00A0%", new TextosDeLaCabina().PrintButtonText(PrintButtonPhase.Sending, 40));
    }
}
