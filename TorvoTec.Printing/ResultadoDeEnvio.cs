using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TorvoTec.Printing;

/// <summary>
/// Lo que devuelve mandar un trabajo a imprimir.
/// </summary>
public sealed record ResultadoDeEnvio(bool Correcto, int Hojas, string? Error = null);
