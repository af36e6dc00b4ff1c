using System.Net;
using Microsoft.AspNetCore.Builder;
using TorvoTec.Cuenta;
using TorvoTec.Stubs.Backend;

namespace TorvoTec.Tests.Cuenta;

/// <summary>El stand-in del servidor de cuentas en un puerto libre de 127.0.0.1, para las pruebas de una clase.</summary>
public sealed class ServidorDePrueba : IAsyncLifetime
{
    private WebApplication? app;

    public AlmacenDeCuentas Almacen { get; } = new();

    public Uri Direccion { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port. The real address can only be read from Urls after
        // StartAsync.
        app = ServidorDeCuenta.Crear(["--urls", "http://127.0.0.1:0"], Almacen);
        await app.StartAsync();
        // The trailing slash makes relative paths such as "snap/login" append, instead of
        // replacing the last segment.
        Direccion = new Uri(app.Urls.First() + "/");
    }

    /// <summary>
    /// This assumes InitializeAsync ran, otherwise app is null.
    /// </summary>
    public async Task DisposeAsync() => await app!.DisposeAsync();
}

/// <summary>Cuentas con su carpeta de datos temporal, que se borra al acabar la prueba.</summary>
public abstract class PruebasDeCuenta : IDisposable
{
    protected const string Clave = "secreto1";
    private readonly List<string> carpetas = [];

    /// <summary>
    /// Every folder handed out is recorded so that Dispose removes them all.
    /// </summary>
    protected string Carpeta()
    {
        string carpeta = Directory.CreateTempSubdirectory("torvotec-cuenta-").FullName;
        carpetas.Add(carpeta);
        return carpeta;
    }

    /// <summary>
    /// The server store is shared by all tests in a class, so each account needs an unused e-mail.
    /// </summary>
    protected static string CorreoNuevo() => $"p{Guid.NewGuid():N}@ejemplo.es";

    /// <summary>
    /// Retries wait for nothing, so retry paths do not slow the tests.
    /// </summary>
    protected static ServicioDeCuenta Crear(Uri servidor, string carpeta, HttpMessageHandler? manejador = null,
        Func<DateTimeOffset>? reloj = null, Func<bool>? hayRed = null)
        => new(new OpcionesDeCuenta
        {
            CarpetaDeDatos = carpeta,
            DireccionDelServidor = servidor,
            ManejadorHttp = manejador ?? new SinCloudflare(),
            Reloj = reloj,
            HayRed = hayRed,
            EsperaDeLosReintentos = (_, _) => Task.CompletedTask,
        });

    /// <summary>Una cuenta nueva dada de alta por la propia fachada, con la sesión iniciada.</summary>
    protected static async Task<(ServicioDeCuenta Cuenta, string Correo)> ConSesionAsync(
        Uri servidor, string carpeta, bool recordar = false)
    {
        ServicioDeCuenta cuenta = Crear(servidor, carpeta);
        string correo = CorreoNuevo();
        // Registration must succeed before login, or every test built on this helper fails here.
        Assert.True((await cuenta.RegistrarAsync("Ana", "Ruiz", correo, "600000000", Clave)).Exito);
        ResultadoDeCuenta<SesionDeCuenta> sesion = await cuenta.IniciarSesionAsync(correo, Clave, recordar);
        Assert.True(sesion.Exito, sesion.Motivo);
        return (cuenta, correo);
    }

    public void Dispose()
    {
        foreach (string carpeta in carpetas)
        {
            // A file still held open must not fail the test, so an IOException is ignored.
            try { Directory.Delete(carpeta, recursive: true); }
            catch (IOException) { }
        }
    }
}

/// <summary>Contesta la consulta de país de Cloudflare (España) y deja pasar lo demás.</summary>
internal sealed class SinCloudflare() : DelegatingHandler(new SocketsHttpHandler())
{
    /// <summary>
    /// Only the host is checked. Its answer always reports ES, which fixes the currency the plan
    /// tests expect.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage peticion, CancellationToken cancelacion)
        => peticion.RequestUri!.Host == "www.cloudflare.com"
            ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("ip=127.0.0.1\nloc=ES\n") })
            : base.SendAsync(peticion, cancelacion);
}

/// <summary>Un servidor de mentira dentro del proceso: contesta con la función y cuenta las peticiones.</summary>
internal sealed class ManejadorFalso(Func<HttpRequestMessage, HttpResponseMessage> responder) : HttpMessageHandler
{
    public int Peticiones;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage peticion, CancellationToken cancelacion)
    {
        // Interlocked keeps the count exact if requests overlap.
        Interlocked.Increment(ref Peticiones);
        return Task.FromResult(responder(peticion));
    }
}
