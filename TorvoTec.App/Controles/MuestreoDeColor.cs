using SkiaSharp;

namespace TorvoTec.App.Controles;

/// <summary>El cuentagotas: el color de la imagen bajo un clic sobre la vista que la enseña.</summary>
public static class MuestreoDeColor
{
    /// <summary>
    ///     El color (#RRGGBB) del píxel de <paramref name="imagen"/> bajo el punto (<paramref name="x"/>,
    ///     <paramref name="y"/>) de una vista de <paramref name="anchoVista"/> × <paramref name="altoVista"/>
    ///     que la enseña entera y centrada (Stretch="Uniform"). Null si el punto cae en las barras de
    ///     fuera de la imagen.
    /// </summary>
    public static string? HexBajoElClic(SKBitmap imagen, double x, double y, double anchoVista, double altoVista)
    {
        if (imagen.Width < 1 || imagen.Height < 1 || anchoVista <= 0 || altoVista <= 0) return null;
        var escala = Math.Min(anchoVista / imagen.Width, altoVista / imagen.Height);
        var px = (x - (anchoVista - imagen.Width * escala) / 2) / escala;
        var py = (y - (altoVista - imagen.Height * escala) / 2) / escala;
        if (px < 0 || py < 0 || px >= imagen.Width || py >= imagen.Height) return null;
        var color = imagen.GetPixel((int)px, (int)py);
        return $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";
    }
}
