/*
 * Plays a looping frame animation on the Image Source. The frames and durations come from Decode,
 * which runs once, lazily, and all instances share its result. The animation starts on load or
 * when the control becomes visible, and is removed on unload or when it is hidden.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace TorvoTec.App.Controles;

/// <summary>Una moneda que gira, pero solo mientras se ve: oculta o descargada, se para.</summary>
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
        // Así se ve una moneda enseguida, antes incluso de empezar la animación.
        Source = frames[0];
        // If client-area animations are turned off in the system settings, or there is only one
        // frame, the coin stays on its first frame.
        if (!SystemParameters.ClientAreaAnimation || frames.Count == 1) return;

        var animacion = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        var tiempo = TimeSpan.Zero;
        for (var i = 0; i < frames.Count; i++)
        {
            animacion.KeyFrames.Add(new DiscreteObjectKeyFrame(frames[i], KeyTime.FromTimeSpan(tiempo)));
            // Each frame starts where the previous ones end: durations of 40, 40 and 60 ms give
            // key times of 0, 40 and 80 ms and a 140 ms cycle.
            tiempo += durations[i];
        }
        animacion.Duration = tiempo;
        animacion.Freeze();
        BeginAnimation(SourceProperty, animacion);
    }
}
