namespace TorvoTec.Media;

/// <summary>
/// El GIF y el MP4 que han salido, cada uno nulo si no salió, y el error si no
/// salió ninguno.
/// </summary>
public sealed record ResultadoDeAnimacion(string? Gif, string? Mp4, string? Error)
{
    public bool Correcto => Error is null;
}
