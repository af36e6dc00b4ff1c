using SkiaSharp;

namespace TorvoTec.Media.Stickers;

/// <summary>
/// El logo del evento en los carteles.
/// </summary>
public static class LogoDelEvento
{
    /// <summary>
    /// El logo del evento encajado en su caja, sin recortar ni estirar. Devuelve
    /// si se ha podido dibujar, porque un logo que no se lee no es motivo para
    /// parar de imprimir el cartel.
    /// </summary>
    public static bool Dibujar(SKCanvas lienzo, string? logo, SKRect caja)
    {
        if (string.IsNullOrWhiteSpace(logo) || !File.Exists(logo)) return false;
        using var imagen = SKBitmap.Decode(logo);
        // Zero sizes are rejected here because they would divide by zero in the scale.
        if (imagen is null || imagen.Width == 0 || imagen.Height == 0) return false;

        // Entra entero y se centra en la caja.
        var escala = Math.Min(caja.Width / imagen.Width, caja.Height / imagen.Height);
        // For a 400×200 logo in a 1400×190 box, the scale is min(3.5, 0.95) = 0.95, so the logo is
        // drawn at 380×190.
        var ancho = imagen.Width * escala;
        var alto = imagen.Height * escala;
        var x = caja.MidX - ancho / 2f;
        var y = caja.MidY - alto / 2f;

        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        lienzo.DrawBitmap(imagen, new SKRect(x, y, x + ancho, y + alto), paint);
        return true;
    }
}
