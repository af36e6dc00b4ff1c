using System.Net;

namespace TorvoTec.RedLocal;

/// <summary>
/// Un intento de acceso: desde qué dirección y cuándo.
/// </summary>
public sealed record PruebaExterna(IPAddress Cliente, DateTimeOffset Cuando);
