using SkiaSharp;
using TorvoTec.Core.Modelo;
using System.Collections.Generic;
using System.Linq;

namespace TorvoTec.Imaging;

// Dibuja sobre la foto las capas de imagen y de figura. El texto lo pinta PintorDeTexto.
public static class PintorDeCapas
{
    public const double GrosorDeLineaPorDefecto = 4;

    // Los puntos de la estrella — compartidos con el lienzo para pintarla igual en el papel.
    public static IReadOnlyList<(float X, float Y)> PuntosDeEstrella { get; } = CalcularEstrella();

    // La caja de la capa como rectángulo.
    internal static SKRect Recuadro(Capa capa)
        => new((float)capa.X, (float)capa.Y, (float)(capa.X + capa.Ancho), (float)(capa.Y + capa.Alto));

    // Gira el lienzo alrededor del centro de la capa mientras se pinta.
    internal static void ConGiro(SKCanvas pincel, Capa capa, System.Action pintar)
    {
        pincel.Save();

        // Turns under a hundredth of a degree are skipped. Save and Restore keep the rotation from
        // carrying over to later layers.
        if (System.Math.Abs(capa.RotacionGrados) > 0.01)
        {
            pincel.RotateDegrees(
                (float)capa.RotacionGrados,
                (float)(capa.X + capa.Ancho / 2.0),
                (float)(capa.Y + capa.Alto / 2.0));
        }

        pintar();

        pincel.Restore();
    }

    internal static void PintarImagen(SKCanvas pincel, SKRect caja, CapaImagen capa)
    {
        using SKBitmap? imagen = Imagenes.Abrir(capa.Ruta);
        // A missing image or an empty box draws nothing.
        if (imagen is null || caja.Width <= 0 || caja.Height <= 0)
        {
            return;
        }

        using SKPaint pintura = new()
        {
            FilterQuality = SKFilterQuality.High,
            IsAntialias = true,
            Color = SKColors.White.WithAlpha(Alfa(capa.Opacidad))
        };

        switch (capa.Ajuste)
        {
            case "estirar":
                pincel.DrawBitmap(imagen, caja, pintura);
                break;
            case "rellenar":
                pincel.Save();
                // The anti-aliased clip trims the parts of the covering image that spill past the
                // box.
                pincel.ClipRect(caja, SKClipOperation.Intersect, true);
                pincel.DrawBitmap(imagen, Centrado(caja, imagen, System.Math.Max), pintura);
                pincel.Restore();
                break;
            default: // "encajar", también el respaldo de un valor suelto
                pincel.DrawBitmap(imagen, Centrado(caja, imagen, System.Math.Min), pintura);
                break;
        }
    }

    internal static void PintarFigura(SKCanvas pincel, SKRect caja, CapaFigura capa)
    {
        byte alfa = Alfa(capa.Opacidad);
        if (alfa == 0)
        {
            return;
        }

        // Con opacidad a medias, la figura se pinta entera sobre una capa y ésta se mezcla
        // con el fondo con esa opacidad; así el trazo no marca dentro y fuera a distinto nivel.
        bool dentroDeCapa = alfa < 255;
        // At full opacity no layer is opened, and each SaveLayer here is matched by the Restore
        // below.
        if (dentroDeCapa)
        {
            using SKPaint transparencia = new() { Color = SKColors.White.WithAlpha(alfa) };
            pincel.SaveLayer(transparencia);
        }

        if (capa.Forma == "linea")
        {
            PintarLinea(pincel, caja, capa);
        }
        else
        {
            PintarForma(pincel, caja, capa);
        }

        if (dentroDeCapa)
        {
            pincel.Restore();
        }
    }

    // La línea del lienzo: un rectángulo a lo ancho de la caja, de alto el grosor del trazo,
    // centrado; el color que la pinta es el del trazo, no el de relleno.
    private static void PintarLinea(SKCanvas pincel, SKRect caja, CapaFigura capa)
    {
        float grosor = (float)(capa.Trazo?.Grosor ?? GrosorDeLineaPorDefecto);
        if (grosor <= 0)
        {
            return;
        }

        // Without a stroke, the line takes the fill colour and the default thickness of 4.
        SKColor color = capa.Trazo is not null
            ? CompositorDePlantilla.Color(capa.Trazo.Color, SKColors.Black)
            : CompositorDePlantilla.Color(capa.ColorRelleno, SKColors.Black);

        using SKPaint pintura = new()
        {
            Color = color,
            IsAntialias = true
        };

        pincel.DrawRect(
            new SKRect(caja.Left, caja.MidY - grosor / 2, caja.Right, caja.MidY + grosor / 2),
            pintura);
    }

