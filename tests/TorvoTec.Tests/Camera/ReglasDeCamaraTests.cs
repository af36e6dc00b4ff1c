/*
 * Checks the camera rules one case at a time: which camera to pick and what to do with a
 * remembered choice, when to leave a webcam for a reflex, where an arriving photo goes and how a
 * loose one is named, how a failed shot is classed, how a photo on disk is checked and moved, how
 * error lines from the camera process are throttled, why a start failed, and when the search for a
 * camera goes on.
 */
using TorvoTec.Camera;
using TorvoTec.Tests.Imaging;

namespace TorvoTec.Tests.Camera;

public class ReglasDeCamaraTests
{
    [Fact]
    public void MandaLaPrimeraReflexConectadaYLaElegidaSeBuscaPorIdONombre()
    {
        CandidatoDeCamara[] candidatos =
        [
            new("Webcam integrada", true, true, false), new("Canon EOS", true, false, true),
            new(null, true, false, false), new("Nikon D750", true, false, false),
        ];
        // With 0 the expected pick is index 3, yet 3 as the second argument, or the slice holding
        // only that candidate, gives -1.
        Assert.Equal(3, EleccionDeCamara.Elegir(candidatos, 0));
        Assert.Equal(-1, EleccionDeCamara.Elegir(candidatos, 3));
        Assert.Equal(-1, EleccionDeCamara.Elegir(candidatos[3..], 0));

        CamaraConectada canon = new("123", "Canon EOS", false), webcam = new("Webcam", "Webcam", true);
        var estado = new EstadoDeCamara { Conectada = true, Id = "123", Camaras = [canon, webcam, new("9", "Canon EOS", false)] };
        // Asking for the name of the camera already in use (Id "123") needs nothing; another
        // listed camera is selected; an unknown choice adopts the current camera unless yaSeVio is
        // false.
        Assert.Equal((AccionConLaElegida.Nada, null), EleccionDeCamara.QueHacerConLaElegida("Canon EOS", estado));
        Assert.Equal((AccionConLaElegida.Seleccionar, webcam), EleccionDeCamara.QueHacerConLaElegida("Webcam", estado));
        Assert.Equal((AccionConLaElegida.Adoptar, canon), EleccionDeCamara.QueHacerConLaElegida("otra", estado));
        Assert.Equal((AccionConLaElegida.Nada, null), EleccionDeCamara.QueHacerConLaElegida("otra", estado, yaSeVio: false));
        // Names that repeat get a counter from 1 in list order; a unique name stays bare.
        Assert.Equal(["Canon EOS (1)", "Webcam", "Canon EOS (2)"], EleccionDeCamara.Rotulos(estado.Camaras));
        Assert.Equal("Canon EOS", EleccionDeCamara.IdDe("  ", "Canon EOS"));
        // VID_04A9 in the port path is enough even with no manufacturer; a Nikon with vid_04b0 is
        // not.
        Assert.True(EleccionDeCamara.EsDeCanon(null, "EOS", @"\\?\usb#VID_04A9&PID_32D1#5&2"));
        Assert.False(EleccionDeCamara.EsDeCanon("Nikon", "D750", @"usb#vid_04b0&pid_0001"));
    }

    /// <summary>
    /// With a reflex and no shot, 60000 ms or null switches while 59999 waits, so the limit is
    /// inclusive; a shot waits even at 90 s; with no reflex the webcam stays.
    /// </summary>
    [Theory]
    [InlineData(true, false, 60_000L, DecisionDeWebcam.Cambiar)]
    [InlineData(true, false, null, DecisionDeWebcam.Cambiar)]
    [InlineData(true, false, 59_999L, DecisionDeWebcam.Esperar)]
    [InlineData(true, true, 90_000L, DecisionDeWebcam.Esperar)]
    [InlineData(false, false, 90_000L, DecisionDeWebcam.SeguirConLaWebcam)]
    public void ElCambioDeLaWebcamALaReflexEsperaALaCalma(bool hayReflex, bool disparo, long? ms, DecisionDeWebcam decision)
        => Assert.Equal(decision, EleccionDeCamara.DecidirCambioDeWebcam(hayReflex, disparo, ms));

