using TorvoTec.Core.Modelo;



namespace TorvoTec.Storage;

/// <summary>
/// El resultado de una conversión: la plantilla resultante
/// y los avisos de lo que se ha aplicado (o no) por el camino.
/// </summary>
public sealed record ResultadoDeConversion(Plantilla Plantilla, IReadOnlyList<string> Avisos);
