using System.Security.Cryptography;
using System.Text;

namespace TorvoTec.Core.Modelo;

/// <summary>
/// The PIN's keepsake, and the rule for accepting one.
///
/// A new PIN is stored as a salted PBKDF2-SHA256 digest. A plaintext PIN stored earlier is still accepted;
/// <see cref="Migrar"/> gives the digest to store in its place.
/// </summary>
public static class SeguridadDelPin
{
    /// <summary>The PIN a machine has until another one is chosen.</summary>
    public const string PinDeFabrica = "1234";

    /// <summary>
    /// This prefix marks a keepsake. If it changed, stored keepsakes would no longer parse, and
    /// since they aren't four digits, Comprobar would fall back to the factory PIN.
    /// </summary>
    private const string Prefijo = "pbkdf2-sha256";

    /// <summary>PBKDF2 rounds for a freshly made keepsake.</summary>
    private const int Iteraciones = 100000;

    private const int BytesDeSal = 16;
    private const int BytesDeResumen = 32;

    /// <summary>Four digits, ASCII, as typed — the same rule the keypad already enforces.</summary>
    public static bool EsValido(string? pin)
        => pin is not null && pin.Length == 4 && pin.All(char.IsAsciiDigit);

    /// <summary>The keepsake for a freshly chosen PIN: <c>pbkdf2-sha256$&lt;rounds&gt;$&lt;sal&gt;$&lt;resumen&gt;</c> (base64).</summary>
    public static string Proteger(string pin)
    {
        // A fresh random salt per call means the same PIN yields a different keepsake each time.
        // Compare through Comprobar, never as strings.
        var sal = RandomNumberGenerator.GetBytes(BytesDeSal);
        var resumen = Resumir(pin, sal, Iteraciones);
        // The rounds are stored in the keepsake, so raising Iteraciones later still verifies older
        // keepsakes with their own count.
        return $"{Prefijo}${Iteraciones}${Convert.ToBase64String(sal)}${Convert.ToBase64String(resumen)}";
    }

    /// <summary>Whether a typed PIN is the one that was kept. What&apos;s kept may be the PBKDF2 keepsake this
    /// class writes, or a plain four-digit PIN; anything else is taken as the factory PIN.</summary>
    public static bool Comprobar(string? tecleado, string? guardado)
    {
        if (!EsValido(tecleado))
        {
            return false;
        }
        // Text that starts like a keepsake but fails to parse is not four digits either, so it
        // ends up compared against the factory PIN.
        var claveguardada = LeerResumen(guardado);
        if (claveguardada is not null)
        {
            var (rondas, sal, resumen) = claveguardada.Value;
            // Both sides are 32 bytes. FixedTimeEquals takes the same time wherever the bytes
            // differ.
            return CryptographicOperations.FixedTimeEquals(Resumir(tecleado!, sal, rondas), resumen);
        }
        var referencia = EsValido(guardado) ? guardado! : PinDeFabrica;
        // Both sides are four ASCII digits here, so the lengths always match.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(tecleado!), Encoding.ASCII.GetBytes(referencia));
    }

    /// <summary>Whether the machine still carries the factory PIN, stored as plaintext, as a keepsake or not at
    /// all.</summary>
    public static bool EsElDeFabrica(string? guardado)
        => Comprobar(PinDeFabrica, guardado);

    /// <summary>The keepsake to store in its place when <paramref name="guardado"/> is not one yet; null
    /// when it already is one.</summary>
    public static string? Migrar(string? guardado)
        => LeerResumen(guardado) is null ? Proteger(EsValido(guardado) ? guardado! : PinDeFabrica) : null;

