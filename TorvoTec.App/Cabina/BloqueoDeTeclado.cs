using System.Diagnostics;
using System.Runtime.InteropServices;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App.Cabina;

/// Cierra el teclado del kiosco a nivel de gancho: los gestos del sistema (Alt+Tab, la tecla de Windows,
/// la de menú) llegan al escritorio antes que a la aplicación y a su atajo de cerrar, así que los repelemos
/// desde aquí. Ctrl+Alt+Supr y el botón físico de apagado los desarma Windows y no se pueden interceptar.
internal sealed class BloqueoDeTeclado : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int LlkhfAltDown = 0x20;
    private const uint WmQuit = 0x0012;

    /// <summary>
    /// The native hook keeps only a function pointer to this delegate. Holding it in a field keeps
    /// the garbage collector from collecting it while the hook is installed.
    /// </summary>
    private readonly ProcTeclado _proc;
    private volatile IntPtr _gancho;
    private Thread? _hilo;
    private volatile uint _idDelHilo;

    public BloqueoDeTeclado()
    {
        _proc = AlPulsar;
    }

    public bool Activo => _gancho != IntPtr.Zero;

    /// Arranca el hilo que posee el gancho; vuelve cuando el hilo ya tiene su cola de mensajes.
    public void Activar()
    {
        if (_hilo is { IsAlive: true }) return;
        // Each activation gets a fresh event. It is stored in the field so Desactivar waits on the
        // event that belongs to the current hook thread.
        var colaLista = _colaLista = new ManualResetEventSlim(false);
        _hilo = new Thread(() => Atender(colaLista)) { IsBackground = true, Name = "Bloqueo de teclado" };
        _hilo.Start();
        // Hasta que el hilo haya creado su cola no se puede mandarle un mensaje: si saliéramos antes, el Quit se perdería y el gancho sobreviviría a la cabina.
        colaLista.Wait(TimeSpan.FromSeconds(2));
    }

    public void Desactivar()
    {
        var hilo = _hilo;
        if (hilo is null) return;
        _colaLista.Wait(TimeSpan.FromSeconds(2));
        PostThreadMessage(_idDelHilo, WmQuit, IntPtr.Zero, IntPtr.Zero);
        // Join is capped at one second, so _hilo is cleared even if the hook thread does not exit.
        hilo.Join(TimeSpan.FromSeconds(1));
        _hilo = null;
    }

    public void Dispose() => Desactivar();

    private ManualResetEventSlim _colaLista = new(false);

    private void Atender(ManualResetEventSlim colaLista)
    {
        // The id is captured on the hook thread itself, because PostThreadMessage in Desactivar
        // addresses this id.
        _idDelHilo = GetCurrentThreadId();
        // Un hilo crea su cola cuando pide leerla: hasta entonces no puede recibir mensajes. Desactivar solo manda el Quit tras esperar a que la cola exista.
        PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
        colaLista.Set();
        using (var proceso = Process.GetCurrentProcess())
            _gancho = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(proceso.MainModule?.ModuleName), 0);

        if (_gancho == IntPtr.Zero)
        {
            // Sin el gancho la cabina queda tapada a pantalla completa pero el teclado vuelve a hacer de las suyas: conviene saberlo.
            RegistroEnDisco.Anotar("bloqueo", $"No se pudo bloquear el teclado (error {Marshal.GetLastWin32Error()}); la cabina sigue bloqueada a pantalla completa.");
            // The thread ends here without a message loop, and Activo stays false.
            return;
        }

        // A low-level hook is only called while its installing thread pumps messages, so this loop
        // must keep running. GetMessage returns 0 on WM_QUIT and -1 on error, and both end the
        // loop.
        while (GetMessage(out var mensaje, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref mensaje);
            DispatchMessage(ref mensaje);
        }
        // The hook is removed on the same thread that installed it, and from then on Activo
        // reports false.
        UnhookWindowsHookEx(_gancho);
        _gancho = IntPtr.Zero;
    }

    private IntPtr AlPulsar(int codigo, IntPtr mensaje, IntPtr datos)
    {
        // Negative codes must go straight to CallNextHookEx. Returning 1 swallows the key, so no
        // later hook or window sees it.
        if (codigo >= 0 && Tapar(Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(datos))) return (IntPtr)1;
        return CallNextHookEx(_gancho, codigo, mensaje, datos);
    }

    /// <summary>
    /// Flag 0x20 reports Alt held for this event. The high bit (0x8000) of GetAsyncKeyState reports
    /// the other key as down at the moment of the call.
    /// </summary>
    private static bool Tapar(KBDLLHOOKSTRUCT tecla) => ReglasDelBloqueo.SeTapa(
        (int)tecla.vkCode,
        (tecla.flags & LlkhfAltDown) != 0,
        (GetAsyncKeyState(0x11) & 0x8000) != 0);

    /// <summary>
    /// Field order and sizes must match the native struct, because it is read with PtrToStructure.
    /// </summary>
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    private delegate IntPtr ProcTeclado(int codigo, IntPtr mensaje, IntPtr datos);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, ProcTeclado lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostThreadMessage(uint idThread, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
