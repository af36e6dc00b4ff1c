using SkiaSharp;

namespace TorvoTec.Imaging;

// La escala, en mitades sucesivas hasta un octavo, a la que se puede reducir una foto sin
// quedar por debajo del ancho y el alto que se necesitan ni de que su lado mayor baje del
// lado mínimo.
public static class ReduccionDeFoto
{
    /// <summary>
    /// Default minimum for the longer side, in pixels.
    /// </summary>
    public const int LadoMinimo = 3000;

    public static float Escala(int ancho, int alto, double necesitaAncho, double necesitaAlto,
        int ladoMinimo = LadoMinimo)
    {
        float escala = 1f;

        // Halves at most three times: 1, 0.5, 0.25, 0.125. A 6000x4000 photo needing 1200x800
        // stops at 0.5, because at 0.25 its longer side would be 1500, under 3000.
        while (escala > 0.125f)
        {
            float otra = escala / 2;

            // When any limit would be broken, the previous scale is kept, so a photo already too
            // small stays at 1.
            if (ancho * otra < necesitaAncho || alto * otra < necesitaAlto || System.Math.Max(ancho, alto) * otra < ladoMinimo)
            {
                break;
            }

            escala = otra;
        }

        return escala;
    }

    // Escribe en destino la foto reducida a esa escala, ya derecha, y devuelve su ruta; si no
    // hace falta reducirla o no se puede, la ruta de la original, que no se toca.
    public static string AplicarAFichero(string ruta, string destino, double necesitaAncho, double necesitaAlto)
    {
        try
        {
            using var codec = SKCodec.Create(ruta);
            if (codec is null) return ruta;

            var origen = codec.EncodedOrigin;
            bool deLado = origen >= SKEncodedOrigin.LeftTop;
            // Rotated photos swap the stored dimensions, so the needs are compared against the
            // upright image.
            int ancho = deLado ? codec.Info.Height : codec.Info.Width;
            int alto = deLado ? codec.Info.Width : codec.Info.Height;

            float escala = Escala(ancho, alto, necesitaAncho, necesitaAlto);
            // At scale 1 nothing is written and the original path is returned.
            if (escala >= 1f) return ruta;

            // El JPEG se decodifica ya a la escala; lo que el formato no sabe reducir al leer se
            // reduce después.
            int anchoFinal = System.Math.Max(1, (int)System.Math.Round(codec.Info.Width * escala));
            int altoFinal = System.Math.Max(1, (int)System.Math.Round(codec.Info.Height * escala));
            // GetScaledDimensions gives what the codec can decode natively, which may be larger
            // than asked.
            var leida = SKBitmap.Decode(codec, codec.Info.WithSize(codec.GetScaledDimensions(escala)));
            if (leida is null) return ruta;
            // Up to one pixel of rounding is tolerated before resizing.
            if (System.Math.Abs(leida.Width - anchoFinal) > 1 || System.Math.Abs(leida.Height - altoFinal) > 1)
            {
                var ajustada = leida.Resize(new SKImageInfo(anchoFinal, altoFinal),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                leida.Dispose();
                if (ajustada is null) return ruta;
                leida = ajustada;
            }

            // Enderezar returns leida itself or disposes it, and this using covers whichever
            // bitmap comes back.
            using var derecha = Imagenes.Enderezar(leida, origen);
            Nitidez.GuardarJpeg(derecha, destino);
            return destino;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
                                          or System.ArgumentException or System.InvalidOperationException)
        {
            return ruta;
        }
    }
}
