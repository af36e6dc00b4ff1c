/*
 * Sets up the shared fixture for the local-network tests: a temporary folder with one event and
 * its key file, a local-network server built over them, and a test booth that records remote
 * orders. Tests usually call ArrancarAsync, which builds the fixture and asserts the server
 * started. Sesion then writes a printed photo, an optional clip and a session record for that
 * event. The server finds events through a lambda that reads EventoEnRed each time it runs, so a
 * test can replace that property to change what the server sees. DisposeAsync disposes the client,
 * then the server, then deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using TorvoTec.Core.Sesiones;
using TorvoTec.RedLocal;
using AjustesDeRed = TorvoTec.Core.Modelo.RedLocal;
using TorvoTec.Storage;

namespace TorvoTec.Tests.RedLocal;

/// <summary>La cabina vista desde el mando: un estado fijo y las órdenes que le llegan.</summary>
internal sealed class CabinaDePrueba : IControlRemotoDeCabina
{
    /// <summary>
    /// Fixed state returned by every status request, and settable by tests. The mode list offers
    /// only photo and GIF, and the remote-control test expects a video order to be refused for that
    /// reason.
    /// </summary>
    public EstadoDeCabinaRemoto Estado { get; set; } =
        new("boda", "Boda de Ana", EtapaDeCabina.Inicio, true, false, false, ["Foto", "Gif"]);

    /// <summary>
    /// Every order passed to EjecutarAsync, in arrival order. Tests compare it to see which orders
    /// reached the booth.
    /// </summary>
    public List<OrdenRemota> Recibidas { get; } = [];

    public Task<EstadoDeCabinaRemoto> EstadoAsync() => Task.FromResult(Estado);

    /// <summary>
    /// Records the order and always reports success, so any refusal a test sees comes from the
    /// server or the bridge, not from this booth.
    /// </summary>
    public Task<ResultadoDeOrdenRemota> EjecutarAsync(OrdenRemota orden)
    {
        Recibidas.Add(orden);
        return Task.FromResult(ResultadoDeOrdenRemota.Exito);
    }
}

/// <summary>
/// Un evento en una carpeta temporal y el servidor de la red local escuchando en el bucle
/// local, en un puerto libre, con la clave guardada en esa misma carpeta.
/// </summary>
internal sealed class Montaje : IAsyncDisposable
{
    public const string Evento = "boda";

    /// <summary>
    /// Created once per instance with a unique name under the temp path. The key file and the event
    /// folder both live inside it, so deleting it removes both.
    /// </summary>
    public string Carpeta { get; } = Directory.CreateTempSubdirectory("redlocal-").FullName;
    public string RutaDeLaClave => Path.Combine(Carpeta, "clave");
    public string CarpetaDelEvento => Path.Combine(Carpeta, Evento);
    /// <summary>
    /// Built fresh from the event folder on each access.
    /// </summary>
    public EstructuraDeCarpetas Carpetas => new(CarpetaDelEvento);
    public EventoEnRed EventoEnRed { get; set; }
    public PuenteDeControlRemoto Puente { get; } = new();
    public AlmacenDeClaveLocal Almacen { get; }
    public ServidorDeRedLocal Servidor { get; }
    public HttpClient Http { get; } = new();
    /// <summary>
    /// Picked at construction and used by Ajustes whenever no port is passed.
    /// </summary>
    public int Puerto { get; } = PuertoLibre();

    public Montaje(IReadOnlyList<IPAddress>? direcciones = null)
    {
        EventoEnRed = new EventoEnRed("Boda de Ana", CarpetaDelEvento);
        // The key lives at RutaDeLaClave, so a second store opened on the same path reads a
        // regenerated key.
        Almacen = new AlmacenDeClaveLocal(_ => { }, RutaDeLaClave);
        // Only the fixture's event id resolves, to the current EventoEnRed; any other id gives
        // null. The address provider returns the given list, or IPv4 loopback alone when none is
        // passed.
        Servidor = new ServidorDeRedLocal(
            ev => ev == Evento ? EventoEnRed : null, Puente, Almacen,
            () => direcciones ?? [IPAddress.Loopback], _ => { });
    }

    /// <summary>
    /// Turns on the network, the event gallery and the remote control. Passing a port lets a test
    /// aim the server at one that is already taken.
    /// </summary>
    public AjustesDeRed Ajustes(int? puerto = null) => new()
    {
        Habilitada = true,
        Puerto = puerto ?? Puerto,
        GaleriaDelEvento = true,
        ControlRemoto = true,
    };

    public static async Task<Montaje> ArrancarAsync(IReadOnlyList<IPAddress>? direcciones = null)
    {
        var montaje = new Montaje(direcciones);
        var arranque = await montaje.Servidor.ArrancarAsync(montaje.Ajustes());
        // Fails the test with the server's own reason text when it did not start.
        Assert.True(arranque.Arrancado, arranque.Motivo);
        return montaje;
    }

    /// <summary>Una sesión del evento con su pegatina impresa y, si se pide, un clip de 100 bytes.</summary>
    public (byte[] Foto, byte[]? Clip) Sesion(string id, string? clip = null)
    {
        var carpetas = Carpetas;
        Directory.CreateDirectory(carpetas.Prints);
        // 64 bytes derived from the id length, enough for tests to compare what the server returns
        // byte for byte.
        var foto = Enumerable.Range(0, 64).Select(i => (byte)(i ^ id.Length)).ToArray();
        File.WriteAllBytes(carpetas.RutaImpresion1x(id), foto);

        byte[]? bytesDelClip = null;
        if (clip is not null)
        {
            Directory.CreateDirectory(carpetas.Videos);
            bytesDelClip = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(carpetas.Videos, clip), bytesDelClip);
        }

        // The clip path is stored relative to the event folder, under Videos, matching where the
        // clip was just written.
        new RepositorioDeSesiones(CarpetaDelEvento).Guardar(new Sesion
        {
            Id = id,
            IdEvento = Evento,
            RutaAnimacion = clip is null ? null : Path.Combine("Videos", clip),
        });
        return (foto, bytesDelClip);
    }

    /// <summary>
    /// Binding to port 0 makes the OS assign a free port, which is read back and then released for
    /// the server to use.
    /// </summary>
    public static int PuertoLibre()
    {
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        var puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Servidor.DisposeAsync();
        // Cleanup ignores IOException so a folder still in use does not fail the test.
        try { Directory.Delete(Carpeta, true); } catch (IOException) { }
    }
}
