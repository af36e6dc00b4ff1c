using System.Reflection;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using Velopack;

namespace TorvoTec.App;

/// <summary>
/// Las versiones nuevas, con Velopack: se buscan en los servidores de <see cref="UpdateOrigins"/> (primero el
/// que responde), se descargan y quedan puestas para el próximo arranque, que las aplica.
/// </summary>
public static class Actualizaciones
{
    /// <summary>
    /// AlDia means no origin offered anything newer. Descargada covers both a download made now and
    /// one already waiting for a restart.
    /// </summary>
    public enum ResultadoDeLaBusqueda { AlDia, Descargada, NoInstalada, SinConexion, Error }

    private static readonly HttpClient Cliente = new();
    /// <summary>
    /// Only one search runs at a time, so the startup search and one asked for later never download
    /// together.
    /// </summary>
    private static readonly SemaphoreSlim UnaALaVez = new(1, 1);

    /// <summary>El canal de esta versión: el de pruebas si lleva sufijo.</summary>
    private static string Canal => UpdateOrigins.ChannelFor(
        typeof(Actualizaciones).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "");

    /// <summary>Al arrancar: busca sin esperar y apunta lo que pasó en el registro.</summary>
    public static void BuscarEnSegundoPlano() => _ = Task.Run(async () =>
    {
        var (resultado, version) = await BuscarAhoraAsync();
        // TrimEnd drops the trailing space left when there is no version.
        RegistroEnDisco.Anotar("actualizaciones", $"Búsqueda al arrancar: {resultado} {version}".TrimEnd());
    });

    /// <summary>Busca ya; con una versión nueva, la descarga. Devuelve el desenlace y esa versión.</summary>
    public static async Task<(ResultadoDeLaBusqueda Resultado, string? Version)> BuscarAhoraAsync()
    {
        await UnaALaVez.WaitAsync();
        try
        {
            var canal = Canal;
            var opciones = new UpdateOptions { ExplicitChannel = canal };
            // This manager only answers whether the app is installed and whether an update already
            // waits. The search itself goes through the origins below.
            var instalada = new UpdateManager(string.Format(UpdateOrigins.Google, canal), opciones);
            if (!instalada.IsInstalled) return (ResultadoDeLaBusqueda.NoInstalada, null);
            // A pending download is reported without touching the network.
            if (instalada.UpdatePendingRestart is { } pendiente) return (ResultadoDeLaBusqueda.Descargada, pendiente.Version.ToString());

            // Origins are ordered by which one answers for this channel. Each origin that fails is
            // logged and the next one is tried.
            var origenes = await UpdateOrigins.InPreferenceOrderAsync(canal, origen => UpdateOrigins.AnswersAsync(Cliente, origen, canal));
            var version = await UpdateOrigins.TryInOrderAsync(origenes, async origen =>
            {
                var gestor = new UpdateManager(origen, opciones);
                if (await gestor.CheckForUpdatesAsync() is not { } nueva) return null;
                await gestor.DownloadUpdatesAsync(nueva);
                return nueva.TargetFullRelease.Version.ToString();
            }, (origen, error) => RegistroEnDisco.Anotar("actualizaciones", $"{origen}: {error.Message}"));
            return version is null ? (ResultadoDeLaBusqueda.AlDia, null) : (ResultadoDeLaBusqueda.Descargada, version);
        }
        catch (Exception error)
        {
            RegistroEnDisco.Anotar("actualizaciones", "No se pudo buscar: " + error.Message);
            // Network failures become SinConexion; anything else becomes Error.
            return (UpdateOrigins.IsNetworkFailure(error) ? ResultadoDeLaBusqueda.SinConexion : ResultadoDeLaBusqueda.Error, null);
        }
        finally
        {
            UnaALaVez.Release();
        }
    }
}
