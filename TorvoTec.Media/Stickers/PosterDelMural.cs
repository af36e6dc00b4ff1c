using SkiaSharp;

namespace TorvoTec.Media.Stickers;

/// <summary>
/// El cartel del mural: todas las caricaturas del evento en un A3 vertical a 300 ppp.
/// </summary>
public static class PosterDelMural
{
    /// <summary>A3 a 300 ppp: 297×420 mm.</summary>
    public const int Ancho = 3508, Alto = 4961;

    /// <summary>Colores del cartel.</summary>
    private static readonly SKColor Fondo = new(247, 244, 238);
    private static readonly SKColor Tinta = new(30, 32, 33);
    private static readonly SKColor Marca = new(207, 48, 17);

    /// <summary>
    /// Cuadrícula de las copias en la zona dada. Se eligen las columnas que dejan
    /// las miniaturas más grandes sin salirse, cada una en vertical 2:3.
    /// </summary>
    public static (int Columnas, float Miniatura, float Alto, float Hueco) Reparto(int cuantas, float ancho, float alto)
    {
        var mejor = (Columnas: 1, Miniatura: 0f, Alto: 0f, Hueco: 0f);
        // Every column count from 1 to cuantas is tried. Only a strictly larger thumbnail wins, so
        // ties keep fewer columns. With cuantas 0, the result is one column of size 0.
        for (var columnas = 1; columnas <= cuantas; columnas++)
        {
            var filas = (int)Math.Ceiling(cuantas / (double)columnas);
            // The gap is 1.8% of the shorter side of the zone. On the poster zone of 3188×3981,
            // that is about 57.4.
            var hueco = Math.Min(ancho, alto) * 0.018f;
            var porColumna = (ancho - hueco * (columnas - 1)) / columnas;
            // Height is 3/2 of width, so the row height times 2/3 bounds the width. For 4 copies,
            // 2 columns give min(1565.3, 1307.9) = 1307.9, which beats 1 column (634.8) and 3
            // columns (1024.4).
            var porFila = (alto - hueco * (filas - 1)) / filas * 2f / 3f; // rectángulo 3:2
            var miniatura = Math.Min(porColumna, porFila);
            if (miniatura > mejor.Miniatura) mejor = (columnas, miniatura, miniatura * 3f / 2f, hueco);
        }
        return mejor;
    }

