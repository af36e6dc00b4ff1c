namespace TorvoTec.Imaging;

/// <summary>
/// Lo que va en el centro de un código QR: el trazado de un icono (datos de trazado SVG sobre
/// una caja de 24) o los bytes de una imagen de marca. Sin ninguno de los dos, el QR va limpio.
/// </summary>
public sealed record InsigniaDeQr(string? Icono, byte[]? Marca = null);
