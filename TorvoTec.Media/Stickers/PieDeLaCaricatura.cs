/*
 * Produces a copy of the caricature with a white caption band beneath it holding up to three
 * centred lines: the name in bold, the message in guillemets wrapped over at most two rows, and
 * the title in a lighter colour. Each text gets its own paint from Pintura, which swaps in a
 * fallback typeface when the first font lacks a character. Ajustar and Partir shorten or wrap the
 * text to the width left inside the margins. The band height is derived from the collected lines,
 * and everything is written as PNG. Paints and typefaces are disposed in the finally block,
 * whether the method succeeds or not.
 */
using SkiaSharp;

namespace TorvoTec.Media.Stickers;

/// <summary>
/// El rótulo bajo la caricatura: el nombre, el mensaje y el título.
/// </summary>
public static class PieDeLaCaricatura
{
    // Colores del rótulo.
    private static readonly SKColor Tinta = new(40, 40, 48);
    private static readonly SKColor Tenue = new(110, 112, 120);

    /// <summary>
    /// Guarda en el destino la caricatura con el rótulo debajo: nombre, mensaje y
    /// título, los que haya. Devuelve si se ha escrito.
    /// </summary>
    public static bool Componer(string caricatura, string destino, string? titulo, string? nombre, string? mensaje)
    {
        // When all three texts are blank, nothing is decoded or written.
        if (string.IsNullOrWhiteSpace(titulo) && string.IsNullOrWhiteSpace(nombre) && string.IsNullOrWhiteSpace(mensaje))
            return false;
        using var caricaturaBitmap = SKBitmap.Decode(caricatura);
        if (caricaturaBitmap is null) return false;

        var ancho = caricaturaBitmap.Width;
        // The margin is 6% of the width on each side. For a 1000 px image that gives a 60 px
        // margin and an 880 px text area.
        var margen = ancho * 0.06f;
        var area = ancho - 2 * margen;

        var lineas = new List<(string Texto, SKPaint Paint)>();
        try
        {
            if (!string.IsNullOrWhiteSpace(nombre))
            {
                var paint = Pintura(nombre, ancho * 0.075f, SKFontStyleWeight.Bold, Tinta);
                lineas.Add((Ajustar(nombre, paint, area), paint));
            }
            if (!string.IsNullOrWhiteSpace(mensaje))
            {
                var paint = Pintura(mensaje, ancho * 0.045f, SKFontStyleWeight.Normal, Tinta);
                foreach (var trozo in Partir("«" + mensaje + "»", paint, area, 2))
                    lineas.Add((trozo, paint));
            }
            if (!string.IsNullOrWhiteSpace(titulo))
            {
                var paint = Pintura(titulo, ancho * 0.04f, SKFontStyleWeight.SemiBold, Tenue);
                lineas.Add((Ajustar(titulo, paint, area), paint));
            }

            // Each line takes 1.35 times its text size. For a 1000 px name line that is 75 × 1.35
            // = 101.25 px.
            var alturas = lineas.Select(l => l.Paint.TextSize * 1.35f).ToArray();
            // The band is 1.4 margins plus all line heights, rounded up. With only a name at 1000
            // px: 84 + 101.25 = 185.25, so 186 px.
            var alturaRotulo = (int)Math.Ceiling(margen * 1.4f + alturas.Sum());
            using var salida = new SKBitmap(ancho, caricaturaBitmap.Height + alturaRotulo, false);
            using (var lienzo = new SKCanvas(salida))
            {
                lienzo.Clear(SKColors.White);
                lienzo.DrawBitmap(caricaturaBitmap, 0, 0);
                // Writing starts half a margin below the caricature. Each baseline sits 0.3 text
                // sizes above the bottom of its slot.
                var y = caricaturaBitmap.Height + margen * 0.5f;
                for (var i = 0; i < lineas.Count; i++)
                {
                    y += alturas[i];
                    lineas[i].Paint.TextAlign = SKTextAlign.Center;
                    lienzo.DrawText(lineas[i].Texto, ancho / 2f, y - lineas[i].Paint.TextSize * 0.3f, lineas[i].Paint);
                }
            }
            using var imagen = SKImage.FromBitmap(salida);
            using var png = imagen.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(destino, png.ToArray());
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        finally
        {
            // The typeface is disposed along with its paint because each paint owns the typeface
            // that Pintura created for it.
            foreach (var linea in lineas.Select(l => l.Paint).Distinct())
            {
                linea.Typeface?.Dispose();
                linea.Dispose();
            }
        }
    }

    /// <summary>Letra para el rótulo, bajando a otra cualquiera en los caracteres que la del sistema no conoce.</summary>
    private static SKPaint Pintura(string texto, float tamano, SKFontStyleWeight peso, SKColor color)
    {
        var estilo = new SKFontStyle(peso, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        var letra = SKTypeface.FromFamilyName("Segoe UI", estilo);
        // Only the first non-space character the typeface lacks drives the fallback search.
        var caracter = texto.FirstOrDefault(c => !char.IsWhiteSpace(c) && !letra.ContainsGlyph(c));
        if (caracter != default)
        {
            var respaldo = SKFontManager.Default.MatchCharacter(null, estilo, null, caracter);
            // If no fallback is found, the first typeface is kept.
            if (respaldo is not null) { letra.Dispose(); letra = respaldo; }
        }
        return new SKPaint { Typeface = letra, TextSize = tamano, Color = color, IsAntialias = true };
    }

    /// <summary>Recorta el texto hasta que quepa en el ancho dado, con puntos suspensivos.</summary>
    private static string Ajustar(string texto, SKPaint pintura, float ancho)
    {
        if (pintura.MeasureText(texto) <= ancho) return texto;
        // The text is shortened one character at a time until it fits with the ellipsis. The loop
        // stops at one character, so the result can still exceed the width.
        var fin = texto.Length;
        while (fin > 1 && pintura.MeasureText(texto[..fin] + "…") > ancho) fin--;
        return texto[..fin].TrimEnd() + "…";
    }

    /// <summary>El texto en tantos renglones como hagan falta, sin pasarse del ancho.</summary>
    internal static IReadOnlyList<string> Partir(string texto, SKPaint pintura, float ancho, int maximo)
    {
        var renglones = new List<string>();
        var actual = string.Empty;
        var palabras = texto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < palabras.Length; i++)
        {
            var prueba = actual.Length == 0 ? palabras[i] : actual + " " + palabras[i];
            // A word on an empty row is always accepted, so each word is placed and the loop moves
            // on.
            if (pintura.MeasureText(prueba) <= ancho || actual.Length == 0)
            {
                actual = prueba;
                continue;
            }
            // On reaching the last allowed row, the current row and all remaining words are joined
            // and cut with an ellipsis. With maximo 2, that happens at the first overflow after
            // one stored row.
            if (renglones.Count == maximo - 1)
            {
                // Lo que no cabe se recorta en este, con puntos suspensivos.
                renglones.Add(Ajustar(string.Join(' ', new[] { actual }.Concat(palabras[i..])), pintura, ancho));
                return renglones;
            }
            renglones.Add(actual);
            actual = palabras[i];
        }
        // The trailing row is also trimmed to the width.
        if (actual.Length > 0) renglones.Add(Ajustar(actual, pintura, ancho));
        return renglones;
    }
}
