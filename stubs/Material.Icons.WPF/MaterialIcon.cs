// Stand-in for the Material.Icons.WPF package (its MaterialIcon control), which NuGet does not serve
// here. Only what TorvoTec calls: a control with a nullable Kind that draws the icon's path from the
// served Material.Icons package (MaterialIconDataProvider.GetData), filled with Foreground.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Material.Icons.WPF;

public class MaterialIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(MaterialIconKind?), typeof(MaterialIcon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((MaterialIcon)d)._figura = null));

    private Geometry? _figura;

    static MaterialIcon()
    {
        ForegroundProperty.OverrideMetadata(typeof(MaterialIcon),
            new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
        FocusableProperty.OverrideMetadata(typeof(MaterialIcon), new FrameworkPropertyMetadata(false));
    }

    public MaterialIconKind? Kind
    {
        get => (MaterialIconKind?)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Los iconos de Material miden 24x24; sin tamaño dado, ese.
        double ancho = double.IsInfinity(constraint.Width) ? 24 : constraint.Width;
        double alto = double.IsInfinity(constraint.Height) ? 24 : constraint.Height;
        double lado = Math.Min(ancho, alto);
        return new Size(lado, lado);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Kind is not { } kind) return;
        _figura ??= Geometry.Parse(MaterialIconDataProvider.GetData(kind));
        double lado = Math.Min(ActualWidth, ActualHeight);
        if (lado <= 0) return;
        double escala = lado / 24.0;
        dc.PushTransform(new TranslateTransform((ActualWidth - lado) / 2, (ActualHeight - lado) / 2));
        dc.PushTransform(new ScaleTransform(escala, escala));
        dc.DrawGeometry(Foreground, null, _figura);
        dc.Pop();
        dc.Pop();
    }
}
