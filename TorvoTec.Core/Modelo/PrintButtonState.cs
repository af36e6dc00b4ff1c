using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorvoTec.Core.Modelo;

/// <summary>
/// State of the print button: <see cref="Phase"/>, <see cref="Percent"/> and the ticket of the current job.
///
/// <para><b>By the ticket.</b> Each job gets a number, and each callback carries its own: a callback of an older
/// job that arrives later is ignored.</para>
/// </summary>
public sealed partial class PrintButtonState
{
    /// <summary>How long the confirmation is shown before returning to idle.</summary>
    public static readonly TimeSpan ConfirmationTime = TimeSpan.FromSeconds(3);

    /// <summary>
    /// TryStart and Reset raise this value, and callbacks must match it exactly, so every earlier
    /// ticket goes stale.
    /// </summary>
    private int _ticket;

    /// <summary>En qué fase está el botón.</summary>
    public PrintButtonPhase Phase { get; private set; }

    /// <summary>Progress from 0 to 100, or <see langword="null"/> when unknown.</summary>
    public int? Percent { get; private set; }

    /// <summary>Whether the button accepts a tap.</summary>
    public bool AcceptsTap => Phase == PrintButtonPhase.Idle;

    /// <summary>Moves from <see cref="PrintButtonPhase.Idle"/> to <see cref="PrintButtonPhase.Sending"/> and issues a new ticket.</summary>
    /// <returns>The ticket of the job, or <see langword="null"/> if it did not start.</returns>
    public int? TryStart()
    {
        // Refuses while Sending or Printing, so a second tap cannot start an overlapping job.
        if (!AcceptsTap) return null;
        Phase = PrintButtonPhase.Sending;
        Percent = null;
        // Pre-increment, so the first job gets ticket 1.
        return ++_ticket;
    }

    /// <summary>Reports a step of the job; a percentage of 100 or more means the printer took it.</summary>
    public bool ReportStep(int ticket, string step)
    {
        // Also drops steps that arrive after the job was accepted or finished, since Phase has
        // already left Sending.
        if (ticket != _ticket || Phase != PrintButtonPhase.Sending || string.IsNullOrWhiteSpace(step))
            return false;

        if (PercentIn(step) is { } percent)
        {
            // Values are clamped, so "150%" counts as 100 and accepts the job.
            if (percent >= 100) return Accept();
            // Returns true only when the shown percent changed; a repeated value returns false.
            if (percent == Percent) return false;
            Percent = percent;
            return true;
        }

        // Sin porcentaje que leer: si ya se había recibido uno, cualquier paso cuenta como trabajo aceptado.
        return Percent is not null && Accept();
    }

    /// <summary>Termina el turno; no efecto si <paramref name="ticket"/> es de otro o el botón está quieto.</summary>
    public bool Finish(int ticket, bool ok)
    {
        // Works from Sending or Printing and keeps the ticket, so EndConfirmation can still match
        // it; ok = false goes straight to Idle.
        if (ticket != _ticket || Phase == PrintButtonPhase.Idle) return false;
        Phase = ok ? PrintButtonPhase.Printing : PrintButtonPhase.Idle;
        Percent = null;
        return true;
    }

    /// <summary>Ends the confirmation and returns to <see cref="PrintButtonPhase.Idle"/>.</summary>
    public bool EndConfirmation(int ticket)
    {
        if (ticket != _ticket || Phase != PrintButtonPhase.Printing) return false;
        Phase = PrintButtonPhase.Idle;
        return true;
    }

    /// <summary>Reset del watchdog: anula tickets pendientes y devuelve el botón a <see cref="PrintButtonPhase.Idle"/>.</summary>
    public void Reset()
    {
        // Bumps the ticket without handing it out, so no pending callback can match afterwards.
        _ticket++;
        Phase = PrintButtonPhase.Idle;
        Percent = null;
    }

    private bool Accept()
    {
        Phase = PrintButtonPhase.Printing;
        Percent = null;
        return true;
    }

    /// <summary>The number before a "%" in <paramref name="step"/>, clamped to 0–100, or <see langword="null"/> if there is none.</summary>
    internal static int? PercentIn(string step)
    {
        var match = PercentPattern().Match(step);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? Math.Clamp(n, 0, 100)
            : null;
    }

    /// <summary>
    /// \d also matches non-ASCII digits; those fail the invariant parse and yield null.
    /// </summary>
    [GeneratedRegex("(\\d{1,3})\\s*%")]
    private static partial Regex PercentPattern();
}
