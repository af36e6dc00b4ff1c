using System.IO.Pipes;
using TorvoTec.Camera;
using TorvoTec.Tests.Imaging;

namespace TorvoTec.Tests.Camera;

/// <summary>
/// La fachada de cámara contra un proceso de cámara de prueba: un guion que se pone donde la
/// fachada busca el proceso, apunta sus argumentos y espera; la otra punta de la tubería la
/// lleva la prueba con el mismo Protocolo.
/// </summary>
public class ServicioDeCamaraTests
{
    /// <summary>
    /// Path where the service is expected to start the camera host: a "camara" folder under the
    /// test output directory, with ".exe" only on Windows.
    /// </summary>
    private static readonly string Anfitrion = Path.Combine(AppContext.BaseDirectory, "camara",
        OperatingSystem.IsWindows() ? "TorvoTec.CameraHost.exe" : "TorvoTec.CameraHost");

    /// <summary>
    /// Deletes leftover markers so a previous test's ".args" or ".fin" can't satisfy Argumentos or
    /// stop the new script early. The script is written to a ".nuevo" file and made executable for
    /// the owner, and only then moved over the host path, so it is complete and executable before
    /// it takes the host's name.
    /// </summary>
    private static void PonerAnfitrion(string guion)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Anfitrion)!);
        File.Delete(Anfitrion + ".args");
        File.Delete(Anfitrion + ".fin");
        File.WriteAllText(Anfitrion + ".nuevo", "#!/bin/sh\n" + guion + "\n");
        File.SetUnixFileMode(Anfitrion + ".nuevo", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.Move(Anfitrion + ".nuevo", Anfitrion, overwrite: true);
    }

    private static async Task<string[]> Argumentos()
    {
        // Checks up to 200 times with a 50 ms pause after each miss, about 10 seconds in all. It
        // waits for exactly four lines, because the file can exist before printf has written every
        // argument.
        for (var i = 0; i < 200; i++, await Task.Delay(50))
            if (File.Exists(Anfitrion + ".args") && File.ReadAllLines(Anfitrion + ".args") is { Length: 4 } lineas)
                return lineas;
        throw new TimeoutException("El proceso de cámara no llegó a arrancar.");
    }

    [Fact]
    public async Task LaFachadaHablaConElProcesoDeCamaraPorLaTuberia()
    {
        // printf writes each argument on its own line into "$0.args" ($0 is the script's own
        // path); the loop then keeps the fake host alive until the test creates ".fin".
        PonerAnfitrion("printf '%s\\n' \"$@\" > \"$0.args\"\nwhile [ ! -e \"$0.fin\" ]; do sleep 0.05; done");
        using var carpeta = new Carpeta();
        var servicio = new ServicioDeCamara(carpeta.Ruta);
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the service's event handler; TrySetResult ignores every event after the first.
        var primerEstado = new TaskCompletionSource<EstadoDeCamara>(TaskCreationOptions.RunContinuationsAsynchronously);
        var fotograma = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var disparos = 0;
        var fallos = new List<string>();
        servicio.EstadoCambiado += e => primerEstado.TrySetResult(e);
        servicio.FotogramaRecibido += f => fotograma.TrySetResult(f);
        servicio.Disparado += () => disparos++;
        servicio.FalloAlDisparar += fallos.Add;

        var arranque = servicio.IniciarAsync();
        var argumentos = await Argumentos();
        // The pipe name is chosen by the service, so it is read back from the second argument and
        // only the flag order and capture folder are checked.
        Assert.Equal(["--tuberia", argumentos[1], "--capturas", carpeta.Ruta], argumentos);
        await using var tuberia = new NamedPipeClientStream(".", argumentos[1], PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await tuberia.ConnectAsync(10_000);
        // The start task is awaited only after the test has connected its end of the pipe.
        await arranque;

        await Protocolo.EnviarJsonAsync(tuberia, TipoDeMensaje.Estado,
            new EstadoDeCamara { Conectada = true, Fabricante = "Canon", Nombre = "EOS 2000D", Id = "123" });
        await Protocolo.EnviarAsync(tuberia, TipoDeMensaje.Fotograma, new byte[] { 0xFF, 0xD8, 1, 2 });
        Assert.Equal("EOS 2000D", (await primerEstado.Task.WaitAsync(TimeSpan.FromSeconds(10))).Nombre);
        Assert.Equal([0xFF, 0xD8, 1, 2], await fotograma.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Once a state with Conectada = true has arrived, the service reports itself connected.
        Assert.True(servicio.Conectado);

        // El proceso de cámara: contesta a cada orden como lo haría el de verdad.
        var anfitrion = Task.Run(async () =>
        {
            var ordenes = new List<ComandoDeCamara>();
            // LeerAsync returning null ends the loop, so this task also finishes if the pipe
            // closes without a "salir".
            while (await Protocolo.LeerAsync(tuberia) is { } mensaje)
            {
                var orden = mensaje.ComoJson<ComandoDeCamara>()!;
                ordenes.Add(orden);
                // Creating ".fin" ends the shell script's wait loop, so the fake process exits
                // once the service asks it to quit.
                if (orden.Accion == ComandoDeCamara.Salir) { File.Create(Anfitrion + ".fin").Dispose(); break; }
                if (orden.Accion != ComandoDeCamara.Capturar) continue;
                // A target ending in "mala.jpg" gets a FotoTomada with an empty path and an error
                // text, which the test expects to become a null result and a FalloAlDisparar
                // event.
                if (orden.Valor!.EndsWith("mala.jpg"))
                {
                    await Protocolo.EnviarJsonAsync(tuberia, TipoDeMensaje.FotoTomada, new FotoTomada("", "Tarjeta llena", orden.Valor));
                    continue;
                }
                // Before the real answer the host reports a photo for another target and then
                // sends Disparado; the test expects the service to skip the unrelated FotoTomada
                // and accept the next one even though its target is the request upper-cased.
                await Protocolo.EnviarJsonAsync(tuberia, TipoDeMensaje.FotoTomada, new FotoTomada("/otra.jpg", null, "/otro/disparo.jpg"));
                await Protocolo.EnviarAsync(tuberia, TipoDeMensaje.Disparado, Array.Empty<byte>());
                await Protocolo.EnviarJsonAsync(tuberia, TipoDeMensaje.FotoTomada,
                    new FotoTomada("/tmp/ascii/1.jpg", null, orden.Valor.ToUpperInvariant()));
            }
            return ordenes;
        });

        // The result is the path the host reports, not the requested file name.
        Assert.Equal("/tmp/ascii/1.jpg", await servicio.CapturarAsync(carpeta["fotó 1.jpg"]));
        Assert.Null(await servicio.CapturarAsync(carpeta["mala.jpg"]));
        await servicio.AjustarAsync(ComandoDeCamara.PropIso, "800");
        // Disposing sends the "salir" order that ends the fake host's loop.
        await servicio.DisposeAsync();

        var ordenes = await anfitrion.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["capturar", "capturar", "ajustar", "salir"], ordenes.Select(o => o.Accion));
        Assert.Equal(("iso", "800"), (ordenes[2].Propiedad, ordenes[2].Valor));
        // Only the successful capture sent Disparado, and only the "mala.jpg" capture raised a
        // failure.
        Assert.Equal(1, disparos);
        Assert.Equal(["Tarjeta llena"], fallos);
    }

    [Fact]
    public async Task UnProcesoDeCamaraQueMuereAlArrancarDejaSinCamaraYDicePorQue()
    {
        // This script fails at once with a message on stderr and exit code 1, never writing
        // ".args" or opening the pipe.
        PonerAnfitrion("echo 'You must install .NET to run this application.' >&2\nexit 1");
        using var carpeta = new Carpeta();
        var servicio = new ServicioDeCamara(carpeta.Ruta);
        var estados = new List<EstadoDeCamara>();
        servicio.EstadoCambiado += estados.Add;

        await servicio.IniciarAsync();
        await servicio.DisposeAsync();

        var estado = Assert.Single(estados);
        Assert.False(estado.Conectada);
        // The test expects the service to replace that stderr text with its own explanation naming
        // the required .NET runtime.
        Assert.Contains("runtime de .NET 10 de 32 bits", estado.Mensaje);
        Assert.False(servicio.Conectado);
    }

    [Fact]
    public async Task CancelarElArranqueNoLoTomaPorUnProcesoCaido()
    {
        PonerAnfitrion("printf '%s\\n' \"$@\" > \"$0.args\"\nwhile [ ! -e \"$0.fin\" ]; do sleep 0.05; done");
        using var carpeta = new Carpeta();
        var servicio = new ServicioDeCamara(carpeta.Ruta);
        var estados = new List<EstadoDeCamara>();
        servicio.EstadoCambiado += estados.Add;
        using var cancelar = new CancellationTokenSource();

        // Cancellation is requested once the host has started and written its arguments, while the
        // service is still in its start-up.
        var arranque = servicio.IniciarAsync(cancelar.Token);
        await Argumentos();
        cancelar.Cancel();
        // The start task completes without throwing, and no EstadoCambiado is raised, unlike when
        // the host dies on its own.
        await arranque;
        // The script is still running, so ".fin" is created to let it exit.
        File.Create(Anfitrion + ".fin").Dispose();
        await servicio.DisposeAsync();

        Assert.Empty(estados);
    }
}
