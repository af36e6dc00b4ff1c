/*
 * Stamps a repeating, rotated watermark over a bitmap or canvas when the policy enables it, and
 * does nothing for empty sizes. It first tiles two embedded PNG assets, white over a black drop
 * shadow, in a staggered grid; if either fails to decode it falls back to tiling fixed text. Both
 * grids start one step before the top-left and run one step past the far edges so rotated tiles
 * still cover the borders.
 */
using SkiaSharp;
using TorvoTec.Cuenta.Subscriptions;
using System;

namespace TorvoTec.Cuenta.Photos;

internal static class SubscriptionWatermarkRenderer
{
    public const string FallbackText = "TorvoTec Gratis";

    public static void Draw(SKBitmap bitmap, WatermarkPolicy watermark)
    {
        if (!watermark.IsEnabled || bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            return;
        }

        // The canvas is flushed after drawing so the pixels land in the bitmap before the caller
        // uses it.
        using var canvas = new SKCanvas(bitmap);
        Draw(canvas, watermark, bitmap.Width, bitmap.Height);
        canvas.Flush();
    }

    public static void Draw(SKCanvas canvas, WatermarkPolicy watermark, int width, int height)
    {
        if (!watermark.IsEnabled || width <= 0 || height <= 0)
        {
            return;
        }

        if (!DrawImageWatermark(canvas, watermark, width, height))
        {
            DrawTextWatermark(canvas, watermark, width, height);
        }
    }

    private static void DrawTextWatermark(
        SKCanvas canvas,
        WatermarkPolicy watermark,
        int width,
        int height)
    {
        // Font size follows the shorter side: a 1000x800 image with RelativeFontSize 0.05 gives
        // 40, and it never drops below 18 pixels.
        var fontSize = Math.Max(
            18f,
            Math.Min(width, height) * (float)Math.Clamp(watermark.RelativeFontSize, 0.02, 0.2));
        using var watermarkFont = new SKFont(SKTypeface.Default, fontSize);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.White.WithAlpha(
                (byte)(255 * Math.Clamp(watermark.Opacity, 0, 1))),
            Style = SKPaintStyle.Fill
        };

        // Steps never fall below five font sizes across or two and a half down, whatever the
        // ratios.
        var horizontalStep = Math.Max(
            fontSize * 5f,
            width * (float)Math.Clamp(watermark.TileWidthRatio, 0.2, 1.0));
        var verticalStep = Math.Max(
            fontSize * 2.5f,
            height * (float)Math.Clamp(watermark.TileHeightRatio, 0.1, 1.0));

        paint.Typeface = watermarkFont.Typeface;
        paint.TextSize = fontSize;
        var textWidth = paint.MeasureText(FallbackText);

        for (var y = -verticalStep; y < height + verticalStep; y += verticalStep)
        {
            for (var x = -horizontalStep; x < width + horizontalStep; x += horizontalStep)
            {
                canvas.Save();
                canvas.Translate(x + horizontalStep / 2, y + verticalStep / 2);
                canvas.RotateDegrees((float)watermark.AngleDegrees);
                // Drawn relative to the rotated tile centre: shifting left by half the measured
                // width and down by half the font size roughly centres the text.
                canvas.DrawText(
                    FallbackText,
                    -textWidth / 2,
                    fontSize / 2,
                    watermarkFont,
                    paint);
                canvas.Restore();
            }
        }
    }

    private static bool DrawImageWatermark(
        SKCanvas canvas,
        WatermarkPolicy watermark,
        int width,
        int height)
    {
        using var whiteBitmap = SKBitmap.Decode(
            SubscriptionWatermarkAsset.WhitePng.Span);
        using var blackBitmap = SKBitmap.Decode(
            SubscriptionWatermarkAsset.BlackPng.Span);
        // Assets are decoded on every call, and a zero white height would make the aspect ratio
        // divide by zero.
        if (whiteBitmap == null || blackBitmap == null || whiteBitmap.Height <= 0)
        {
            return false;
        }

        using var white = SKImage.FromBitmap(whiteBitmap);
        using var black = SKImage.FromBitmap(blackBitmap);
        using var whitePaint = new SKPaint
        {
            IsAntialias = true,
            FilterQuality = SKFilterQuality.High,
            Color = SKColors.White.WithAlpha(
                (byte)(255 * Math.Clamp(watermark.Opacity, 0, 1)))
        };
        // The shadow is a little stronger than the main image but capped: opacity 0.3 gives 0.46
        // (alpha 117), while opacity 0.6 is capped at 0.68 (alpha 173).
        using var mixedOpacityPaint = new SKPaint
        {
            IsAntialias = true,
            FilterQuality = SKFilterQuality.High,
            Color = SKColors.White.WithAlpha(
                (byte)(255 * Math.Min(0.68, watermark.Opacity + 0.16)))
        };

        var source = new SKRect(0, 0, whiteBitmap.Width, whiteBitmap.Height);
        var assetAspect = (float)whiteBitmap.Width / whiteBitmap.Height;
        var horizontalStep = Math.Max(
            42f,
            width * (float)Math.Clamp(watermark.TileWidthRatio, 0.14, 1.0));
        var verticalStep = Math.Max(
            32f,
            height * (float)Math.Clamp(watermark.TileHeightRatio, 0.07, 1.0));
        // Each image fills 82% of a step's width and at most 76% of its height while keeping the
        // asset aspect: width 1000 at ratio 0.25 and height 800 at ratio 0.1 give steps 250 by 80,
        // and with aspect 4 the height is min(60.8, 51.25) = 51.25 and the width 205.
        var targetWidth = horizontalStep * 0.82f;
        var targetHeight = Math.Min(verticalStep * 0.76f, targetWidth / assetAspect);
        var actualWidth = targetHeight * assetAspect;
        // The shadow offset is a quarter percent of the shorter side, clamped to 1..4 pixels; a
        // shorter side of 800 gives 2.
        var shadowOffset = Math.Clamp(Math.Min(width, height) * 0.0025f, 1f, 4f);
        var row = 0;

        for (var y = -verticalStep; y < height + verticalStep; y += verticalStep, row++)
        {
            // Odd rows shift half a step right, staggering the tiles like brickwork.
            var rowOffset = row % 2 == 0 ? 0 : horizontalStep / 2;
            for (var x = -horizontalStep + rowOffset;
                x < width + horizontalStep;
                x += horizontalStep)
            {
                var centerX = x + horizontalStep / 2;
                var centerY = y + verticalStep / 2;
                var target = new SKRect(
                    centerX - actualWidth / 2,
                    centerY - targetHeight / 2,
                    centerX + actualWidth / 2,
                    centerY + targetHeight / 2);
                var shadow = target;
                shadow.Offset(shadowOffset, shadowOffset);
                canvas.Save();
                // Rotation is about the tile centre, and Save/Restore keeps each tile's transform
                // from leaking into the next; the black shadow is drawn first so the white image
                // sits on top.
                canvas.RotateDegrees((float)watermark.AngleDegrees, centerX, centerY);
                canvas.DrawImage(black, source, shadow, mixedOpacityPaint);
                canvas.DrawImage(white, source, target, whitePaint);
                canvas.Restore();
            }
        }

        return true;
    }
}
