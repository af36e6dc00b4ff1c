using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace TorvoTec.App.Controles;

/// <summary>Una moneta che gira — ma solo mentre si vede: nascosta o scaricata, si ferma.</summary>
public sealed partial class SpinningCoin : Image
{
    static readonly Lazy<(IReadOnlyList<BitmapSource> Frames, IReadOnlyList<TimeSpan> Durations)> Animation =
        new(Decode);

    const int FrameSide = 96;

    public SpinningCoin()
    {
        Stretch = System.Windows.Media.Stretch.Uniform;
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => BeginAnimation(SourceProperty, null);
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Start();
            else BeginAnimation(SourceProperty, null);
        };
    }

    void Start()
    {
        var (frames, durations) = Animation.Value;
        if (frames.Count == 0) return;
        // Così si vede una moneta già subito, prima ancora di cominciare l'animazione.
        Source = frames[0];
        if (!SystemParameters.ClientAreaAnimation || frames.Count == 1) return;

        var animazione = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        var tempo = TimeSpan.Zero;
        for (var i = 0; i < frames.Count; i++)
        {
            animazione.KeyFrames.Add(new DiscreteObjectKeyFrame(frames[i], KeyTime.FromTimeSpan(tempo)));
            tempo += durations[i];
        }
        animazione.Duration = tempo;
        animazione.Freeze();
        BeginAnimation(SourceProperty, animazione);
    }
}
