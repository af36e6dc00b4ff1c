/*
 * Part of the cabin window: fixed timings, a video path, character rows and product identifiers,
 * plus close handling, the help action and printer status for the operator panel. On close, it
 * unhooks the network-change handler, stops the network timer and disposes the local network
 * connection. The printer status first runs a status query, and only a printer reported as
 * Configurada is then checked over its DNP route.
 */
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;
using TorvoTec.RedLocal;
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;

namespace TorvoTec.App.Cabina;

/// <summary>
/// La ventana del show entero, con todas sus pantallas dentro.
/// </summary>
public partial class VentanaCabina : Window, IControlRemotoDeCabina
{
    private static readonly TimeSpan AiStyleWait = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan DuracionDelTrazo = TimeSpan.FromMilliseconds(3200);
    private static readonly TimeSpan DuracionDelColor = TimeSpan.FromMilliseconds(950);
    /// <summary>
    /// The path is built from the application's base directory, so it resolves beside the
    /// executable whatever the working directory is.
    /// </summary>
    private static readonly Uri VideoDeLaEspera = new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Recursos", "Videos", "snappy-artista.mp4"));
    private static readonly string[] PasosDelArtista = { "Cab_Artista_Paso1", "Cab_Artista_Paso2", "Cab_Artista_Paso3", "Cab_Artista_Paso4", "Cab_Artista_Paso5" };
    private static readonly TimeSpan TapaDelVideo = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan EsperaDelNombre = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Four rows; the last holds twelve characters, including accented vowels.
    /// </summary>
    private static readonly string[] FilasDelTeclado = { "1234567890", "qwertyuiop", "asdfghjklñ", "zxcvbnmáéíóú" };
    private static readonly TimeSpan TemplateWait = TimeSpan.FromSeconds(60);
    private static readonly string[] FreeTrialProducts = { "ai_torvotec_stickers", "ai_torvotec_caricature" };
    private static readonly TimeSpan EsperaDelRescate = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan PhotoApprovalTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan DuracionMinimaDeLaEntrada = TimeSpan.FromMilliseconds(900);
    private static readonly string[] PasosDelSplash = { "Cab_Splash_Paso1", "Cab_Splash_Paso2", "Cab_Splash_Paso3", "Cab_Splash_Paso4" };

    /// <summary>
    /// This is async void because it is an event handler; the close event returns at the first
    /// await, while disposal finishes afterwards.
    /// </summary>
    private async void Cerrada(object? sender, EventArgs e)
    {
        // NetworkChange is static, so the subscription would keep this window referenced unless it
        // is removed.
        NetworkChange.NetworkAddressChanged -= AlCambiarLaRed;
        _relojDeLaRed?.Stop();
        // The field is copied and cleared before the await, so a repeated call finds null and
        // disposes nothing twice.
        var redLocal = _redLocal;
        _redLocal = null;
        if (redLocal != null)
        {
            await redLocal.DisposeAsync();
        }
    }
    private void Ayuda()
    {
        CerrarCapaDeAyuda();
        LanzarGuia();
    }

    /// <summary>
    /// El estado que muestra el panel del operador, sacado de la consulta, más la comprobación de
    /// que la impresora responde por su ruta DNP.
    /// </summary>
    internal static async Task<EstadoDeImpresora> EstadoPara(Impresora impresora)
    {
        var estado = await PrinterQuery.RunAsync(() => ServicioDeImpresion.EstadoActual(impresora),
            EstadoDeImpresora.Desconocido, impresora.Nombre, "estado para el panel del operador");
        // Any state other than Configurada is returned unchanged, with no DNP check.
        if (estado != EstadoDeImpresora.Configurada)
        {
            return estado;
        }
        // Task.Run moves the check off the calling thread. For example, Configurada becomes
        // Conectada if the printer responds, otherwise Desconocido.
        return await Task.Run(() => new EnviadorDnpWcm().RespondeAsync(impresora.DnpWcm)) ? EstadoDeImpresora.Conectada : EstadoDeImpresora.Desconocido;
    }
}
