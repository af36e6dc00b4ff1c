/*
 * Covers the template library and the box editor. It checks the twelve factory templates, which
 * templates a guest may pick in a capture mode and the default template for the AI photo mode. It
 * also checks how moving or stretching a box is kept inside the canvas and which alignment guides
 * it lights up. Lookups are handed to the code under test as delegates over a dictionary built
 * with ConFotos, so each test controls which ids exist and how many photos each template holds.
 */
using TorvoTec.Core.Modelo;
using static TorvoTec.Core.Modelo.GuiasDeAlineacion;

namespace TorvoTec.Tests.Core;

public class PlantillasTests
{
    /// <summary>
    /// Builds a template whose Capas holds one CapaFoto per photo, numbered from 1. With fotos = 0
    /// it has no photo layers, which the tests use as a template that cannot be used.
    /// </summary>
    private static Plantilla ConFotos(string id, int fotos)
    {
        var plantilla = new Plantilla { Id = id };
        for (var i = 1; i <= fotos; i++) plantilla.Capas.Add(new CapaFoto { Indice = i });
        return plantilla;
    }

    [Fact]
    public void LasDoceDeFabricaTienenNombreFotosDentroYUnPapelConocido()
    {
        var todas = PlantillasPredeterminadas.Todas;

        // Counting distinct ids proves there are twelve templates and that no id is repeated.
        Assert.Equal(12, todas.Select(p => p.Id).Distinct().Count());
        Assert.All(todas, p =>
        {
            Assert.True(PlantillasPredeterminadas.Es(p.Id));
            Assert.DoesNotContain("[", p.Nombre);
            Assert.InRange(p.NumeroDeFotos, 1, 4);
            // Every layer must lie wholly inside the canvas; passing the template id as the
            // message names the template that fails.
            Assert.All(p.Capas, c => Assert.True(c.X >= 0 && c.Y >= 0 && c.X + c.Ancho <= p.AnchoPx && c.Y + c.Alto <= p.AltoPx, p.Id));
            Assert.Contains(FormatosDePapel.De(p), FormatosDePapel.Todos);
        });
        Assert.Equal(3, PlantillasPredeterminadas.Buscar("predeterminada-03")?.NumeroDeFotos);
        Assert.Null(PlantillasPredeterminadas.Buscar("mia"));
    }

    [Fact]
    public void ElInvitadoEligeEntreCuatroPlantillasUsablesConLaDelEventoDelante()
    {
        // "vacia" has no photos and "borrada" is not in the library at all, so both must be
        // filtered out of the guest's choices.
        var biblioteca = new[] { ConFotos("evento", 1), ConFotos("a", 2), ConFotos("vacia", 0), ConFotos("c", 3), ConFotos("d", 1), ConFotos("e", 1) }
            .ToDictionary(p => p.Id);
        var evento = new Evento { Id = "e", Nombre = "e", PlantillaActiva = "evento" };
        evento.Captura.Foto.GuestTemplates = new GuestTemplatePick { Enabled = true, TemplateIds = ["a", "vacia", "borrada", "c", "a", "d", "e"] };
        Plantilla? Buscar(string id) => biblioteca.GetValueOrDefault(id);

        // Trace: the event's active "evento" goes first, then "a"; "vacia" (no photos) and
        // "borrada" (unknown) are skipped, the repeated "a" is dropped, then "c" and "d". That
        // makes four, so "e" is left out even though it is usable.
        var opciones = ExperienceTemplates.GuestChoices(evento, ModoCaptura.Foto, Buscar);

        Assert.Equal(["evento", "a", "c", "d"], opciones.Select(p => p.Id));
        // The pick is set only on the Foto mode, and for Gif the result is empty.
        Assert.Empty(ExperienceTemplates.GuestChoices(evento, ModoCaptura.Gif, Buscar));

        // Forget removes the id from the Foto mode's pick list.
        ExperienceTemplates.Forget(evento.Captura, "c");
        Assert.DoesNotContain("c", evento.Captura.Foto.GuestTemplates.TemplateIds);
    }

