namespace TorvoTec.Cuenta;

/// <summary>
/// El resultado de una operación de cuenta: si ha ido bien y, si no, por qué.
/// </summary>
public sealed record ResultadoDeCuenta(bool Exito, string? Motivo)
{
    /// <summary>La operación ha ido bien.</summary>
    public static ResultadoDeCuenta Bien() => new ResultadoDeCuenta(true, null);

    /// <summary>La operación ha fallado y se explica con un mensaje.</summary>
    public static ResultadoDeCuenta Fallo(string motivo) => new ResultadoDeCuenta(false, motivo);
};

/// <summary>
/// Un resultado que, además de éxito o fallo, puede traer un valor: el perfil, la sesión…
/// </summary>
/// <param name="Valor">Lo que se ha conseguido, si ha ido bien.</param>
public sealed record ResultadoDeCuenta<T>(bool Exito, T? Valor, string? Motivo)
{
    /// <summary>La operación ha ido bien y aquí tienes lo obtenido.</summary>
    public static ResultadoDeCuenta<T> Bien(T valor) => new ResultadoDeCuenta<T>(true, valor, null);

    /// <summary>
    /// La operación ha fallado. <paramref name="ultimoConocido"/> llega cuando se ha podido
    /// seguir mostrando algo aun sin poder confirmarlo (un perfil en caché, por ejemplo).
    /// </summary>
    public static ResultadoDeCuenta<T> Fallo(string motivo, T? ultimoConocido = default)
        => new ResultadoDeCuenta<T>(false, ultimoConocido, motivo);
}

/// <summary>
/// La cuenta a la que corresponde una instancia.
/// </summary>
public sealed record SesionDeCuenta(string UsuarioId, string? Nombre, string? Email);

/// <summary>
/// Lo que hay que saber de la cuenta para mostrar el diálogo Cuenta: plan, caducidad, correo.
/// No dice si la caducidad ya ha vencido: eso lo decide la aplicación con su reloj.
/// </summary>
/// <param name="Plan">Lo que da la aplicación hoy.</param>
/// <param name="Caducidad">Cuándo caduca su plan; ausente en el vitalicio.</param>
/// <param name="EstadoDeSuscripcion">"active", "cooldown", "free"… tal como lo dice el backend.</param>
/// <param name="DesdeCache">True cuando esto viene de la caché y no de una consulta reciente.</param>
/// <param name="ProductoDeSuscripcion">Qué contrató, tal como lo dice el backend: "pro_monthly", "pro_annual" o "pro_lifetime".</param>
/// <param name="ImportePagado">Lo que pagó en la última compra.</param>
/// <param name="MonedaPagada">Código de moneda del pago, tal como viene del backend: "EUR", "USD"…</param>
/// <param name="RenovacionCancelada">True si ha cancelado y su plan sólo dura hasta la caducidad.</param>
public sealed record PerfilDeUsuario(string? Nombre, string? Email, PlanDeCuenta Plan, DateTimeOffset? Caducidad,
    string? EstadoDeSuscripcion, bool DesdeCache, string? ProductoDeSuscripcion = null, decimal? ImportePagado = null,
    string? MonedaPagada = null, bool RenovacionCancelada = false)
{
    /// <summary>
    /// Con qué plazo se contrató: se deduce del producto y, en el vitalicio, también de una
    /// caducidad tan lejana que equivale a no caducar nunca.
    /// </summary>
    public PeriodoDeSuscripcion Periodo => PeriodoDe(ProductoDeSuscripcion, Caducidad);

    /// <summary>
    /// El periodo de un producto. El vitalicio, o una caducidad muy lejana (cincuenta años
    /// vista) aunque el producto no se lea, se cuenta como vitalicio.
    /// </summary>
    public static PeriodoDeSuscripcion PeriodoDe(string? producto, DateTimeOffset? caducidad)
    {
        // Lowercasing makes the matches case-insensitive. A null product becomes empty, so only
        // the expiry can still give a known period.
        var p = producto?.ToLowerInvariant() ?? string.Empty;
        // Checked first, so lifetime wins over any annual or monthly match. The threshold moves
        // with the clock: an expiry 60 years ahead makes even "pro_monthly" lifetime, and a fixed
        // expiry stops counting once it comes within 50 years.
        if (p.Contains("lifetime") || caducidad is { } c && c > DateTimeOffset.UtcNow.AddYears(50))
            return PeriodoDeSuscripcion.Vitalicia;
        // Substring match: "year" also catches names like "yearly". It is checked before "month",
        // so a name holding both counts as annual.
        if (p.Contains("annual") || p.Contains("year"))
            return PeriodoDeSuscripcion.Anual;
        if (p.Contains("month"))
            return PeriodoDeSuscripcion.Mensual;
        // Reached for an absent or unmatched product whose expiry is missing or less than 50 years
        // ahead.
        return PeriodoDeSuscripcion.Desconocido;
    }
}
