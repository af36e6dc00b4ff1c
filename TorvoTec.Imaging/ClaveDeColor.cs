using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Imaging;

/// <summary>
/// Chroma key: recorta el color elegido de la foto y pone la foto del fondo detrás.
///
/// El recorte funciona en YCbCr: la luminancia se queda y solo la crominancia se mide contra el
/// color del telón.
///
/// Con un telón saturado decide el matiz (una ventana de grados alrededor del tono del telón) junto
/// con la saturación; con un telón casi sin color decide la distancia en CbCr al color del telón.
/// </summary>
public static class ClaveDeColor
{
    /// <summary>
    /// Ancho de la rampa, en unidades de CbCr, tras la tolerancia cuando el telón apenas tiene color.
    /// </summary>
    private const double FranjaDelBorde = 10.0;

    /// <summary>Unidades de CbCr por punto de tolerancia.</summary>
    private const double EscalaDeTolerancia = 1.28;

    /// <summary>Grados de la ventana de matiz por punto de tolerancia.</summary>
    private const double GradosPorPunto = 0.6;

    /// <summary>Grados del borde de la ventana con tolerancia 0.</summary>
    private const double BordeMinimo = 1.0;

    /// <summary>Cuánto crece el borde por cada grado de ventana.</summary>
    private const double BordePorGrado = 0.25;

    /// <summary>
    /// Por debajo de esta saturación el telón se mide por distancia al color, no por matiz.
    /// </summary>
    private const double SaturacionMinimaDelTelon = 12.0;

    /// <summary>
    /// Saturación, relativa a la del telón, por debajo de la que el píxel se conserva siempre; por
    /// encima de la segunda, decide solo el matiz.
    /// </summary>
    private const double SaturacionQueSeQueda = 0.20;
    /// <summary>
    /// Relative to the screen's saturation, pixels below 0.20 are kept and pixels above 0.35 are
    /// judged by hue alone. Between the two the result blends.
    /// </summary>
    private const double SaturacionQueSeQuita = 0.35;

    /// <summary>
    /// Pone <paramref name="fondo"/> detrás de la foto, quitándole el color de pantalla elegido.
    ///
    /// El resultado tiene el tamaño de <paramref name="foto"/>.
    /// </summary>
    public static SKBitmap? Componer(SKBitmap foto, SKBitmap? fondo, AjustesDeCroma ajustes,
        AjusteDeImagen encaje, SKBitmap? superposicion = null)
        => Componer(foto, fondo, ajustes, encaje, superposicion, out _);

    /// <param name="motivo">Por qué no se pudo componer; null cuando sí.</param>
    public static SKBitmap? Componer(SKBitmap foto, SKBitmap? fondo, AjustesDeCroma ajustes,
        AjusteDeImagen encaje, SKBitmap? superposicion, out string? motivo)
    {
        motivo = null;
        if (fondo is null) { motivo = "no hay ningún fondo que poner"; return null; }
        if (!SKColor.TryParse(ajustes.ColorDelTelon, out var telon)) { motivo = "no hay color elegido"; return null; }

        var (cbTelon, crTelon) = DeColor(telon);

        // Tolerance 0–100 maps to 0–128 CbCr units; 50 gives 64.
        var dentro = Math.Clamp(ajustes.Tolerancia, 0, 100) * EscalaDeTolerancia;

        var ancho = foto.Width;
        var alto = foto.Height;

        // Black shows wherever the background does not cover, for example the bars of the
        // fit-inside mode.
        var compuesta = new SKBitmap(ancho, alto, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var lienzo = new SKCanvas(compuesta))
        {
            lienzo.Clear(SKColors.Black);
            DibujarEncajado(lienzo, fondo, ancho, alto, encaje);
        }

        // The cut-out is Unpremul with per-pixel alpha, so drawing it over the background blends
        // the edges.
        var fuera = Recortar(foto, cbTelon, crTelon, dentro, ajustes.Tolerancia, telon);

        using (var lienzo = new SKCanvas(compuesta))
        {
            lienzo.DrawBitmap(fuera, 0, 0);
            if (superposicion is not null)
                DibujarEncajado(lienzo, superposicion, ancho, alto, AjusteDeImagen.Rellenar);
        }
        // Only the temporary cut-out is freed here. The caller owns the returned bitmap.
        fuera.Dispose();
        return compuesta;
    }

