/*
 * Tests the event rules: list filters by date and session count, the effective date of an undated
 * event, validation of the event form and its thumbnail, how the form writes category and
 * description onto an event, and what Duplicar carries over to the copy. Error texts are compared
 * with TextosDelNucleo output for the same key, so the tests follow the current language's wording
 * rather than fixed strings.
 */
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Tests.Core;

public class EventoTests
{
    private static Evento Evento(DateOnly? fecha = null) => new() { Id = "e1", Nombre = "Boda de Ana", Fecha = fecha };

    [Theory]
    [InlineData(FiltroDeEventos.Proximos, 0, 0, true)]  // el de hoy aún está por venir
    [InlineData(FiltroDeEventos.Pasados, -1, 0, true)]
    [InlineData(FiltroDeEventos.Proximos, -1, 0, false)]
    [InlineData(FiltroDeEventos.ConFotos, 0, 3, true)]
    [InlineData(FiltroDeEventos.SinFotos, 0, 3, false)]
    public void ElFiltroDeEventosMiraFechaYSesiones(FiltroDeEventos filtro, int dias, int sesiones, bool cumple)
    {
        // A fixed "today" keeps the filter independent of the real clock; dias shifts the event
        // date from it.
        var hoy = new DateOnly(2026, 6, 1);
        Assert.Equal(cumple, ReglasDelEvento.Cumple(Evento(hoy.AddDays(dias)), filtro, sesiones, hoy));
    }

    [Fact]
    public void UnEventoSinFechaSeOrdenaPorSuCreacionYSuMiniaturaSeMira()
    {
        var evento = Evento();
        evento.FechaDeCreacion = new DateTimeOffset(new DateTime(2026, 3, 4, 12, 0, 0, DateTimeKind.Local));

        // With no Fecha, the date part of FechaDeCreacion is used.
        Assert.Equal(new DateOnly(2026, 3, 4), ReglasDelEvento.FechaEfectiva(evento));
        Assert.Null(ReglasDelEvento.Validar("Boda de Ana", new DateOnly(2026, 3, 4), null));
        // The extension check ignores case, since ".PNG" passes.
        Assert.Null(ReglasDelEvento.ValidarMiniatura(".PNG", 1024));
        // 11 << 20 is 11 MiB (11,534,336 bytes), which the rule rejects as too heavy.
        Assert.Equal(TextosDelNucleo.T("Nuc_Evento_Val_MiniaturaPeso"), ReglasDelEvento.ValidarMiniatura(".jpg", 11 << 20));
        Assert.Equal(TextosDelNucleo.T("Nuc_Evento_Val_MiniaturaTipo"), ReglasDelEvento.ValidarMiniatura(".gif", 1));
    }

    [Theory]
    [InlineData(" ", true, 0, "Nuc_Evento_Val_Nombre", 0)]
    [InlineData("La boda de Ana y Luis en la finca del olivo, junio de dos mil 26", true, 0, "Nuc_Evento_Val_NombreLargo", 60)]
    [InlineData("?!:|", true, 0, "Nuc_Evento_Val_NombreSinLetras", 0)]
    [InlineData("Boda", false, 0, "Nuc_Evento_Val_Fecha", 0)]
    [InlineData("Boda", true, 301, "Nuc_Evento_Val_DescripcionLarga", 300)]
    public void UnaFichaMalRellenaDiceQueFalla(string nombre, bool conFecha, int descripcion, string clave, int limite)
    {
        // The description is descripcion copies of 'x', so 301 gives a text one character over the
        // 300 limit.
        var error = ReglasDelEvento.Validar(nombre, conFecha ? new DateOnly(2026, 1, 1) : null, new string('x', descripcion));

        // limite is passed to the text as its argument; rows whose message has no number pass 0.
        Assert.Equal(TextosDelNucleo.T(clave, limite), error);
    }

    [Fact]
    public void LaFichaGuardaLaCategoriaPropiaSoloEnOtro()
    {
        var evento = Evento();
        // Under Otro, the custom category " Graduación " is trimmed and shown as the event's name,
        // and a blank description is stored as null.
        new FichaDelEvento("Boda", new DateOnly(2026, 7, 1), null, CategoriaDeEvento.Otro, "  ", " Graduación ").AplicarA(evento);
        Assert.Equal("Graduación", ReglasDelEvento.NombreMostrado(evento));
        Assert.Null(evento.Descripcion);

        // Choosing any other category clears the custom one, even though a value is supplied.
        new FichaDelEvento("Boda", new DateOnly(2026, 7, 1), null, CategoriaDeEvento.Boda, "x", "Graduación").AplicarA(evento);
        Assert.Null(evento.CategoriaPersonalizada);
        Assert.Equal("Boda", ReglasDelEvento.NombreMostrado(evento));
    }

    [Fact]
    public void DuplicarCopiaTodoMenosLoQueEsDeLaOriginal()
    {
        var evento = Evento(new DateOnly(2026, 7, 1));
        evento.CloudEventId = 7;
        evento.CarpetaDeDatos = "/datos/e1";
        evento.Pantallas.Inicio.Capas.Add(new CapaBotonDeCabina { Accion = "galeria" });
        evento.Efectos.PantallaVerde.Fondos.Add("fondo.jpg");
        evento.Efectos.AiEffect.PickCustom("estilo", "Mío");
        evento.Efectos.AiEffect.GuestStyles.AddRange([new AiStyleChoice { Ref = "custom:x" }, new AiStyleChoice { Ref = "anime" }]);

        // The copy keeps screens and effects but loses the source's data folder and cloud id.
        var copia = evento.Duplicar("Copia", "e2");

        Assert.Equal(("e2", "Copia", null, null), (copia.Id, copia.Nombre, copia.CarpetaDeDatos, copia.CloudEventId));
        Assert.Equal("galeria", Assert.IsType<CapaBotonDeCabina>(Assert.Single(copia.Pantallas.Inicio.Capas)).Accion);
        Assert.Equal("fondo.jpg", copia.Efectos.PantallaVerde.Fondo);
        // A custom AI style picked on the source is not kept as the copy's style, and guest styles
        // that refer to custom styles ("custom:…") are dropped while built-in ones stay.
        Assert.Null(copia.Efectos.AiEffect.StyleRef);
        Assert.Equal("anime", Assert.Single(copia.Efectos.AiEffect.GuestStyles).Ref);
        // The source still has its custom style, so duplicating leaves it unchanged.
        Assert.Equal("estilo", evento.Efectos.AiEffect.CustomStyleId);
    }
}
