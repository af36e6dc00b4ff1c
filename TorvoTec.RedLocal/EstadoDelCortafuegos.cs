namespace TorvoTec.RedLocal;

/// <summary>
/// Lo que se sabe del cortafuegos.
/// </summary>
/// <param name="Activo">Si el cortafuegos está activo; <c>null</c> si no se sabe.</param>
/// <param name="RedPublica">Si el equipo está en una red pública.</param>
/// <param name="HayReglaDeEntrada">Si hay regla de entrada; <c>null</c> si no se sabe.</param>
public sealed record EstadoDelCortafuegos(bool? Activo, bool RedPublica, bool? HayReglaDeEntrada)
{
    /// <summary>No se sabe nada del cortafuegos.</summary>
    public static EstadoDelCortafuegos Desconocido { get; } = new(null, false, null);
}
