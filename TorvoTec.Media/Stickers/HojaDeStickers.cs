/*
 * Two immutable records carry sticker-sheet data and an EstadoDePixcut status, including one
 * shared preset status.
 */
namespace TorvoTec.Media.Stickers;

public sealed record HojaDeStickers(string Carpeta, string Hoja, string Control, int Piezas);

public sealed record EstadoDePixcut(int Conectadas, bool Lista, string Texto)
{
    /// <summary>
    /// Built once and reused on every read: zero connected, not ready.
    /// </summary>
    public static EstadoDePixcut SinAyudante { get; } = new(0, false, "No está el ayudante de stickers.");
}