    /// <summary>
    /// A pending path wins and is announced; otherwise an abandoned path takes the photo late and
    /// silently, even over the test flag; a blank pending path with the flag is an announced test
    /// photo; nothing at all is an orphan.
    /// </summary>
    [Theory]
    [InlineData("a.jpg", "b.jpg", false, ClaseDeEntrega.AEsteDisparo, "a.jpg", true)]
    [InlineData(null, "b.jpg", true, ClaseDeEntrega.ADestiempo, "b.jpg", false)]
    [InlineData(" ", null, true, ClaseDeEntrega.Prueba, null, true)]
    [InlineData(null, "", false, ClaseDeEntrega.Huerfana, null, false)]
    public void LaFotoQueLlegaVaAlDisparoQueLaEspera(string? esperado, string? abandonado, bool prueba,
        ClaseDeEntrega clase, string? destino, bool seAnuncia)
        => Assert.Equal(new EntregaDeFoto(clase, destino, seAnuncia), DestinoDeLaFoto.Decidir(esperado, abandonado, prueba));

    /// <summary>
    /// A bad extension such as ".j/g", or none, becomes ".jpg"; late photos share the orphan
    /// prefix.
    /// </summary>
    [Theory]
    [InlineData(ClaseDeEntrega.Prueba, ".CR2", "prueba_20240102_030405_006.CR2")]
    [InlineData(ClaseDeEntrega.Huerfana, ".j/g", "huerfana_20240102_030405_006.jpg")]
    [InlineData(ClaseDeEntrega.ADestiempo, null, "huerfana_20240102_030405_006.jpg")]
    public void UnaFotoSueltaSeNombraPorSuClaseYSuMomento(ClaseDeEntrega clase, string? extension, string nombre)
        => Assert.Equal(nombre, DestinoDeLaFoto.NombreSuelto(clase, new DateTime(2024, 1, 2, 3, 4, 5, 6), extension));

    /// <summary>
    /// No requested path matches any answer, and paths compare without regard to case.
    /// </summary>
    [Fact]
    public void UnaRespuestaEsDeEsteDisparoSinPedidaOConLaMismaRuta()
    {
        Assert.True(DestinoDeLaFoto.EsDeEsteDisparo(null, @"C:\Fotos\a.jpg"));
        Assert.True(DestinoDeLaFoto.EsDeEsteDisparo(@"c:\fotos\A.JPG", @"C:\Fotos\a.jpg"));
        Assert.False(DestinoDeLaFoto.EsDeEsteDisparo(@"C:\Fotos\b.jpg", @"C:\Fotos\a.jpg"));
    }

    /// <summary>
    /// For Canon the code decides before the text: 129 is a failed release only with that message;
    /// "81" must match whole, since 810 is Other; 0x8D01 is 36097, so both mean no focus.
    /// </summary>
    [Theory]
    [InlineData(false, "Focus failed", null, ClaseDeFallo.NoEnfoca)]
    [InlineData(false, "Device busy", null, ClaseDeFallo.Ocupada)]
    [InlineData(false, "0x81", null, ClaseDeFallo.Otro)]
    [InlineData(true, "Failed to release shutter", 129L, ClaseDeFallo.SoltarFallido)]
    [InlineData(true, "Take picture failed", 129L, ClaseDeFallo.Ocupada)]
    [InlineData(true, "Error code: 81", null, ClaseDeFallo.Ocupada)]
    [InlineData(true, "Error 0x00008D01", null, ClaseDeFallo.NoEnfoca)]
    [InlineData(true, "Take picture failed", 36097L, ClaseDeFallo.NoEnfoca)]
    [InlineData(true, "Error code: 810", null, ClaseDeFallo.Otro)]
    public void ElFalloDeUnaTomaSeClasifica(bool esCanon, string mensaje, long? codigo, ClaseDeFallo clase)
        => Assert.Equal(clase, FallosDeCamara.Clasificar(esCanon, [mensaje], codigo));

