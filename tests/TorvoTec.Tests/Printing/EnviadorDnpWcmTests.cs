/*
 * Tests EnviadorDnpWcm through three seams: a port probe answering puertoAbierto, a factory that
 * makes SftpEnMemoria sessions and records them in _abiertas, and a clock fixed at Marca. Each
 * test sends or probes, then reads back the sessions it opened. It checks uploaded names and
 * bytes, leftover temporaries, whether a session was disposed, and the ResultadoDeEnvio or
 * ResultadoDePrueba with its TextosDelNucleo message. Failures are staged by making the fake throw
 * on connect or on a chosen upload.
 */
using Renci.SshNet.Common;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;

namespace TorvoTec.Tests.Printing;

public sealed class EnviadorDnpWcmTests : IDisposable
{
    /// <summary>
    /// This is the fixed time the clock returns; it becomes the 17-digit stamp in file names and is
    /// passed to the stamp callback.
    /// </summary>
    private static readonly DateTimeOffset Marca = new(2026, 1, 2, 3, 4, 5, 6, TimeSpan.Zero);
    private const string Carpeta = "prints/s4x6/QW410/";
    private readonly string _foto = Path.Combine(Path.GetTempPath(), $"torvotec_wcm_{Guid.NewGuid():N}.png");
    private readonly List<SftpEnMemoria> _abiertas = [];