    private static void PintarForma(SKCanvas pincel, SKRect caja, CapaFigura capa)
    {
        using SKPath forma = Forma(caja, capa);

        using (SKPaint relleno = new()
        {
            Color = CompositorDePlantilla.Color(capa.ColorRelleno, SKColors.Black),
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        })
        {
            pincel.DrawPath(forma, relleno);
        }

        // The outline is drawn after the fill so it lies on top. It is centred on the path, so
        // half its width falls outside the box.
        if (capa.Trazo is { Grosor: > 0 } trazo)
        {
            using SKPaint borde = new()
            {
                Color = CompositorDePlantilla.Color(capa.Trazo.Color, SKColors.Black),
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)capa.Trazo.Grosor,
                StrokeJoin = SKStrokeJoin.Miter
            };

            pincel.DrawPath(forma, borde);
        }
    }

    private static SKPath Forma(SKRect caja, CapaFigura capa)
    {
        SKPath path = new();

        switch (capa.Forma)
        {
            case "elipse":
                path.AddOval(caja);
                break;
            case "redondeado":
                // The radius is capped at half the shorter side, so an 80×40 box with radius 50 is
                // drawn with radius 20.
                float radio = (float)System.Math.Clamp(capa.RadioEsquinas, 0, System.Math.Min(caja.Width, caja.Height) / 2);
                path.AddRoundRect(caja, radio, radio);
                break;
            case "triangulo":
                path.MoveTo(caja.MidX, caja.Top);
                path.LineTo(caja.Right, caja.Bottom);
                path.LineTo(caja.Left, caja.Bottom);
                path.Close();
                break;
            case "estrella":
                for (int i = 0; i < PuntosDeEstrella.Count; i++)
                {
                    var (x, y) = PuntosDeEstrella[i];
                    SKPoint punto = new(caja.Left + x * caja.Width, caja.Top + y * caja.Height);
                    if (i == 0)
                    {
                        path.MoveTo(punto);
                    }
                    else
                    {
                        path.LineTo(punto);
                    }
                }
                path.Close();
                break;
            default: // "rectangulo", también el respaldo de un valor suelto
                path.AddRect(caja);
                break;
        }

        return path;
    }

    // Cinco puntas, radio 1 fuera y 0,5 dentro; los puntos se normalizan a la caja, de 0 a 1
    // en cada eje, para que toda la estrella quede dentro de ella.
    private static List<(float X, float Y)> CalcularEstrella()
    {
        List<(double X, double Y)> sinNormalizar = [];
        for (int i = 0; i < 10; i++)
        {
            double radio = i % 2 == 0 ? 1.0 : 0.5;
            double angulo = (-90 + i * 36) * System.Math.PI / 180.0; // la primera punta arriba
            sinNormalizar.Add((radio * System.Math.Cos(angulo), radio * System.Math.Sin(angulo)));
        }

        double minX = sinNormalizar.Min(p => p.X), maxX = sinNormalizar.Max(p => p.X);
        double minY = sinNormalizar.Min(p => p.Y), maxY = sinNormalizar.Max(p => p.Y);

        // Outer tips sit at -90°, -18°, 54°, 126° and 198°, so X spans ±0.951 and Y runs from -1
        // to 0.809. After scaling, the top tip lands at (0.5, 0) and the star touches all four
        // edges of the box.
        return sinNormalizar
            .Select(p => ((float)((p.X - minX) / (maxX - minX)), (float)((p.Y - minY) / (maxY - minY))))
            .ToList();
    }

    private static SKRect Centrado(SKRect caja, SKBitmap imagen, System.Func<float, float, float> elegir)
    {
        // Min fits the whole image inside the box and Max covers the box. For a 200×100 box and a
        // 400×400 image, Min gives 0.25 (a centred 100×100) and Max gives 0.5 (a 200×200 that the
        // caller's clip trims).
        float escala = elegir(caja.Width / imagen.Width, caja.Height / imagen.Height);
        float ancho = imagen.Width * escala, alto = imagen.Height * escala;
        return new SKRect(
            caja.MidX - ancho / 2, caja.MidY - alto / 2,
            caja.MidX + ancho / 2, caja.MidY + alto / 2);
    }

    /// <summary>
    /// Out-of-range opacity is clamped first, so 0.5 gives 128 and 1.2 gives 255.
    /// </summary>
    private static byte Alfa(double opacidad)
        => (byte)System.Math.Round(System.Math.Clamp(opacidad, 0, 1) * 255);
}