    private static SKBitmap Recortar(SKBitmap foto, double cbTelon, double crTelon,
        double dentro, int tolerancia, SKColor telon)
    {
        var ancho = foto.Width;
        var alto = foto.Height;
        var fuera = new SKBitmap(ancho, alto, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var origen = foto.Pixels;
        var destino = new SKColor[origen.Length];

        // La crominancia del telón, centrada en el gris neutro.
        var kCb = cbTelon - 128;
        var kCr = crTelon - 128;

        // Pure green (0,255,0) gives Cb ≈ 43.6 and Cr ≈ 21.3, a saturation of about 136, so it is
        // judged by hue.
        var saturacionDelTelon = Math.Sqrt(kCb * kCb + kCr * kCr);
        var tonoDelTelon = Math.Atan2(kCr, kCb);
        var porTono = saturacionDelTelon >= SaturacionMinimaDelTelon;

        // La ventana de matiz y su borde, en radianes.
        var p = Math.Clamp(tolerancia, 0, 100) * GradosPorPunto;
        // Tolerance 50 gives a 30° window with an 8.5° edge. Tolerance 100 gives 60° with 16°.
        var ventana = p * Math.PI / 180.0;
        var borde = (BordeMinimo + p * BordePorGrado) * Math.PI / 180.0;

        // Qué canal es del telón, para quitar su reflejo de lo que se queda.
        var canalDelTelon = telon.Green >= telon.Red && telon.Green >= telon.Blue ? 1 // verde del telón
            : telon.Blue >= telon.Red ? 2   // azul del telón
            : 0;                            // rojo del telón

        // Each row writes only its own slots in destino, so rows can run in parallel without
        // locks.
        Parallel.For(0, alto, y =>
        {
            var fila = y * ancho;
            for (var x = fila; x < fila + ancho; x++)
            {
                var pixel = origen[x];
                var (cb, cr) = DeColor(pixel);
                cb -= 128;
                cr -= 128;

                double cercania;
                double softness;
                if (porTono)
                {
                    // The remainder wraps the hue difference into −π…π, so the absolute value is
                    // the angular distance, 0…π.
                    var enDistintoTono = Math.Abs(Math.IEEERemainder(
                        Math.Atan2(cr, cb) - tonoDelTelon, 2.0 * Math.PI));

                    // Se queda lo que está fuera del matiz del telón y lo que apenas tiene color.
                    var saturacion = Math.Sqrt(cb * cb + cr * cr) / saturacionDelTelon;
                    var porMatiz = Rampa(enDistintoTono, ventana, ventana + borde);
                    var porSaturacion = 1 - Rampa(saturacion, SaturacionQueSeQueda, SaturacionQueSeQuita);

                    // A pixel is kept if it is either off-hue or nearly grey.
                    cercania = Math.Max(porMatiz, porSaturacion);

                    // El reflejo del telón se quita en lo saturado que cae cerca de su matiz.
                    softness = saturacion > SaturacionQueSeQueda
                        ? 1 - Rampa(enDistintoTono, ventana, ventana * 2.5)
                        : 0;
                }
                else
                {
                    // Telón casi sin color: decide la distancia en CbCr a su color.
                    cercania = Rampa(Math.Sqrt((cb - kCb) * (cb - kCb) + (cr - kCr) * (cr - kCr)),
                        dentro, dentro + FranjaDelBorde);
                    softness = 0;
                }

                // Fully removed pixels skip tint removal.
                if (cercania <= 0)
                {
                    destino[x] = SKColors.Transparent;
                    continue;
                }

                // Alpha is cercania scaled and rounded: 0.5 gives 128.
                destino[x] = QuitarElReflejo(pixel, canalDelTelon, softness).WithAlpha(
                    (byte)Math.Round(cercania * 255));
            }
        });

        fuera.Pixels = destino;
        return fuera;
    }

    /// <summary>0 antes de <paramref name="desde"/>, 1 después de <paramref name="hasta"/>.</summary>
    private static double Rampa(double valor, double desde, double hasta)
        => valor <= desde ? 0 : valor >= hasta ? 1 : (valor - desde) / (hasta - desde);

    /// <summary>
    /// Baja el canal del telón hacia el mayor de los otros dos, en la medida que marca
    /// <paramref name="cercania"/>, para quitar el reflejo del color del telón.
    /// </summary>
    private static SKColor QuitarElReflejo(SKColor p, int canal, double cercania)
    {
        // Zero strength returns the pixel unchanged.
        if (cercania <= 0) return p;

        int r = p.Red;
        int g = p.Green;
        int b = p.Blue;

        switch (canal)
        {
            // Lowers only a dominant channel toward the larger of the other two. For example g =
            // 200, r = 100, b = 80 at strength 0.5 gives g = 150. The channel never drops below
            // the others, so the byte cannot underflow.
            case 1: if (g > Math.Max(r, b)) g -= (int)Math.Round((g - Math.Max(r, b)) * cercania); break;
            case 2: if (b > Math.Max(r, g)) b -= (int)Math.Round((b - Math.Max(r, g)) * cercania); break;
            case 0: if (r > Math.Max(g, b)) r -= (int)Math.Round((r - Math.Max(g, b)) * cercania); break;
        }

        // Keeps the source alpha; the caller replaces it.
        return new SKColor((byte)r, (byte)g, (byte)b, p.Alpha);
    }

    private static (double cb, double cr) DeColor(SKColor c)
    {
        // Uses BT.601 luma weights, with Cb and Cr centred on 128.
        var y = 0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue;
        return (128 + 0.564 * (c.Blue - y), 128 + 0.713 * (c.Red - y));
    }

    public static void DibujarEncajado(SKCanvas lienzo, SKBitmap imagen, int ancho, int alto,
        AjusteDeImagen encaje)
    {
        using var pintura = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };

        // Stretch ignores the aspect ratio.
        if (encaje == AjusteDeImagen.Estirar)
        {
            lienzo.DrawBitmap(imagen, new SKRect(0, 0, ancho, alto), pintura);
            return;
        }

        var escalaX = (float)ancho / imagen.Width;
        var escalaY = (float)alto / imagen.Height;

        // Rellenar puede cortar; el otro modo siempre deja la imagen entera.
        var escala = encaje == AjusteDeImagen.Rellenar ? Math.Max(escalaX, escalaY) : Math.Min(escalaX, escalaY);

        // The image is centred. With the crop mode the offsets go negative and the overflow is
        // split evenly on both sides.
        var anchoDibujado = imagen.Width * escala;
        var altoDibujado = imagen.Height * escala;
        var izq = (ancho - anchoDibujado) / 2;
        var arriba = (alto - altoDibujado) / 2;

        lienzo.DrawBitmap(imagen, new SKRect(izq, arriba, izq + anchoDibujado, arriba + altoDibujado), pintura);
    }