    /// <summary>
    /// Writes the 8-byte PNG signature plus three bytes, enough for the enviador to take the file
    /// as a PNG.
    /// </summary>
    public EnviadorDnpWcmTests() => File.WriteAllBytes(_foto, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3]);

    public void Dispose() => File.Delete(_foto);

    private static AjustesDnpWcm Ajustes() => new() { Servidor = "wcm.local", Usuario = "dnpwcm", Modelo = "QW410", Formato = "4x6" };

    /// <summary>El enviador con sesiones en memoria; <paramref name="preparar"/> ajusta cada una al abrirla.</summary>
    private EnviadorDnpWcm Enviador(Action<SftpEnMemoria>? preparar = null, bool reutilizar = false, bool puertoAbierto = true)
        => new((_, _, _, _) => Task.FromResult(puertoAbierto), (_, _) =>
        {
            // preparar runs before the session is handed over, so faults set there are in place
            // for the first Conectar or Subir.
            var sesion = new SftpEnMemoria();
            preparar?.Invoke(sesion);
            _abiertas.Add(sesion);
            return sesion;
        }, () => Marca, reutilizar);

    [Fact]
    public void SubeCadaCopiaConSuNombreALaCarpetaDelPapelYElModelo()
    {
        List<int> subidas = [];
        string? sello = null;

        // Three copies are sent with none sent yet; subidas receives each copy number and sello
        // receives the stamp.
        var resultado = Enviador().Enviar(_foto, Ajustes(), "clave", 3, 0, subidas.Add, default, s => sello = s);

        Assert.Equal(new ResultadoDeEnvio(true, 3), resultado);
        Assert.Equal("20260102030405006", sello);
        Assert.Equal([1, 2, 3], subidas);
        var sesion = Assert.Single(_abiertas);
        // Copy n goes to foto_{stamp}_0n.png under Carpeta, so copy 2 ends in _02.png, and the
        // first file holds the photo's exact bytes.
        Assert.Equal(new[] { 1, 2, 3 }.Select(n => $"{Carpeta}foto_20260102030405006_0{n}.png"), sesion.Ficheros.Keys.Order());
        Assert.Equal(File.ReadAllBytes(_foto), sesion.Ficheros.Values.First());
        Assert.False(sesion.EstaConectada);
    }

    [Fact]
    public void SeReanudaDesdeLaCopiaQueFaltabaYSeCancelaEntreCopias()
    {
        var reanudado = Enviador().Enviar(_foto, Ajustes(), "clave", 3, copiasYaEnviadas: 1);
        Assert.Equal(new ResultadoDeEnvio(true, 3), reanudado);
        Assert.Equal(["_02", "_03"], _abiertas[0].Ficheros.Keys.Order().Select(n => n[^7..^4]));

        using var cancelacion = new CancellationTokenSource();
        // The progress callback cancels after copy 1, so the send stops before copy 2 with 1 sheet
        // and the cancel text.
        var cancelado = Enviador().Enviar(_foto, Ajustes(), "clave", 3, 0, _ => cancelacion.Cancel(), cancelacion.Token);
        Assert.Equal(new ResultadoDeEnvio(false, 1, TextosDelNucleo.T("NImp_EnvioCancelado")), cancelado);
        Assert.Single(_abiertas[1].Ficheros);
    }

    [Theory]
    [InlineData("lectura", 1, "NImp_NoSeLeeFoto")]
    [InlineData("carpeta", 0, "NImp_SinCarpetaModelo")]
    [InlineData("permiso", 0, "NImp_SinPermiso")]
    [InlineData("contrasena", 0, "NImp_Rechazado")]
    public void UnFalloAMitadDejaLasCopiasSubidasSinTemporalesYDiceElMotivo(string fallo, int subidas, string clave)
    {
        var resultado = Enviador(s =>
        {
            // Counting starts at 1, so subidas + 1 makes the first upload after the expected good
            // ones throw. For lectura, copy 1 lands and copy 2 fails.
            s.FallarEnSubida = subidas + 1;
            s.AlSubir = fallo switch
            {
                "lectura" => new IOException("en uso"),
                "carpeta" => new SftpPathNotFoundException(),
                _ => new SftpPermissionDeniedException(),
            };
            // Conectar then throws before any upload, so AlSubir is never reached.
            if (fallo == "contrasena") s.AlConectar = new SshAuthenticationException();
        }).Enviar(_foto, Ajustes(), "clave", 2);

        Assert.False(resultado.Correcto);
        Assert.Equal(subidas, resultado.Hojas);
        // The message carries the IOException text for a read failure, and otherwise the folder
        // without its trailing slash.
        Assert.Equal(TextosDelNucleo.T(clave, fallo == "lectura" ? "en uso" : Carpeta.TrimEnd('/')), resultado.Error);
        Assert.DoesNotContain(_abiertas[0].Ficheros.Keys, n => n.EndsWith(".tmp"));
        Assert.Equal(subidas, _abiertas[0].Ficheros.Count);
    }

    [Theory]
    [InlineData("servidor", "NImp_FaltaDireccion")]
    [InlineData("modelo", "NImp_ModeloInvalido")]
    [InlineData("contrasena", "NImp_ContrasenaAusente")]
    [InlineData("fichero", "NImp_SoloPngJpeg")]
    public void LoQueNoSirveSeRechazaSinConectar(string falta, string clave)
    {
        var ajustes = Ajustes();
        if (falta == "servidor") ajustes.Servidor = " ";
        if (falta == "modelo") ajustes.Modelo = "QW 410";
        if (falta == "fichero") File.WriteAllText(_foto, "GIF89a");

        // Each case breaks one input: a blank server, a model with a space, GIF bytes in the
        // photo, or an empty password.
        var resultado = Enviador().Enviar(_foto, ajustes, falta == "contrasena" ? "" : "clave");

        Assert.Equal(new ResultadoDeEnvio(false, 0, TextosDelNucleo.T(clave)), resultado);
        Assert.Empty(_abiertas);
    }

    [Fact]
    public void LaSesionGuardadaQueSeCortoSeCambiaPorOtraSinPerderLaCopia()
    {
        var enviador = Enviador(reutilizar: true);
        Assert.True(enviador.Enviar(_foto, Ajustes(), "clave").Correcto);
        Assert.True(enviador.Enviar(_foto, Ajustes(), "clave").Correcto);
        Assert.Single(_abiertas);

        // The next upload on the kept session throws a connection error.
        _abiertas[0].FallarEnSubida = _abiertas[0].Subidas + 1;
        _abiertas[0].AlSubir = new SshConnectionException("cortada");
        var resultado = enviador.Enviar(_foto, Ajustes(), "clave");

        // The enviador opens a new session and resends that copy: the result is success with 1
        // sheet, the old session is disposed and the new one holds the file.
        Assert.Equal(new ResultadoDeEnvio(true, 1), resultado);
        Assert.Equal(2, _abiertas.Count);
        Assert.False(_abiertas[0].EstaConectada);
        Assert.Single(_abiertas[1].Ficheros);
    }

    [Theory]
    [InlineData("bien", true)]
    [InlineData("sin puerto", false)]
    [InlineData("sin carpeta del papel", false)]
    [InlineData("contrasena", false)]
    public async Task LaPruebaMiraPuertoSesionYCarpetaDeCadaPapel(string caso, bool correcto)
    {
        var ajustes = Ajustes();
        // This adds a second loaded paper whose folder, prints/s2x6/QW410, is not in the fake's
        // default Carpetas, so each case decides whether to add it.
        ajustes.FormatosCargados = ["2x6"];
        var enviador = Enviador(s =>
        {
            if (caso != "sin carpeta del papel") s.Carpetas.Add("prints/s2x6/QW410");
            if (caso == "contrasena") s.AlConectar = new SshAuthenticationException();
        }, puertoAbierto: caso != "sin puerto");

        var prueba = await enviador.ProbarAsync(ajustes, "clave");

        string esperado = caso switch
        {
            "bien" => TextosDelNucleo.T("NImp_Conectado", "prints/s4x6/QW410, prints/s2x6/QW410"),
            "sin puerto" => TextosDelNucleo.T("NImp_SinRespuesta", "wcm.local", 22),
            "sin carpeta del papel" => TextosDelNucleo.T("NImp_SinCarpetaModelo", "prints/s2x6/QW410"),
            _ => TextosDelNucleo.T("NImp_Rechazado"),
        };
        // The third field is true only when the login was refused, and the fingerprint is given
        // only on success.
        Assert.Equal(new ResultadoDePrueba(correcto, esperado, caso == "contrasena", correcto ? SftpEnMemoria.Huella : null), prueba);
    }

    [Fact]
    public void AntesDeImprimirSeComprueba()
    {
        Assert.Null(Enviador().ComprobarConexion(Ajustes(), "clave"));

        var sinConexion = Enviador(s => s.AlConectar = new SshConnectionException()).ComprobarConexion(Ajustes(), "clave");
        Assert.Equal(new ResultadoDeEnvio(false, 0, TextosDelNucleo.T("NImp_NoConecta", "wcm.local", 22)), sinConexion);
    }

    /// <summary>Un WCM en memoria detrás de la costura <see cref="ISesionSftp"/>.</summary>
    private sealed class SftpEnMemoria : ISesionSftp
    {
        public const string Huella = "SHA256:prueba";
        public readonly Dictionary<string, byte[]> Ficheros = [];
        public readonly HashSet<string> Carpetas = ["prints", "prints/s4x6/QW410"];
        public Exception? AlConectar, AlSubir;
        /// <summary>
        /// Subidas counts every attempt, including the failing one; a FallarEnSubida of 0 never
        /// matches because the first attempt is 1.
        /// </summary>
        public int Subidas, FallarEnSubida;

        public bool EstaConectada { get; private set; }
        public string? HuellaVista => EstaConectada ? Huella : null;

        public void Conectar() => EstaConectada = AlConectar is null ? true : throw AlConectar;
        public bool Existe(string ruta) => Carpetas.Contains(ruta) || Ficheros.ContainsKey(ruta);

        public void Subir(Stream contenido, string ruta)
        {
            if (++Subidas == FallarEnSubida) throw AlSubir!;
            using var copia = new MemoryStream();
            contenido.CopyTo(copia);
            Ficheros[ruta] = copia.ToArray();
        }

        public void Renombrar(string origen, string destino)
        {
            Ficheros[destino] = Ficheros[origen];
            Ficheros.Remove(origen);
        }

        public void Borrar(string ruta) => Ficheros.Remove(ruta);
        public void Dispose() => EstaConectada = false;
    }
}
