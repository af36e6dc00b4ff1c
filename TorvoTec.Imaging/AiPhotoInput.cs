using SkiaSharp;

namespace TorvoTec.Imaging;

/// <summary>
/// La foto que se entrega a un tercero, normalizada una vez para todos: entra a 2048 px de
/// lado mayor como JPEG 85, sin la carga pesada del original.
/// </summary>
public static class AiPhotoInput
{
    public const int MaxSide = 2048, Quality = 85;

    public static byte[]? Prepare(string path)
    {
        using var photo = Imagenes.Abrir(path);
        return photo is null ? null : Encode(photo);
    }

    public static byte[]? Prepare(byte[] encoded)
    {
        try { using var photo = SKBitmap.Decode(encoded); return photo is null ? null : Encode(photo); }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException) { return null; }
    }

    static byte[]? Encode(SKBitmap photo)
    {
        if (photo.Width == 0 || photo.Height == 0) return null;
        // Only shrinks, never enlarges: 4000×3000 gives a scale of 0.512 and becomes 2048×1536,
        // while a 1000 px photo keeps scale 1.
        var scale = Math.Min(1f, (float)MaxSide / Math.Max(photo.Width, photo.Height));
        // Math.Max(1, …) keeps a very thin side from rounding to zero; scaled stays null when no
        // resize is needed.
        using var scaled = scale < 1f
            ? photo.Resize(new SKImageInfo(Math.Max(1, (int)Math.Round(photo.Width * scale)),
                Math.Max(1, (int)Math.Round(photo.Height * scale))), SKFilterQuality.High)
            : null;
        using var image = SKImage.FromBitmap(scaled ?? photo);
        using var data = image?.Encode(SKEncodedImageFormat.Jpeg, Quality);
        return data?.ToArray();
    }
}
