using System;

namespace TorvoTec.Imaging;

/// <summary>
/// Los datos de la sesión que circulan por la composición: cuándo, qué sesión y qué evento.
/// </summary>
public sealed record ContextoDeSesion
{
    /// <summary>El momento de la sesión; por defecto, el de creación del contexto.</summary>
    public DateTimeOffset Momento { get; init; } = DateTimeOffset.Now;
    /// <summary>
    /// When not set this stays 0, so {sesion} and the "sesion" field print "0" rather than coming
    /// out empty.
    /// </summary>
    public int NumeroDeSesion { get; init; }
    /// <summary>
    /// Null is allowed: both {evento} and the "evento" field then come out as empty text. The
    /// layer's format is never applied to this value; it is inserted exactly as stored.
    /// </summary>
    public string? NombreDelEvento { get; init; }

    /// <summary>El texto de una capa con sus datos: {fecha}, {hora}, {sesion}, {evento}, {url_sesion} y {url_album}.</summary>
    public string Resolver(string plantilla) => plantilla
        .Replace("{fecha}", Momento.ToString("dd/MM/yyyy"))
        .Replace("{hora}", Momento.ToString("HH:mm"))
        .Replace("{sesion}", NumeroDeSesion.ToString())
        .Replace("{evento}", NombreDelEvento ?? string.Empty)
        // Las direcciones no se rellenan: el hueco se queda en blanco en vez de
        // aparecer literal.
        .Replace("{url_sesion}", string.Empty)
        .Replace("{url_album}", string.Empty);

    /// <summary>
    /// Un campo de sesión —fecha, hora, el momento entero, el número de sesión o el evento— en el
    /// formato de la capa; lo que no se reconoce sale vacío.
    /// </summary>
    public string Campo(string campo, string? formato) => campo.ToLowerInvariant() switch
    {
        "fecha" => Momento.ToString(formato ?? "dd/MM/yyyy"),
        "hora" => Momento.ToString(formato ?? "HH:mm"),
        "fecha_y_hora" => Momento.ToString(formato ?? "dd/MM/yyyy HH:mm"),
        "sesion" => NumeroDeSesion.ToString(formato ?? "0"),
        "evento" => NombreDelEvento ?? string.Empty,
        _ => string.Empty
    };
}
