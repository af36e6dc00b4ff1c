using System.Windows;
using System.Windows.Controls;

namespace TorvoTec.App.Controles;

/// <summary>
/// Una fila suelta reparte el ancho entre todas sus casillas: con pocas, quedan
/// enormes. Esta rejilla lo hace al revés: pone tantas columnas de al menos
/// <see cref="AnchoMinimo"/> como caben en el ancho disponible. El
/// <see cref="ColumnasMaximas"/> evita que en una ventana muy ancha haya más
/// columnas de la cuenta.
/// </summary>
public sealed class RejillaAdaptable : Panel
{
    public static readonly DependencyProperty AnchoMinimoProperty =
        DependencyProperty.Register(nameof(AnchoMinimo), typeof(double), typeof(RejillaAdaptable),
            new FrameworkPropertyMetadata(300.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty SeparacionProperty =
        DependencyProperty.Register(nameof(Separacion), typeof(double), typeof(RejillaAdaptable),
            new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ColumnasMaximasProperty =
        DependencyProperty.Register(nameof(ColumnasMaximas), typeof(int), typeof(RejillaAdaptable),
            new FrameworkPropertyMetadata(int.MaxValue, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double AnchoMinimo { get => (double)GetValue(AnchoMinimoProperty); set => SetValue(AnchoMinimoProperty, value); }

    public double Separacion { get => (double)GetValue(SeparacionProperty); set => SetValue(SeparacionProperty, value); }

    public int ColumnasMaximas { get => (int)GetValue(ColumnasMaximasProperty); set => SetValue(ColumnasMaximasProperty, value); }

    /// <summary>Cuántas columnas caben en el ancho dado; se puede calcular sin el panel.</summary>
    public static int Columnas(double ancho, double anchoMinimo, double separacion, int maximas)
    {
        // Con ancho infinito la división daría un total absurdo y el paso a int no valdría.
        if (double.IsInfinity(ancho) || ancho <= 0 || anchoMinimo <= 0) return 1;
        // n columns need n * min + (n - 1) * sep, so the gap is added to both sides. With 630, 300
        // and 12 that is 642 / 312 = 2. Max(1, maximas) keeps Clamp's upper bound at least 1.
        return Math.Clamp((int)Math.Floor((ancho + separacion) / (anchoMinimo + separacion)), 1, Math.Max(1, maximas));
    }

    /// <summary>Con el ancho infinito dividir da infinito, y medir cualquier cosa con
    /// infinito da NaN: <see cref="AnchoMinimo"/> es el ancho de la celda cuando no hay límite.</summary>
    private double AnchoDeColumna(double ancho, int columnas) =>
        double.IsInfinity(ancho)
            ? AnchoMinimo
            : Math.Max(0, (ancho - Separacion * (columnas - 1)) / columnas);

    protected override Size MeasureOverride(Size disponible)
    {
        var columnas = Columnas(disponible.Width, AnchoMinimo, Separacion, ColumnasMaximas);
        // With 630 px and 2 columns, each cell is (630 - 12) / 2 = 309.
        var ancho = AnchoDeColumna(disponible.Width, columnas);

        double alto = 0, altoDeFila = 0;
        var contadas = 0;
        foreach (UIElement h in InternalChildren)
        {
            // Collapsed children are measured too, then skipped. Like ArrangeOverride, they take
            // no cell.
            h.Measure(new Size(ancho, double.PositiveInfinity));
            if (h.Visibility == Visibility.Collapsed) continue;

            altoDeFila = Math.Max(altoDeFila, h.DesiredSize.Height);
            // A row closes after every columnas visible children, and each closed row adds its
            // gap.
            if (++contadas % columnas == 0)
            {
                alto += altoDeFila + Separacion;
                altoDeFila = 0;
            }
        }
        // With 5 visible children in 2 columns, the partial last row adds its height. When the
        // count divides exactly, the gap added after the last full row is taken back.
        if (contadas % columnas != 0)
            alto += altoDeFila;
        else if (contadas > 0)
            alto -= Separacion;// tras la última fila no hay separación

        // With unlimited width, only the columns actually used are reported: 2 children at 300 +
        // 12 give 612.
        var total = double.IsInfinity(disponible.Width)
            ? Math.Min(contadas, columnas) * (ancho + Separacion) - Separacion
            : disponible.Width;
        return new Size(Math.Max(0, total), Math.Max(0, alto));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var columnas = Columnas(final.Width, AnchoMinimo, Separacion, ColumnasMaximas);
        var ancho = AnchoDeColumna(final.Width, columnas);
        var hijos = InternalChildren.Cast<UIElement>().Where(h => h.Visibility != Visibility.Collapsed).ToList();

        double y = 0;
        for (var inicio = 0; inicio < hijos.Count; inicio += columnas)
        {
            var fila = hijos.Skip(inicio).Take(columnas).ToList();
            // fila is never empty here, so Max has values. All cells in a row share the tallest
            // height.
            var alto = fila.Max(h => h.DesiredSize.Height);

            for (var i = 0; i < fila.Count; i++)
                fila[i].Arrange(new Rect(i * (ancho + Separacion), y, ancho, alto));

            y += alto + Separacion;
        }
        return final;
    }
}
