/*
 * Declares immutable records for a subscription plan's feature flags and its watermark settings;
 * WatermarkPolicy gives defaults for every value except IsEnabled.
 */
namespace TorvoTec.Cuenta.Subscriptions;

internal sealed record SubscriptionPlan(
    string Id,
    bool RemovesWatermark,
    bool HasUnlimitedFinalizedOutputs,
    WatermarkPolicy Watermark);

internal sealed record WatermarkPolicy(
    bool IsEnabled,
    double Opacity = 0.18,
    double AngleDegrees = -24,
    double RelativeFontSize = 0.075,
    double TileWidthRatio = 0.48,
    double TileHeightRatio = 0.22,
    double TargetWatermarkRatio = 0, double VerticalOffset = 0, double MinimumBrightness = 0, double ShadowStrength = 0);
