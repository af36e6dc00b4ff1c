using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace TorvoTec.Printing;

/// <summary>Las consultas al spooler se hacen en un hilo de fondo y con un límite de espera: una impresora que no responde
/// no deja colgado a quien pregunta, que recibe el valor de reserva.</summary>
public static class PrinterQuery
{
    /// <summary>Cuánto se espera como mucho a una consulta si no se indica otro límite.</summary>
    public static readonly TimeSpan DefaultLimit = TimeSpan.FromSeconds(8);

    /// <summary>Por debajo de esto no se anota que la consulta fue lenta.</summary>
    internal static readonly TimeSpan SlowThreshold = TimeSpan.FromSeconds(2);

    /// <summary>Las consultas abandonadas de las que no se ha vuelto todavía, por impresora (sin distinguir mayúsculas).</summary>
    private static readonly ConcurrentDictionary<string, Task> Stuck = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Hace la consulta en un hilo de fondo y espera hasta <paramref name="limit"/> como mucho. Mientras una consulta
    /// abandonada siga viva, las siguientes para la misma impresora devuelven el valor de reserva sin abrir otra.</summary>
    public static async Task<T> RunAsync<T>(Func<T> query, T fallback, string? printer, string what,
        TimeSpan? limit = null)
    {
        string key = printer ?? string.Empty;

        if (Stuck.TryGetValue(key, out Task? work) && !work.IsCompleted) return fallback;

        TimeSpan limite = limit ?? DefaultLimit;
        Stopwatch clock = Stopwatch.StartNew();
        Task<T> task = Task.Run(query);

        if (await Task.WhenAny(task, Task.Delay(limite)).ConfigureAwait(false) != task)
        {
            Log($"{Who(printer)} no respondió en {Seconds(clock.Elapsed)} s ({what}): se sigue sin esperarla.");
            Abandon(key, task, printer, what, clock);
            return fallback;
        }

        try
        {
            T value = await task.ConfigureAwait(false);
            if (clock.Elapsed >= SlowThreshold) Log($"{Who(printer)} tardó {Seconds(clock.Elapsed)} s en responder ({what}).");
            return value;
        }
        catch (Exception e)
        {
            Log($"{Who(printer)} falló al consultar {what} ({e.GetType().Name}): {e.Message}");
            return fallback;
        }
    }

    /// <summary>La consulta con la reserva por defecto (nulo): la impresora va en <paramref name="logContext"/> y lo que se
    /// pregunta en <paramref name="deadlineMessage"/>.</summary>
    public static Task<T> RunAsync<T>(Func<T> query, string? logContext = null, string deadlineMessage = "")
        => RunAsync(query, default!, logContext, deadlineMessage);

    /// <inheritdoc cref="RunAsync{T}"/>
    public static T Run<T>(Func<T> query, T fallback, string? printer, string what, TimeSpan? limit = null)
        => RunAsync(query, fallback, printer, what, limit).GetAwaiter().GetResult();

    private static void Abandon(string key, Task work, string? printer, string what, Stopwatch clock)
    {
        Stuck[key] = work;
        _ = work.ContinueWith(done =>
        {
            _ = done.Exception; // Observado: si llega a fallar no hay nadie a quien avisar y no debe tumbar el proceso
            Stuck.TryRemove(new KeyValuePair<string, Task>(key, work));
            Log($"{Who(printer)} respondió por fin tras {Seconds(clock.Elapsed)} s ({what}).");
        }, TaskScheduler.Default);
    }

    private static string Who(string? printer)
        => string.IsNullOrWhiteSpace(printer) ? "Windows (lista de impresoras)" : $"La impresora «{printer}»";

    private static string Seconds(TimeSpan time) => time.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);

    private static void Log(string text) => RegistroDeImpresoras.Anotar(text);
}