    /// <summary>
    /// Lee la foto del disco, le quita la pantalla verde o azul y la guarda donde pide,
    /// en JPEG.
    ///
    /// Si no se pudo, devuelve la ruta de la foto tal cual.
    /// </summary>
    public static string AplicarAFichero(string rutaFoto, string rutaFondo, string destino,
        AjustesDeCroma ajustes, AjusteDeImagen encaje, string? rutaSuperposicion = null,
        Action<string>? avisar = null)
    {
        // Everything opened here is disposed in the finally block, on success, early return or
        // exception.
        SKBitmap? foto = null, fondo = null, capa = null, compuesta = null;
        try
        {
            foto = Imagenes.Abrir(rutaFoto);
            fondo = Imagenes.Abrir(rutaFondo);
            // On any failure the original photo path is returned, so the caller carries on with
            // the unkeyed photo.
            if (foto is null || fondo is null) return rutaFoto;

            // A missing overlay file is skipped without a warning.
            if (!string.IsNullOrWhiteSpace(rutaSuperposicion) && File.Exists(rutaSuperposicion))
                capa = Imagenes.Abrir(rutaSuperposicion);

            compuesta = Componer(foto, fondo, ajustes, encaje, capa, out var motivo);
            if (compuesta is null)
            {
                if (motivo is not null && avisar is not null) avisar($"Pantalla verde: {motivo}.");
                return rutaFoto;
            }

            using var imagen = SKImage.FromBitmap(compuesta);
            using var jpeg = imagen.Encode(SKEncodedImageFormat.Jpeg, 95);
            using var salida = File.Create(destino);
            jpeg.SaveTo(salida);
            return destino;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return rutaFoto;
        }
        finally
        {
            foto?.Dispose();
            fondo?.Dispose();
            capa?.Dispose();
            compuesta?.Dispose();
        }
    }
}
