namespace TorvoTec.Storage;

/// <summary>Un fondo o un marco del catálogo: de fábrica o del operador.</summary>
public sealed record RecursoDeBiblioteca(string Ruta, string Tipo, string Categoria, string? Dimension, bool EsDelOperador);
