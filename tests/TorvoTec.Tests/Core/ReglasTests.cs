/*
 * Checks small standalone rules: the distributor code and the language read from the installer's
 * preferences file, the interface theme, the keys swallowed during a locked session, the flash
 * orders, and moving the AI effect switch onto the AI photo mode.
 */
using TorvoTec.Core.Modelo;

namespace TorvoTec.Tests.Core;

public class ReglasTests
{
    /// <summary>
    /// Valid input comes back trimmed and upper-cased; null is Empty, and a short code, a hyphen or
    /// a 21-character code is Invalid with no code.
    /// </summary>
    [Theory]
    [InlineData(null, DistributorCodeInput.Empty, null)]
    [InlineData(" ab12 ", DistributorCodeInput.Valid, "AB12")]
    [InlineData("ab1", DistributorCodeInput.Invalid, null)]
    [InlineData("ab-12", DistributorCodeInput.Invalid, null)]
    [InlineData("ABCDEFGHIJ0123456789X", DistributorCodeInput.Invalid, null)]
    public void ElCodigoDeDistribuidorSeValida(string? texto, DistributorCodeInput estado, string? codigo)
        => Assert.Equal((estado, codigo), CodigoDeDistribuidor.Validate(texto));

    [Fact]
    public void ElInstaladorDejaElCodigoYElIdioma()
    {
        // The file name gets a fresh Guid so runs that overlap do not share the file.
        var ruta = Path.Combine(Path.GetTempPath(), $"preferencias-{Guid.NewGuid():N}.json");
        File.WriteAllText(ruta, """{ "DistributorCode": " ab12 ", "Language": "fr-FR" }""");
        try
        {
            Assert.Equal("AB12", CodigoDeDistribuidor.DelInstalador(ruta));
            // The culture "fr-FR" is reduced to the app language "fr".
            Assert.Equal("fr", IdiomaDelSistema.DelInstalador(ruta));
            // Broken JSON must yield null from both readers rather than throw.
            File.WriteAllText(ruta, "{ roto");
            Assert.Null(CodigoDeDistribuidor.DelInstalador(ruta));
            Assert.Null(IdiomaDelSistema.DelInstalador(ruta));
        }
        finally { File.Delete(ruta); }
        // After the file is deleted, a missing file also yields null.
        Assert.Null(IdiomaDelSistema.DelInstalador(ruta));
    }

    /// <summary>
    /// The Windows flag matters only for Sistema; Claro and Oscuro ignore it.
    /// </summary>
    [Theory]
    [InlineData(TemaDeLaInterfaz.Sistema, true, true)]
    [InlineData(TemaDeLaInterfaz.Sistema, false, false)]
    [InlineData(TemaDeLaInterfaz.Claro, false, true)]
    [InlineData(TemaDeLaInterfaz.Oscuro, true, false)]
    public void ElTemaSigueAWindowsSoloEnSistema(TemaDeLaInterfaz tema, bool windowsClaro, bool claro)
        => Assert.Equal(claro, ReglasDelTema.EsClaro(tema, windowsClaro));

    [Theory]
    [InlineData(0x5B, false, false, true)]  // Windows
    [InlineData(0x09, true, false, true)]   // Alt+Tab
    [InlineData(0x09, false, false, false)] // Tab solo
    [InlineData(0x73, true, false, true)]   // Alt+F4
    [InlineData(0x1B, false, true, true)]   // Ctrl+Esc
    [InlineData(0x1B, false, false, false)]
    [InlineData(0xAA, false, false, true)]  // teclas del navegador
    [InlineData(0x41, true, true, false)]
    public void LaSesionSeTragaLasTeclasDeEscape(int tecla, bool alt, bool ctrl, bool tapada)
        => Assert.Equal(tapada, ReglasDelBloqueo.SeTapa(tecla, alt, ctrl));

    /// <summary>
    /// A null order means no command is sent to the camera at all.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true)]
    [InlineData(true, false, true, null)]  // sin cámara no se manda nada
    [InlineData(false, true, false, null)] // ni a una sin flash controlable
    [InlineData(false, true, true, false)]
    public void LaOrdenDelFlash(bool pedido, bool conectada, bool controlable, bool? orden)
    {
        Assert.Equal(orden, ReglasDelFlash.OrdenParaLaCamara(pedido, conectada, controlable));
        // In Foto mode the screen flash follows the second argument, in Boomerang the third, and
        // in Video it never fires.
        Assert.Equal(pedido, ReglasDelFlash.DebeDestellarLaPantalla(ModoCaptura.Foto, pedido, !pedido));
        Assert.Equal(pedido, ReglasDelFlash.DebeDestellarLaPantalla(ModoCaptura.Boomerang, !pedido, pedido));
        Assert.False(ReglasDelFlash.DebeDestellarLaPantalla(ModoCaptura.Video, true, true));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ElEfectoIaPasaAlModoFotoConIa(bool activo)
    {
        var evento = new Evento { Id = "e", Nombre = "e" };
        evento.Efectos.AiEffect.Enabled = activo;
        // These values differ from the AiPhoto defaults (3, 3, 3, false), so the assertion can
        // tell whether they were copied.
        evento.Captura.Foto = new ModoFoto { SegundosAntesPrimeraFoto = 5, SegundosAntesOtrasFotos = 4, SegundosRevision = 2, FlashDeCamara = true };

        // When the effect was on, the Foto timings and flash are copied onto AiPhoto and the mode
        // is enabled. In both cases the old effect switch ends up off.
        AiEffectRules.MoveSwitchToMode(evento);

        var ia = evento.Captura.AiPhoto;
        Assert.False(evento.Efectos.AiEffect.Enabled);
        Assert.Equal(activo, ia.Enabled);
        Assert.Equal(activo ? (5, 4, 2, true) : (3, 3, 3, false), (ia.FirstPhotoSeconds, ia.OtherPhotosSeconds, ia.ReviewSeconds, ia.CameraFlash));
    }
}
