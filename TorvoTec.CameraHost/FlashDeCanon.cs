using System.Runtime.InteropServices;

namespace TorvoTec.CameraHost;

/// <summary>
/// El flash de las cámaras Canon DSLR se manda por el SDK, no por USB.
/// La librería nos devuelve el control remoto y el SDK lo sincroniza con la
/// cámara.
/// </summary>
internal static class FlashDeCanon
{
    /// <summary>
    /// The property is exchanged as a 4-byte uint, so every call passes size 4 to match.
    /// </summary>
    private const uint PropiedadFlashOn = 0x0412;
    private const uint SinError = 0;

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern uint EdsGetPropertyData(
        nint objeto, uint propiedad, int parametro, int tamano, out uint dato);

    [DllImport("EDSDK.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern uint EdsSetPropertyData(
        nint objeto, uint propiedad, int parametro, int tamano, ref uint dato);

    /// <summary>
    /// Si la cámara ha contestado y cuál es el estado.
    /// Algunos modelos contestan que vale y aun así no hay flash (las que no lo llevan);
    /// ahí la respuesta llega, y responde. El que no contesta es otro caso: se avisa.
    /// </summary>
    public static (bool Contesta, bool Activo) Leer(CameraControl.Devices.ICameraDevice camara) =>
        EnLaBomba(camara,
            manejo => EdsGetPropertyData(manejo, PropiedadFlashOn, 0, 4, out uint dato) == SinError
                ? (Contesta: true, Activo: dato != 0)
                : (Contesta: false, Activo: false),
            (Contesta: false, Activo: false));

    /// <summary>
    /// Returns the SDK's own result code, where zero means success. It returns null when the call
    /// never reached the SDK: no Canon camera, no handle, a timeout, or a caught exception.
    /// </summary>
    public static uint? Poner(CameraControl.Devices.ICameraDevice camara, bool activo) =>
        EnLaBomba(camara,
            manejo =>
            {
                // Leer treats any nonzero value as active, but only 1 or 0 is ever written.
                var dato = activo ? 1u : 0u;
                return (uint?)EdsSetPropertyData(manejo, PropiedadFlashOn, 0, 4, ref dato);
            },
            (uint?)null);

    /// <summary>Para saber qué hay donde la librería dice que el flash va por otra vía.</summary>
    public static string Diagnostico(CameraControl.Devices.ICameraDevice camara) =>
        EnLaBomba(camara, manejo => string.Join(" | ",
            new[]
            {
                ("FlashOn", PropiedadFlashOn), ("RedEye", 0x0413u), ("FlashMode", 0x0414u),
            }.Select(p =>
            {
                // Each property is queried on its own, so one failing code does not hide the
                // others.
                var e = EdsGetPropertyData(manejo, p.Item2, 0, 4, out uint d);
                // The value is appended only when the call returned zero, for example "RedEye: 0x0
                // = 1".
                return $"{p.Item1}: 0x{e:X}" + (e == SinError ? $" = {d}" : "");
            })),
            "sin acceso a EDSDK");

    /// <summary>
    /// El SDK exige seguir en el hilo que abrió la cámara.
    /// De otro hilo no avisa: se clava.
    ///
    /// Se entra por la cola de mensajes de WPF porque ahí está la que vigila lo que
    /// llega del USB; y ahí se <b>para</b>, mientras el SDK está al otro lado esperando.
    /// Y lo que se pintaba <b>desde</b> esa cola se quedaba parado con él, porque la
    /// cola no avanza hasta que el SDK termina.
    /// </summary>
    private static T EnLaBomba<T>(
        CameraControl.Devices.ICameraDevice camara, Func<nint, T> trabajo, T alFallar)
    {
        // Only cameras driven by the Canon SDK that have a camera object get past this point.
        // Every other device gets the fallback.
        if (camara is not CameraControl.Devices.Canon.CanonSDKBase canon
            || canon.Camera is not { } eos)
            return alFallar;

        try
        {
            var manejo = eos.Handle;
            // A zero handle means there is no session, so the SDK is not called with it.
            if (manejo == nint.Zero) return alFallar;

            var bomba = ConectorDeCamara.BombaDeMensajes;

            // No se ha abierto la cámara por este camino: da igual de qué hilo se vaya.
            if (bomba is null || bomba.HasShutdownStarted || bomba.CheckAccess())
                return trabajo(manejo);

            // InvokeAsync y no Invoke: de aquí se vuelve sin esperar, y la cola nunca
            // queda colgada. Se espera lo justo para seguir siendo SÍ o NO de una pieza.
            var operacion = bomba.InvokeAsync(() => trabajo(manejo));
            // If the wait times out, the queued work still runs later on the dispatcher. Its
            // result is dropped and the caller gets the fallback.
            return operacion.Task.Wait(EsperaMaxima) ? operacion.Task.Result : alFallar;
        }
        catch (Exception e) when (e is DllNotFoundException
            or EntryPointNotFoundException or InvalidOperationException or SEHException
            or AggregateException or TimeoutException)
        {
            // These exception types all collapse into the fallback. Any other type still
            // propagates to the caller.
            return alFallar;
        }
    }

    /// <summary>
    /// Lo que se espera como mucho a que termine el SDK por el flash.
    /// Mandarlo es mandar: si no responde, se sigue, no se clava el botón.
    /// </summary>
    private static readonly TimeSpan EsperaMaxima = TimeSpan.FromSeconds(2);
}