    /// <summary>Deja hecho el cartel a partir de las copias entregadas y devuelve cuántas lleva.</summary>
    public static int Crear(IReadOnlyList<string> copias, string titulo, string web, string destino, string? logo = null)
    {
        // Files that do not decode are skipped, and the returned count covers only the decoded
        // ones.
        var imagenes = copias.Select(SKBitmap.Decode).Where(b => b is not null).Cast<SKBitmap>().ToList();
        try
        {
            // When nothing decodes, no poster file is written.
            if (imagenes.Count == 0) return 0;

            using var salida = new SKBitmap(Ancho, Alto, false);
            using (var lienzo = new SKCanvas(salida))
            {
                lienzo.Clear(Fondo);

                // El nombre del evento: se encoge hasta que quepa a lo ancho, sin partirlo.
                using (var fuente = Letra(titulo, SKFontStyleWeight.Bold))
                using (var pintura = new SKPaint { Typeface = fuente, Color = Tinta, IsAntialias = true, TextAlign = SKTextAlign.Center })
                {
                    pintura.TextSize = 190;
                    while (pintura.TextSize > 60 && pintura.MeasureText(titulo) > Ancho - 320) pintura.TextSize -= 10;
                    lienzo.DrawText(titulo, Ancho / 2f, 360, pintura);
                }

                // El logo del evento al pie, o la web si no hay logo.
                if (!LogoDelEvento.Dibujar(lienzo, logo, new SKRect(Ancho / 2f - 700, Alto - 350, Ancho / 2f + 700, Alto - 160)))
                {
                    using var fuente = Letra(web, SKFontStyleWeight.SemiBold);
                    using var pintura = new SKPaint { Typeface = fuente, Color = Marca, IsAntialias = true, TextAlign = SKTextAlign.Center, TextSize = 90 };
                    lienzo.DrawText(web, Ancho / 2f, Alto - 160, pintura);
                }

                // El mural: lo que queda entre la cabecera y el pie, en cuadrícula.
                var zona = new SKRect(160, 580, Ancho - 160, Alto - 400);
                var (columnas, miniatura, altoMini, hueco) = Reparto(imagenes.Count, zona.Width, zona.Height);
                var filas = (int)Math.Ceiling(imagenes.Count / (double)columnas);
                // The whole grid is centered vertically in the zone.
                var y0 = zona.Top + (zona.Height - (filas * altoMini + (filas - 1) * hueco)) / 2f;

                using var sombra = new SKPaint { Color = new SKColor(0, 0, 0, 38), IsAntialias = true, MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, hueco / 4f) };
                using var borde = new SKPaint { Color = SKColors.White, IsAntialias = true };
                using var foto = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
                var radio = miniatura * 0.04f;
                for (var fila = 0; fila < filas; fila++)
                {
                    // The last row may be short, and it is centered on its own.
                    var enFila = Math.Min(columnas, imagenes.Count - fila * columnas);
                    var x = zona.Left + (zona.Width - (enFila * miniatura + (enFila - 1) * hueco)) / 2f;
                    for (var columna = 0; columna < enFila; columna++)
                    {
                        var caricatura = imagenes[fila * columnas + columna];
                        var caja = new SKRect(x, y0, x + miniatura, y0 + altoMini);
                        // The shadow is shifted down by a fifth of the gap, and its blur is a
                        // quarter of the gap.
                        lienzo.DrawRoundRect(new SKRect(caja.Left, caja.Top + hueco / 5, caja.Right, caja.Bottom + hueco / 5), radio, radio, sombra);
                        lienzo.DrawRoundRect(caja, radio, radio, borde);
                        // This leaves a white border of 4% of the thumbnail width around the
                        // image.
                        var dentro = SKRect.Inflate(caja, -miniatura * 0.04f, -miniatura * 0.04f);
                        lienzo.DrawBitmap(caricatura, Ajustar(caricatura, dentro), foto);
                        x += miniatura + hueco;
                    }
                    y0 += altoMini + hueco;
                }
            }

            using var imagen = SKImage.FromBitmap(salida);
            using var jpg = imagen.Encode(SKEncodedImageFormat.Jpeg, 92);
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            File.WriteAllBytes(destino, jpg.ToArray());
            return imagenes.Count;
        }
        finally
        {
            // Bitmaps are disposed on every exit, including the early return of 0 and exceptions.
            foreach (var b in imagenes) b.Dispose();
        }
    }

    private static SKRect Ajustar(SKBitmap imagen, SKRect caja)
    {
        var escala = Math.Min(caja.Width / imagen.Width, caja.Height / imagen.Height);
        var ancho = imagen.Width * escala;
        var alto = imagen.Height * escala;
        return SKRect.Create(caja.MidX - ancho / 2, caja.MidY - alto / 2, ancho, alto);
    }

    /// <summary>Letra del sistema capaz de pintar el texto: un cartel no puede quedarse en cuadraditos.</summary>
    private static SKTypeface Letra(string texto, SKFontStyleWeight peso)
    {
        var estilo = new SKFontStyle(peso, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        var letra = SKTypeface.FromFamilyName("Segoe UI", estilo);
        var caracter = texto.FirstOrDefault(c => !char.IsWhiteSpace(c) && !letra.ContainsGlyph(c));
        // '\0' from FirstOrDefault means every character has a glyph in this face.
        if (caracter == default) return letra;
        var respaldo = SKFontManager.Default.MatchCharacter(null, estilo, null, caracter);
        if (respaldo is null) return letra;
        letra.Dispose();
        return respaldo;
    }
}
