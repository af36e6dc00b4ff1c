using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorvoTec.Camera;

/// <summary>
/// Cuenta cuántas líneas llegan en cada ventana de tiempo y deja salir las primeras;
/// las que sobran solo se cuentan.
/// </summary>
public sealed class LimitadorDeLineas
{
    private int MaximoAdmitido;
    private readonly TimeSpan _ventana;
    private readonly object _cerrojo;
    private DateTime _inicio;
    private int _admitidas;
    private int _omitidas;

    public LimitadorDeLineas(int maximoPorVentana = 30, TimeSpan? ventana = null)
    {
        MaximoAdmitido = maximoPorVentana;
        _ventana = ventana ?? TimeSpan.FromMinutes(1);
        _cerrojo = new object();
        // MinValue makes the first call open a window, because the gap to any normal clock reading
        // exceeds the window.
        _inicio = DateTime.MinValue;
    }

    /// <summary>
    /// ¿Se anota? Al empezar una ventana nueva, cuántas se dejaron de anotar en la
    /// anterior.
    /// </summary>
    public bool Admitir(DateTime ahora, out int omitidasAntes)
    {
        lock (_cerrojo)
        {
            omitidasAntes = 0;
            // If the clock goes backwards the gap is negative, and the current window stays open
            // until time passes its start again.
            if (ahora - _inicio >= _ventana)
            {
                // The omitted count is only reported when a line arrives after the window has
                // closed. If no further line comes, it is never reported.
                omitidasAntes = _omitidas;
                _inicio = ahora;
                _admitidas = 0;
                _omitidas = 0;
            }

            // A maximum of zero or less admits nothing and counts every line as omitted.
            if (_admitidas < MaximoAdmitido)
            {
                _admitidas++;
                return true;
            }
            _omitidas++;
            return false;
        }
    }
}

/// <summary>
/// Vacía la salida de error de un proceso aparte mientras él sigue arriba y anota
/// sus líneas, con un límite por ventana de tiempo.
/// </summary>
public static class LectorDeErrores
{
    public static Task Leer(
        TextReader lector,
        Action<string> anotar,
        LimitadorDeLineas? limitador = null,
        Func<DateTime>? reloj = null)
    {
        limitador ??= new LimitadorDeLineas();
        reloj ??= () => DateTime.UtcNow;

        // LongRunning gives the blocking ReadLine loop its own thread. No token is passed, so the
        // loop ends only at end of stream or on a caught error.
        return Task.Factory.StartNew(() =>
        {
            try
            {
                while (true)
                {
                    var linea = lector.ReadLine();
                    if (linea is null) break;
                    // Blank lines are neither admitted nor counted against the limit.
                    if (string.IsNullOrWhiteSpace(linea)) continue;

                    var admitida = limitador.Admitir(reloj(), out var omitidas);
                    if (omitidas > 0)
                        Anotar(anotar, $"(se omitieron {omitidas} líneas repetidas del proceso de cámara)");

                    if (admitida) Anotar(anotar, linea);
                }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException)
            {
                // El proceso se ha ido: no queda nada que leer.
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private static void Anotar(Action<string> anotar, string linea)
    {
        // A failing callback must not end the loop. If nothing drains the error output, the other
        // process can block once the pipe fills.
        try { anotar(linea); } catch (Exception) { }
    }
}
