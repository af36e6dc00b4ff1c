/*
 * Loads one embedded PNG once and turns it into two recoloured copies, one white and one black,
 * that keep only the image's shape as per-pixel alpha. Each copy is made by ExtractTransparentPng.
 * It estimates the background from the four corners. If that background is transparent, the source
 * alpha becomes coverage directly. Otherwise coverage is measured as how much brighter or more
 * opaque each pixel is than the background, scaled against the largest such increase. If the
 * resource is missing, both copies are empty arrays and no exception is thrown.
 */
using SkiaSharp;

namespace TorvoTec.Cuenta.Photos;

internal static class SubscriptionWatermarkAsset
{
    private const string ResourceName = "TorvoTec.Cuenta.Photos.Assets.Branding.valvinor-watermark.png";
    /// <summary>
    /// Coverage at or below this value becomes 0, and anything above is stretched back to 0..1; for
    /// example, a raw coverage of 0.5175 gives (0.5175 - 0.035) / 0.965 = 0.5.
    /// </summary>
    private const double BackgroundNoiseThreshold = 0.035;
    /// <summary>
    /// The decode and both extractions run on first access to either property, and the default Lazy
    /// mode lets only one thread run LoadAssets.
    /// </summary>
    private static readonly Lazy<WatermarkAssets> Assets = new(LoadAssets);

    public static ReadOnlyMemory<byte> WhitePng => Assets.Value.WhitePng;

    public static ReadOnlyMemory<byte> BlackPng => Assets.Value.BlackPng;

    private static WatermarkAssets LoadAssets()
    {
        using var stream = typeof(SubscriptionWatermarkAsset).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            return new WatermarkAssets(Array.Empty<byte>(), Array.Empty<byte>());
        }

        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // Both extractions decode from the same copied byte array, so the resource stream is read
        // only once.
        var source = memory.ToArray();
        return new WatermarkAssets(
            ExtractTransparentPng(source, SKColors.White),
            ExtractTransparentPng(source, SKColors.Black));
    }

    /// <summary>
    /// Colour in the source is discarded: every output pixel is the foreground colour, and only its
    /// alpha varies. Input that cannot be decoded, or that has no pixels, yields an empty array.
    /// </summary>
    internal static byte[] ExtractTransparentPng(ReadOnlySpan<byte> source, SKColor foreground)
    {
        using var input = SKBitmap.Decode(source);
        if (input is null || input.Width <= 0 || input.Height <= 0)
        {
            return Array.Empty<byte>();
        }

        var background = AverageCorners(input);
        // If the averaged corner alpha is 8 or less, the background counts as transparent, and the
        // maxima below stay 0 and are never used.
        var backgroundTransparent = background.Alpha <= 8;
        var maximumDelta = 0.0;
        var maximumAlphaDelta = 0.0;
        if (!backgroundTransparent)
        {
            // The maxima come from a full pass before any output is written, so the brightest or
            // most opaque pixel maps to coverage 1. Only increases over the background count, so
            // pixels darker than the background get no coverage from luminance.
            foreach (var pixel in input.Pixels)
            {
                maximumDelta = Math.Max(maximumDelta, Math.Max(0, Luminance(pixel) - Luminance(background)));
                maximumAlphaDelta = Math.Max(maximumAlphaDelta, Math.Max(0, pixel.Alpha - background.Alpha));
            }
        }

        using var output = new SKBitmap(input.Width, input.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        for (var y = 0; y < input.Height; y++)
        {
            for (var x = 0; x < input.Width; x++)
            {
                var pixel = input.GetPixel(x, y);
                var coverage = backgroundTransparent
                    ? pixel.Alpha / 255.0
                    : CoverageFromBackground(pixel, background, maximumDelta, maximumAlphaDelta);
                // The exponent raises partial coverage; for example, 0.25 becomes 0.25^0.78 ≈
                // 0.339, which gives alpha 86 instead of 64.
                coverage = Math.Pow(coverage, 0.78);
                var alpha = (byte)Math.Clamp(Math.Round(255 * coverage), 0, 255);
                output.SetPixel(x, y, foreground.WithAlpha(alpha));
            }
        }

        using var image = SKImage.FromBitmap(output);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    /// <summary>
    /// Takes the larger of the luminance ratio and the alpha ratio. A zero maximum makes that ratio
    /// 0 rather than dividing by zero, so a flat, uniform image produces a fully transparent
    /// result.
    /// </summary>
    private static double CoverageFromBackground(SKColor pixel, SKColor background, double maximumLuminanceDelta, double maximumAlphaDelta)
    {
        var luminanceCoverage = maximumLuminanceDelta <= 0
            ? 0
            : Math.Max(0, Luminance(pixel) - Luminance(background)) / maximumLuminanceDelta;
        var alphaCoverage = maximumAlphaDelta <= 0
            ? 0
            : Math.Max(0, pixel.Alpha - background.Alpha) / maximumAlphaDelta;
        var coverage = Math.Max(luminanceCoverage, alphaCoverage);
        return coverage <= BackgroundNoiseThreshold
            ? 0
            : Math.Clamp((coverage - BackgroundNoiseThreshold) / (1 - BackgroundNoiseThreshold), 0, 1);
    }

    /// <summary>
    /// For a 1×1 bitmap all four samples are the same pixel, which makes the single pixel count as
    /// background.
    /// </summary>
    private static SKColor AverageCorners(SKBitmap bitmap)
    {
        var corners = new[]
        {
            bitmap.GetPixel(0, 0),
            bitmap.GetPixel(bitmap.Width - 1, 0),
            bitmap.GetPixel(0, bitmap.Height - 1),
            bitmap.GetPixel(bitmap.Width - 1, bitmap.Height - 1)
        };

        return new SKColor(
            (byte)Math.Round(corners.Average(color => color.Red)),
            (byte)Math.Round(corners.Average(color => color.Green)),
            (byte)Math.Round(corners.Average(color => color.Blue)),
            (byte)Math.Round(corners.Average(color => color.Alpha)));
    }

    private static double Luminance(SKColor color)
    {
        // Uses the BT.709 luma weights on the 0–255 channel values, so the result ranges from 0 to
        // 255.
        return 0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue;
    }

    private sealed record WatermarkAssets(byte[] WhitePng, byte[] BlackPng);
}
