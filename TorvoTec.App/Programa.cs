using System.Diagnostics;
using System.Runtime.InteropServices;
using Velopack;
using TorvoTec.Core;
using TorvoTec.Storage;

namespace TorvoTec.App;

/// <summary>El punto de entrada de la app: que no haya dos a la vez sobre la misma raíz de datos, salvo
/// con <c>--comprobar</c>, <c>--capturar</c> o el desinstalador, que arrancan igual.</summary>
public static class Programa
{
    /// <summary>Trae la ventana al primer plano.</summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint ventana);

    /// <summary>Cambia cómo se enseña la ventana; aquí, para restaurarla a como estaba antes de
    /// minimizarla.</summary>
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint ventana, int modo);

    private const int RestaurarSiMinimizada = 9;

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint ventana);

    // La marca de la app para Windows (barra de tareas, notificaciones…): la misma que se le da a
    // Velopack, también en este proceso.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string identificador);

    /// <summary>
    /// WPF windows need a single-threaded apartment, and a hand-written Main has to ask for it
    /// here.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Al desinstalar, Velopack llama antes a la limpieza de los datos; al reiniciar tras una
        // actualización, la app se queda con la versión recién puesta.
        VelopackApp.Build()
            .SetAppUserModelId("TorvoTec")
            .OnBeforeUninstallFastCallback(_ => Desinstalacion.LimpiarAlDesinstalar())
            .OnRestarted(version => App.VersionRecienActualizada = version?.ToString())
            .Run();

        // This must be the same identifier given to Velopack above, so this process groups with
        // the installed shortcut in the taskbar and notifications.
        SetCurrentProcessExplicitAppUserModelID("TorvoTec");

        // El nombre de esta instancia sale de la raíz de datos: dos copias de TorvoTec con su propia
        // raíz conviven —el programa instalado y una copia de desarrollo, por ejemplo—.
        var instancia = new Mutex(true, NombreDeInstancia(RutasDeDatos.Raiz), out var unica);

        // With initiallyOwned set to true, unica is false when another process already created a
        // mutex with this name.
        try
        {
            // Si ya hay una abierta y esta no va por el terminal (no es --comprobar ni --capturar), traer
            // esa y salirse: dos ventanas sobre la misma raíz (los mismos datos, el mismo caché, el mismo
            // registro) no paraban de chocarse; ahora el segundo clic en el acceso directo trae la que ya
            // estaba, y punto.
            if (!unica && !args.Any(a =>
                    a.StartsWith("--capturar", StringComparison.Ordinal)
                    || a.StartsWith("--comprobar", StringComparison.Ordinal)
                    || a == "--torvotec-uninstall"))
            {
                // The return is inside the try, so the finally still disposes this process's
                // mutex.
                TraerLaQueYaEstaAbierta();
                return;
            }

            // Levantar la app a mano, desde este punto de entrada.
            var programa = new App();
            // Loads the App markup and its resources before Run starts the message loop.
            programa.InitializeComponent();
            programa.Run();
        }
        finally
        {
            // Que quede libre el mutex aunque la app salte con una excepción o ya estuviera corriendo otra
            // instancia.
            if (instancia is not null)
            {
                instancia.Dispose();
            }
        }
    }

    /// <summary>El nombre del mutex de esta instancia: un resumen de la ruta completa de la raíz de datos,
    /// sin la barra final y sin distinguir mayúsculas.</summary>
    internal static string NombreDeInstancia(string raiz) =>
        "Local\\TorvoTec-" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(raiz).TrimEnd('\\').ToUpperInvariant())))[..16];

    /// <summary>Va a la que ya estaba: la busca por el nombre del proceso y trae al frente su ventana,
    /// restaurándola antes si está minimizada. Si no la encuentra, sale sin más.</summary>
    private static void TraerLaQueYaEstaAbierta()
    {
        var proceso = Process.GetCurrentProcess();
        foreach (var otro in Process.GetProcessesByName(proceso.ProcessName))
        {
            using (otro)
            {
                // Skips this process and any copy that has no main window yet.
                if (otro.Id == proceso.Id || otro.MainWindowHandle == nint.Zero)
                {
                    continue;
                }

                // Restores only a minimized window, because restoring a maximized one would shrink
                // it to its normal size.
                if (IsIconic(otro.MainWindowHandle))
                {
                    ShowWindow(otro.MainWindowHandle, RestaurarSiMinimizada);
                }
                SetForegroundWindow(otro.MainWindowHandle);
            }
            // This is reached only after the first copy that has a window, so at most one window
            // is brought forward.
            break;
        }
    }
}
