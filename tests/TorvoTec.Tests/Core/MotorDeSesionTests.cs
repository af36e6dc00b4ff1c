/*
 * Drives MotorDeSesion, which counts down, captures, reviews, processes and prints, through two
 * fakes: Acciones records what the engine asks of camera and printer, and Reloj records each wait
 * without delaying and lets a test act or cancel during it. Tests follow the raised events and
 * recorded calls to check the order of states, retakes, cancellation, failed photos and a broken
 * printer, plus the static rules for how many photos a mode needs and when a session may be
 * cancelled.
 */
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;

namespace TorvoTec.Tests.Core;

public class MotorDeSesionTests
{
    /// <summary>La cámara y la impresora de la prueba: apunta lo que se le pide.</summary>
    private sealed class Acciones : IAccionesDeSesion
    {
        public List<int> Capturas { get; } = [];
        public List<string> Procesadas { get; } = [];
        public int Impresiones;
        public bool ImpresoraRota;
        /// <summary>
        /// Number of upcoming captures that return null, as if the camera delivered no photo.
        /// </summary>
        public int FallosPendientes;
        /// <summary>
        /// Runs on every capture before its result is chosen, so a test can change the fakes at
        /// that moment.
        /// </summary>
        public Action<int>? AlCapturar;

        public Task<string?> CapturarFotoAsync(int indice, CancellationToken ct)
        {
            Capturas.Add(indice);
            AlCapturar?.Invoke(indice);
            if (FallosPendientes > 0) { FallosPendientes--; return Task.FromResult<string?>(null); }
            // The name joins the slot index with the running capture count, so a retaken photo
            // gets a new name, e.g. slot 1 taken a second time gives "foto1-2.jpg".
            return Task.FromResult<string?>($"foto{indice}-{Capturas.Count}.jpg");
        }

        public Task ProcesarAsync(IReadOnlyList<string> fotos, CancellationToken ct)
        {
            Procesadas.AddRange(fotos);
            return Task.CompletedTask;
        }

        public Task ImprimirAsync(CancellationToken ct)
        {
            Impresiones++;
            // A broken printer returns a faulted task carrying "sin papel" instead of throwing
            // synchronously.
            return ImpresoraRota ? Task.FromException(new IOException("sin papel")) : Task.CompletedTask;
        }
    }

    /// <summary>Un reloj que no espera: apunta cada espera y deja intervenir en ella.</summary>
    private sealed class Reloj : IReloj
    {
        public List<TimeSpan> Esperas { get; } = [];
        public Action<TimeSpan>? AlEsperar;

        public Task EsperarAsync(TimeSpan cuanto, CancellationToken ct)
        {
            Esperas.Add(cuanto);
            AlEsperar?.Invoke(cuanto);
            // The token is checked after the hook, so a hook that cancels makes this very wait end
            // as cancelled.
            return ct.IsCancellationRequested ? Task.FromCanceled(ct) : Task.CompletedTask;
        }
    }

    /// <summary>
    /// 3 s before the first photo, 2 s before each later one, and 4 s of review after each.
    /// </summary>
    private static ConfiguracionCaptura Captura() => new()
    {
        Foto = { SegundosAntesPrimeraFoto = 3, SegundosAntesOtrasFotos = 2, SegundosRevision = 4 },
    };

    [Fact]
    public async Task UnaSesionCuentaDisparaRevisaProcesaEImprime()
    {
        var acciones = new Acciones();
        var reloj = new Reloj();
        var motor = new MotorDeSesion(Captura(), acciones, reloj);
        var estados = new List<EstadoSesion>();
        var cuenta = new List<int>();
        motor.EstadoCambiado += estados.Add;
        motor.CuentaAtras += cuenta.Add;

        Assert.True(await motor.EjecutarAsync(2, false, CancellationToken.None));

        // Each countdown runs down to 0: 3, 2, 1, 0 for the first photo and 2, 1, 0 for the
        // second.
        Assert.Equal([3, 2, 1, 0, 2, 1, 0], cuenta);
        // Each photo goes through countdown, capture and review; processing and sharing come once
        // at the end.
        Assert.Equal([EstadoSesion.CuentaAtras, EstadoSesion.Capturando, EstadoSesion.Revisando,
            EstadoSesion.CuentaAtras, EstadoSesion.Capturando, EstadoSesion.Revisando,
            EstadoSesion.Procesando, EstadoSesion.Compartiendo], estados);
        // One 4-second review wait per photo.
        Assert.Equal(2, reloj.Esperas.Count(e => e == TimeSpan.FromSeconds(4)));
        Assert.Equal(["foto1-1.jpg", "foto2-2.jpg"], acciones.Procesadas);
        Assert.Equal(1, acciones.Impresiones);
    }