    [Theory]
    [InlineData("ia", "ia")]          // la foto con IA lleva la suya
    [InlineData("vacia", "evento")]   // si la suya no lleva fotos, la del evento
    [InlineData(null, "evento")]
    public void LaFotoConIaUsaSuPlantillaSiSirve(string? suya, string esperada)
    {
        var biblioteca = new[] { ConFotos("ia", 1), ConFotos("vacia", 0) }.ToDictionary(p => p.Id);
        var evento = new Evento { Id = "e", Nombre = "e", PlantillaActiva = "evento" };
        evento.Captura.AiPhoto.TemplateId = suya;

        // The dictionary's GetValueOrDefault method group serves directly as the lookup delegate.
        Assert.Equal(esperada, ExperienceTemplates.DefaultId(evento, ModoCaptura.AiPhoto, biblioteca.GetValueOrDefault));
        // The Foto mode ignores AiPhoto.TemplateId and keeps the event's template.
        Assert.Equal("evento", ExperienceTemplates.DefaultId(evento, ModoCaptura.Foto, biblioteca.GetValueOrDefault));
    }

    [Fact]
    public void AlMoverUnaCajaSeQuedaEnElLienzoYEnciendeSusGuias()
    {
        var otra = new Caja(400, 100, 200, 50);

        // Trace: x = -30 is pushed to 0; y = 448 + 60 = 508 exceeds the 500 height, so y becomes
        // 440. This lights a guide at 0 spanning the canvas height (0 to 500) and one at 500
        // spanning the width (0 to 1000).
        var resultado = Mover(new Caja(-30, 448, 100, 60), 1000, 500, [otra], umbral: 5);

        Assert.Equal(new Caja(0, 440, 100, 60), resultado.Caja);
        Assert.Contains(new Guia(true, 0, 0, 500), resultado.Guias);
        Assert.Contains(new Guia(false, 500, 0, 1000), resultado.Guias);

        // The box spans 450 to 550, so its centre is 500. That equals both the canvas centre (1000
        // / 2) and the other box's centre (400 + 200 / 2), so the two guides merge into one.
        var alineada = Mover(new Caja(450, 300, 100, 60), 1000, 500, [otra], umbral: 5);
        Assert.Equal([new Guia(true, 500, 0, 500)], alineada.Guias); // el centro del lienzo y el de la otra, en una
        // With mostrarGuias false the box is still placed, but no guide is returned.
        Assert.Empty(Mover(new Caja(450, 300, 100, 60), 1000, 500, [otra], 5, mostrarGuias: false).Guias);
    }

    [Theory]
    [InlineData(Bordes.Derecho | Bordes.Inferior, 1200, 700, 100, 100, 900, 400)] // no pasa del lienzo
    [InlineData(Bordes.Izquierdo, 395, 100, 390, 100, 10, 200)]                  // ni del mínimo
    [InlineData(Bordes.Superior, -50, -80, -50, 0, 250, 300)]                   // el borde quieto no se toca
    public void AlEstirarSoloSeEncierranLosBordesQueSeMueven(Bordes bordes, double a, double b,
        double x, double y, double ancho, double alto)
    {
        // Each case builds a box whose moving edge ends at (a, b). Derecho|Inferior gives
        // 100,100,1100,600, which is clamped to 900 by 400. Izquierdo at 395 leaves a width of 5,
        // which is widened to 10 by moving x to 390. Superior at -80 is clamped to y 0, while the
        // untouched x of -50 stays as it is.
        var caja = bordes switch
        {
            Bordes.Izquierdo => new Caja(a, b, 400 - a, 200),
            Bordes.Superior => new Caja(a, b, 250, 300 - b),
            _ => new Caja(100, 100, a - 100, b - 100),
        };

        // With no other boxes and a threshold of 0, nothing snaps, so only the clamping shows.
        var resultado = Redimensionar(caja, bordes, 1000, 500, [], umbral: 0, mostrarGuias: false);

        Assert.Equal(new Caja(x, y, ancho, alto), resultado.Caja);
    }
}