    /// <summary>
    /// EsValido admits only ASCII digits, so UTF-8 and ASCII give the same bytes.
    /// </summary>
    private static byte[] Resumir(string pin, byte[] sal, int iteraciones)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), sal, iteraciones, HashAlgorithmName.SHA256, BytesDeResumen);

    /// <summary>Splits a keepsake into its parts, or null when the text isn&apos;t one (a plaintext PIN is).</summary>
    private static (int Rondas, byte[] Sal, byte[] Resumen)? LeerResumen(string? guardado)
    {
        var partes = guardado?.Split('$');
        if (partes is not { Length: 4 } || partes[0] != Prefijo)
        {
            return null;
        }
        // Rounds outside 1,000–10,000,000 reject the text, which also caps the work a stored value
        // can demand.
        if (!int.TryParse(partes[1], out var rondas) || rondas is < 1_000 or > 10_000_000)
        {
            return null;
        }
        try
        {
            var sal = Convert.FromBase64String(partes[2]);
            var resumen = Convert.FromBase64String(partes[3]);
            // Salt and digest must be exactly 16 and 32 bytes.
            return sal.Length != BytesDeSal || resumen.Length != BytesDeResumen ? null : (rondas, sal, resumen);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

/// <summary>
/// Counts wrong PIN answers and, once the allowance is used up, keeps the PIN from being taken for a wait
/// that doubles with every further wrong answer, up to a cap.
/// </summary>
public sealed class IntentosDelPin
{
    public const int FallosPermitidos = 5;
    private static readonly TimeSpan PrimeraEspera = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan EsperaMaxima = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Defaults to UTC. A restored BloqueadoHasta must come from the same clock.
    /// </summary>
    private Func<DateTime> _reloj;

    public IntentosDelPin(Func<DateTime> reloj)
    {
        _reloj = reloj;
        // MinValue means no lockout.
        _bloqueadoHasta = DateTime.MinValue;
    }

    public IntentosDelPin()
     : this(() => DateTime.UtcNow)
    { }

    /// <summary>The wrong answers counted since the last right one.</summary>
    public int Fallos => _fallos;

    /// <summary>The moment the lockout ends, or <see cref="DateTime.MinValue"/> when there is none.</summary>
    public DateTime BloqueadoHasta => _bloqueadoHasta;
    private int _fallos;
    private DateTime _bloqueadoHasta;

    /// <summary>
    /// Puts back what <see cref="Fallos"/> and <see cref="BloqueadoHasta"/> held, e.g. across a restart.
    /// </summary>
    public void Restaurar(int fallos, DateTime bloqueadoHasta)
    {
        // A negative count is clamped to zero. The lockout is taken as given, and Espera still
        // caps what remains.
        _fallos = Math.Max(0, fallos);
        _bloqueadoHasta = bloqueadoHasta;
    }

    /// <summary>
    /// How long until the PIN is taken again: zero when not locked, never more than
    /// <see cref="EsperaMaxima"/>.
    /// </summary>
    public TimeSpan Espera
    {
        get
        {
            var restante = _bloqueadoHasta - _reloj();
            // For example, 20 minutes remaining reads as 15 minutes, and a past moment reads as
            // zero.
            return restante <= TimeSpan.Zero ? TimeSpan.Zero : restante > EsperaMaxima ? EsperaMaxima : restante;
        }
    }

    /// <summary>A right answer: the count and the lockout are cleared.</summary>
    public void Acierto()
    {
        _fallos = 0;
        _bloqueadoHasta = DateTime.MinValue;
    }

    /// <summary>
    /// A wrong one. Below <see cref="FallosPermitidos"/> nothing is locked; from there on each wrong answer
    /// locks for <see cref="PrimeraEspera"/>, doubled per further failure, up to <see cref="EsperaMaxima"/>.
    /// </summary>
    public void Fallo()
    {
        _fallos++;
        // Failures one to four are only counted.
        if (_fallos < FallosPermitidos)
        {
            return;
        }
        // The step count is capped at 10 so the shift cannot overflow. The 5th failure waits 30 s,
        // the 6th 60 s, the 7th 2 min, then 4 and 8 min, and the 10th would be 16 min, so it is
        // capped at 15.
        var peldaños = Math.Min(_fallos - FallosPermitidos, 10);
        var espera = TimeSpan.FromTicks(Math.Min(PrimeraEspera.Ticks << peldaños, EsperaMaxima.Ticks));
        // The wait is measured from now and replaces any remaining lockout rather than adding to
        // it.
        _bloqueadoHasta = _reloj() + espera;
    }
}