    [Fact]
    public async Task RehacerEnLaRevisionDescartaLaFotoYLaRepite()
    {
        var acciones = new Acciones();
        var reloj = new Reloj();
        var motor = new MotorDeSesion(Captura(), acciones, reloj);
        var descartadas = new List<int>();
        motor.FotoDescartada += descartadas.Add;
        var pedido = false;
        // Rehacer is called during the first review wait, which belongs to photo 1, and only once.
        reloj.AlEsperar = cuanto =>
        {
            if (cuanto == TimeSpan.FromSeconds(4) && !pedido) { pedido = true; motor.Rehacer(); }
        };

        Assert.True(await motor.EjecutarAsync(2, false, CancellationToken.None));

        Assert.Equal([1], descartadas);
        // Slot 1 is captured twice and slot 2 once; the kept names carry capture counts 2 and 3.
        Assert.Equal([1, 1, 2], acciones.Capturas);
        Assert.Equal(["foto1-2.jpg", "foto2-3.jpg"], acciones.Procesadas);
    }

    [Fact]
    public async Task CancelarAMitadDeLaSesionNoProcesaNiImprime()
    {
        var acciones = new Acciones();
        var reloj = new Reloj();
        using var cancelar = new CancellationTokenSource();
        var motor = new MotorDeSesion(Captura(), acciones, reloj);
        // After the first capture the clock hook is replaced with one that cancels, so the next
        // wait, the first photo's review, ends cancelled.
        acciones.AlCapturar = _ => reloj.AlEsperar = _ => cancelar.Cancel();

        // A cancelled session returns false.
        Assert.False(await motor.EjecutarAsync(3, false, cancelar.Token));

        Assert.Equal(EstadoSesion.Cancelada, motor.Estado);
        Assert.Equal([1], acciones.Capturas);
        Assert.Empty(acciones.Procesadas);
        Assert.Equal(0, acciones.Impresiones);
    }

    [Theory]
    [InlineData(true, true, 2)]   // la foto fallida se reintenta
    [InlineData(false, false, 1)] // sin reintento la sesión se cancela
    public async Task UnaFotoQueNoLlegaSeReintentaOCancela(bool reintentar, bool termina, int capturas)
    {
        // The first capture returns null.
        var acciones = new Acciones { FallosPendientes = 1 };
        // The callback gets the number of failures so far and allows a retry only for the first
        // one, and only when reintentar is set.
        var motor = new MotorDeSesion(Captura(), acciones, new Reloj())
        {
            AlFallarLaFoto = (_, fallos) => Task.FromResult(reintentar && fallos == 1),
        };
        var avisos = new List<string>();
        motor.Aviso += avisos.Add;

        Assert.Equal(termina, await motor.EjecutarAsync(1, false, CancellationToken.None));
        // The notice names the slot that failed, here slot 1.
        Assert.Equal(TextosDelNucleo.T("Nuc_Sesion_NoFoto", 1), avisos[0]);
        Assert.Equal(capturas, acciones.Capturas.Count);
        Assert.Equal(termina ? EstadoSesion.Compartiendo : EstadoSesion.Cancelada, motor.Estado);
    }

    [Fact]
    public async Task SiLaImpresoraFallaSeAvisaYLaSesionTermina()
    {
        var motor = new MotorDeSesion(Captura(), new Acciones { ImpresoraRota = true }, new Reloj());
        var avisos = new List<string>();
        motor.Aviso += avisos.Add;

        // A print failure does not fail the session: it still returns true, and the exception
        // message reaches a single notice.
        Assert.True(await motor.EjecutarAsync(1, false, CancellationToken.None));
        Assert.Equal(TextosDelNucleo.T("Nuc_Sesion_NoImprime", "sin papel"), Assert.Single(avisos));
        Assert.Contains("sin papel", avisos[0]);
    }

    [Theory]
    [InlineData(ModoCaptura.Foto, 3, 3)]
    [InlineData(ModoCaptura.Foto, 0, 4)]   // sin huecos de foto, las del GIF
    [InlineData(ModoCaptura.Gif, 3, 4)]
    [InlineData(ModoCaptura.Video, 3, 1)]
    [InlineData(ModoCaptura.AiPhoto, 3, 1)]
    [InlineData(ModoCaptura.Sticker, 3, 1)]
    public void FotosNecesariasSegunModoYPlantilla(ModoCaptura modo, int huecos, int esperadas)
    {
        var plantilla = new Plantilla();
        // Photo layers numbered 1 to huecos.
        for (var i = 1; i <= huecos; i++) plantilla.Capas.Add(new CapaFoto { Indice = i });

        // A Foto template with slots needs one photo per slot; with none, or in Gif mode, the GIF
        // count from the default ConfiguracionCaptura is used (4 here); Video, AiPhoto and Sticker
        // need one.
        Assert.Equal(esperadas, MotorDeSesion.FotosNecesarias(plantilla, new ConfiguracionCaptura(), modo));
    }

    /// <summary>
    /// In review, cancelling is allowed even with an AI effect.
    /// </summary>
    [Theory]
    [InlineData(EstadoSesion.Capturando, false, false, false)] // una foto a medio disparar no se corta
    [InlineData(EstadoSesion.Capturando, true, false, true)]   // una grabación sí
    [InlineData(EstadoSesion.Procesando, false, true, false)]  // lo que ya se pagó a la IA sigue
    [InlineData(EstadoSesion.Revisando, false, true, true)]
    public void CuandoSePuedeCancelar(EstadoSesion estado, bool grabando, bool ia, bool puede)
        => Assert.Equal(puede, SessionCancelRules.CanCancel(estado, grabando, ia));
}
