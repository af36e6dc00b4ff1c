using SkiaSharp;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Imaging;

/// <summary>
/// La cara de la plantilla, como imagen.
/// <para>
/// Para quien elige: una ficha solo con nombre y "4 fotos" no dice nada del
/// aspecto; la cara de la plantilla enseña cómo es.
/// </para>
/// </summary>
public static class VistaPreviaDePlantilla
{
    public const string NombreDelFichero = "vista_previa.png";

    private static readonly SKColor[] ColoresDeHueco =
    {
        new SKColor(0xE8, 0x3A, 0x4F), new SKColor(0x9B, 0xD1, 0x4A),
        new SKColor(0x4F, 0xC3, 0xBE), new SKColor(0xE8, 0xA8, 0x3A),
    };

    /// <summary>
    /// Ruta de la vista previa guardada en la carpeta de la plantilla. Se vuelve a
    /// dibujar si falta o es más vieja que la definición de la plantilla; null si
    /// no se puede leer ni escribir.
    /// </summary>
    public static string? Obtener(Plantilla plantilla, string carpetaDeLaPlantilla, int altoMaximo = 150)
    {
        string fichero    = Path.Combine(carpetaDeLaPlantilla, NombreDelFichero);
        string definicion = Path.Combine(carpetaDeLaPlantilla, "plantilla.json");

        try
        {
            // Reuse rule: the PNG counts as current if it is not older than plantilla.json. With
            // no plantilla.json, an existing PNG is always reused.
            if (File.Exists(fichero) &&
                (!File.Exists(definicion) || File.GetLastWriteTimeUtc(fichero) >= File.GetLastWriteTimeUtc(definicion)))
            {
                return fichero;
            }

            Directory.CreateDirectory(carpetaDeLaPlantilla);
            using var mapa = Dibujar(plantilla, altoMaximo);
            using var png  = mapa.Encode(SKEncodedImageFormat.Png, 100);
            using var salida = File.Create(fichero);
            png.SaveTo(salida);
            return fichero;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only read or write failures give null; other exceptions propagate.
            return null;
        }
    }

    /// <summary>Dibuja la plantilla con sus capas, en el orden en que se apilan.</summary>
    public static SKBitmap Dibujar(Plantilla plantilla, int altoMaximo = 150)
    {
        // Max(1) avoids dividing by zero. 1200x1800 at altoMaximo 150 gives scale 0.0833 and a
        // width of 100.
        int ancho = Math.Max(1, plantilla.AnchoPx), alto = Math.Max(1, plantilla.AltoPx);
        float escala = altoMaximo / (float)alto;
        var mapa = new SKBitmap(Math.Max(1, (int)Math.Round(ancho * escala)), altoMaximo,
                                SKColorType.Bgra8888, SKAlphaType.Premul);

        using var pincel = new SKCanvas(mapa);
        // White goes underneath so a translucent background blends over white. An unparseable
        // colour falls back to white.
        pincel.Clear(SKColors.White);
        pincel.DrawColor(Color(plantilla.ColorDeFondo, SKColors.White), SKBlendMode.SrcOver);
        // Scale after filling, so the layers draw in template pixel coordinates.
        pincel.Scale(escala);
        int secuencia = 0;

        // Hidden layers are skipped. List order is stacking order, so later layers end up on top.
        foreach (var capa in plantilla.Capas.Where(c => c.Visible))
        {
            SKRect destino = PintorDeCapas.Recuadro(capa);
            PintorDeCapas.ConGiro(pincel, capa, () =>
            {
                switch (capa)
                {
                    // A positive Indice keeps its own number. Otherwise slots are numbered in
                    // order of appearance, starting at 1.
                    case CapaFoto foto:    DibujarHueco(pincel, destino, foto.Indice > 0 ? foto.Indice : ++secuencia); break;
                    case CapaImagen png:   PintorDeCapas.PintarImagen(pincel, destino, png); break;
                    case CapaTexto texto:  PintorDeTexto.Pintar(pincel, destino, texto, texto.Texto); break;
                    case CapaFigura forma: PintorDeCapas.PintarFigura(pincel, destino, forma); break;
                }
            });
        }
        return mapa;
    }

    /// <summary>
    /// El hueco de una foto: un rectángulo de color con su número en el centro.
    /// </summary>
    private static void DibujarHueco(SKCanvas pincel, SKRect destino, int numero)
    {
        // Colours cycle every four: slot 5 reuses the first. numero is always at least 1 here.
        using (var hueco = new SKPaint { Color = ColoresDeHueco[(numero - 1) % ColoresDeHueco.Length] })
        {
            pincel.DrawRect(destino, hueco);
        }
        using var cifra = new SKPaint
        {
            Color = SKColors.White, IsAntialias = true,
            TextAlign = SKTextAlign.Center, TextSize = Math.Min(destino.Height, destino.Width) * 0.45f,
        };
        // The y is the baseline, so it is lowered by part of the text size to put the digit near
        // the middle.
        pincel.DrawText(numero.ToString(), destino.MidX, destino.MidY + cifra.TextSize * 0.36f, cifra);
    }

    private static SKColor Color(string texto, SKColor porDefecto)
        => SKColor.TryParse(texto, out var color) ? color : porDefecto;
}