    /// <summary>
    /// An empty file counts as incomplete and is deleted, while one byte is enough to keep it.
    /// </summary>
    [Fact]
    public void LaFotoEnDiscoSeCompruebaYSeLlevaAUnaRutaAscii()
    {
        using var carpeta = new Carpeta();
        File.WriteAllBytes(carpeta["vacia.jpg"], []);
        File.WriteAllBytes(carpeta["llena.jpg"], [1]);

        Assert.False(FotoEnDisco.EstaCompleta(carpeta["vacia.jpg"]));
        Assert.True(FotoEnDisco.EstaCompleta(carpeta["llena.jpg"]));
        Assert.False(FotoEnDisco.BorrarSiEstaVacia(carpeta["llena.jpg"]));
        Assert.True(FotoEnDisco.BorrarSiEstaVacia(carpeta["vacia.jpg"]));
        Assert.False(File.Exists(carpeta["vacia.jpg"]));

        // An ASCII path is kept; a non-ASCII one moves to the first ASCII folder given, keeping
        // its extension, or stays put if none is.
        Assert.Equal("/fotos/a.jpg", FotoEnDisco.RutaDeTransferencia("/fotos/a.jpg", "/tmp"));
        var transferida = FotoEnDisco.RutaDeTransferencia("/fotos/niño/a.CR2", "/tmp/año", "/tmp/ok");
        Assert.Equal(("/tmp/ok", ".CR2"), (Path.GetDirectoryName(transferida), Path.GetExtension(transferida)));
        Assert.Equal("/fotos/niño/a.jpg", FotoEnDisco.RutaDeTransferencia("/fotos/niño/a.jpg", "/tmp/ñ"));
    }

    [Fact]
    public async Task LosErroresDelProcesoSeAnotanConTopePorVentana()
    {
        var ahora = new DateTime(2024, 1, 1);
        var horas = new Queue<DateTime>([ahora, ahora, ahora.AddSeconds(1), ahora.AddSeconds(2), ahora.AddMinutes(2)]);
        var anotadas = new List<string>();

        // Five clock readings for six lines show the blank line is skipped untimed; with two lines
        // per window, tres and cuatro are dropped, and cinco, two minutes on, comes after a
        // summary of the two.
        await LectorDeErrores.Leer(new StringReader("uno\ndos\n\ntres\ncuatro\ncinco\n"), anotadas.Add,
            new LimitadorDeLineas(2), () => horas.Dequeue());

        Assert.Equal(["uno", "dos", "(se omitieron 2 líneas repetidas del proceso de cámara)", "cinco"], anotadas);
    }

    /// <summary>
    /// Only the missing-runtime message gets the 32-bit .NET hint; other or null text reports the
    /// exit code.
    /// </summary>
    [Theory]
    [InlineData("You must install .NET to run this application.", "falta el runtime de .NET 10 de 32 bits")]
    [InlineData("Unhandled exception", "se cerró al arrancar (código 3)")]
    [InlineData(null, "se cerró al arrancar (código 3)")]
    public void ElMotivoDeUnArranqueFallido(string? primerError, string parte)
        => Assert.Contains(parte, ServicioDeCamara.MotivoDeArranqueFallido(3, primerError));

    [Fact]
    public void SeSigueBuscandoCamaraMientrasNoHayaYNoSeAgote()
    {
        // Searching goes on with no state or no camera, and stops once the search is exhausted or
        // a camera is connected.
        Assert.True(EstadoDeCamara.SeEstaBuscando(null));
        Assert.True(EstadoDeCamara.SeEstaBuscando(EstadoDeCamara.SinCamara()));
        Assert.False(EstadoDeCamara.SeEstaBuscando(EstadoDeCamara.SinCamara() with { BusquedaAgotada = true }));
        Assert.False(EstadoDeCamara.SeEstaBuscando(new EstadoDeCamara { Conectada = true }));
    }
}
