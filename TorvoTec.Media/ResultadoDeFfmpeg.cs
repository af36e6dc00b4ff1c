namespace TorvoTec.Media;

/// <summary>
/// Lo que deja una ejecución de FFmpeg: el error, nulo sólo si ha ido bien, y
/// todo lo que escribió.
/// </summary>
public sealed record ResultadoDeFfmpeg(string? Error, string Salida)
{
    public bool Correcto => Error is null;
}
