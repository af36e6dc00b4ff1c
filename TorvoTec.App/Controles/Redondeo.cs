using System.Windows;

namespace TorvoTec.App.Controles;

/// <summary>
/// El redondeo de la interfaz, común a todas las ventanas: un radio normal y otro compacto.
/// </summary>
public static class Redondeo
{
    /// <summary>Los radios normal y compacto, en píxeles.</summary>
    public const double Normal = 16, Compacto = 11;

    /// <summary>El alto al que corresponde el <see cref="Normal"/> de 16. Se escala
    /// linealmente con el alto de cada pastilla, pero nunca por debajo de 2 px, para que
    /// los botones muy bajos conserven unas esquinas apenas visibles en vez de quedar rectos.</summary>
    public const double AltoDeReferencia = 52;

    /// <summary>
    /// Attached, so any element can carry it. The default is a uniform 16 on every corner, not the
    /// height-scaled value from ParaAlto: a 26 px pill would get 26 * 16 / 52 = 8.
    /// </summary>
    public static readonly DependencyProperty RadioProperty =
        DependencyProperty.RegisterAttached(
            "Radio",
            typeof(CornerRadius),
            typeof(Redondeo),
            new FrameworkPropertyMetadata(new CornerRadius(Normal)));

    public static CornerRadius GetRadio(DependencyObject objeto) =>
        (CornerRadius)objeto.GetValue(RadioProperty);

    public static void SetRadio(DependencyObject objeto, CornerRadius valor) =>
        objeto.SetValue(RadioProperty, valor);

    /// <summary>El radio que convendría a una pastilla de ese alto,
    /// escalado de la referencia del 52 y con un suelo de 2 px.</summary>
    public static double ParaAlto(double alto) => Math.Max(2, alto * Normal / AltoDeReferencia);
}
