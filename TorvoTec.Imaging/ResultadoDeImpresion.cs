namespace TorvoTec.Imaging;

/// <summary>Las rutas de las copias: a 1x, a 2x y la miniatura.</summary>
public sealed record ResultadoDeImpresion(string Ruta1x, string Ruta2x, string RutaMiniatura);
