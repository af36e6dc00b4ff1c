using SkiaSharp;
using TorvoTec.Core.Modelo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoTec.Imaging;

// Pinta el texto de una capa sobre un lienzo: parte las líneas que se salen de su caja, las
// ancla según la alineación y pinta sombra, trazo y relleno. La caja va en píxeles del lienzo
// y el alto de letra con ella.
public static class PintorDeTexto
{
    // Lo que mide una línea a ese tamaño: su propio alto y la distancia de su parte alta a la
    // línea base.
    public static (float AltoDeLinea, float Base) MedirLinea(
        string fuente, bool negrita, bool cursiva, double tamano, string? texto = null)
    {
        using Letra letra = new(fuente, negrita, cursiva, tamano, texto);
        return (letra.AltoDeLinea, letra.Base);
    }

    // Las líneas en que queda partido un texto para caber en ese ancho, con esa letra y a
    // ese tamaño.
    public static IReadOnlyList<string> PartirEnLineas(
        string texto, string fuente, bool negrita, bool cursiva, double tamano, double ancho)
    {
        using Letra letra = new(fuente, negrita, cursiva, tamano, texto);
        return Partir(texto, letra.Pintura, (float)ancho, true);
    }

    internal static void Pintar(SKCanvas pincel, SKRect caja, CapaTexto capa, string texto)
    {
        if (ColorOpcional(capa.ColorFondo) is SKColor fondo)
        {
            using SKPaint pintura = new() { Color = fondo, IsAntialias = true };
            pincel.DrawRect(caja, pintura);
        }

        Pintar(pincel, caja, texto, capa.Fuente, capa.Negrita, capa.Cursiva, capa.Subrayado,
            capa.Tamano, capa.Color, capa.AlineacionHorizontal, capa.AlineacionVertical,
            capa.Trazo, capa.Sombra, partirYRecortar: true);
    }

    /// <summary>
    /// Session data is drawn centred, one line per source line, without wrapping, clipping, stroke
    /// or shadow.
    /// </summary>
    internal static void PintarDato(SKCanvas pincel, SKRect caja, CapaDatoSesion capa, string texto)
        => Pintar(pincel, caja, texto, capa.Fuente, false, false, false,
            capa.Tamano, capa.Color, "centro", "centro", trazo: null, sombra: null, partirYRecortar: false);

    private static void Pintar(
        SKCanvas pincel, SKRect caja, string texto,
        string fuente, bool negrita, bool cursiva, bool subrayado,
        double tamano, string color, string horizontal, string vertical,
        Trazo? trazo, Sombra? sombra, bool partirYRecortar)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return;
        }

        using Letra letra = new(fuente, negrita, cursiva, tamano, texto);
        using SKPath path = Trazar(Partir(texto, letra.Pintura, caja.Width, partirYRecortar), letra,
            caja, horizontal, vertical, subrayado);

        if (path.IsEmpty)
        {
            return;
        }

        pincel.Save();

        // Las capas de texto se recortan a su caja; los datos de la sesión no.
        if (partirYRecortar)
        {
            pincel.ClipRect(caja, SKClipOperation.Intersect, true);
        }

        bool conTrazo = trazo is { Grosor: > 0 };

        // The shadow is painted first, under the stroke and fill. With a stroke, it is filled and
        // stroked at the same width so it follows the outlined silhouette.
        if (sombra is { Habilitada: true })
        {
            double angulo = sombra.AnguloGrados * System.Math.PI / 180.0;
            // A quarter of the extension becomes the blur sigma, so extension 8 blurs by 2. Zero
            // or negative extension gives a sharp shadow.
            float difusion = (float)System.Math.Max(0, sombra.Extension) / 4;

            using SKPaint pintura = new()
            {
                IsAntialias = true,
                Color = CompositorDePlantilla.Color(sombra.Color, SKColors.Black),
                Style = conTrazo ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill,
                StrokeWidth = conTrazo ? (float)trazo!.Grosor : 0,
                ImageFilter = difusion > 0
                    ? SKImageFilter.CreateBlur(difusion, difusion)
                    : null
            };

            pincel.Save();
            // Y points down, so angle 90° with distance 10 moves the shadow 10 pixels straight
            // down. The inner Save keeps this offset off the stroke and fill.
            pincel.Translate(
                (float)(System.Math.Cos(angulo) * sombra.Distancia),
                (float)(System.Math.Sin(angulo) * sombra.Distancia));
            pincel.DrawPath(path, pintura);
            pincel.Restore();
        }

        if (conTrazo)
        {
            using SKPaint pintura = new()
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)trazo!.Grosor,
                StrokeJoin = SKStrokeJoin.Round,
                Color = CompositorDePlantilla.Color(trazo.Color, SKColors.Black)
            };
            pincel.DrawPath(path, pintura);
        }

        // The fill goes last over the centred stroke, so only the outer half of the stroke width
        // stays visible.
        using (SKPaint pintura = new()
        {
            IsAntialias = true,
            Color = CompositorDePlantilla.Color(color, SKColors.Black)
        })
        {
            pincel.DrawPath(path, pintura);
        }

        pincel.Restore();
    }

    // La capa entera en un único path, anclado en su caja. El bloque de líneas se ancla en
    // vertical y cada línea por separado en horizontal.
    private static SKPath Trazar(
        IReadOnlyList<string> lineas, Letra letra, SKRect caja,
        string horizontal, string vertical, bool subrayado)
    {
        SKPath path = new();

        float alto = lineas.Count * letra.AltoDeLinea;
        float yInicio = vertical switch
        {
            "arriba" => caja.Top,
            "abajo" => caja.Bottom - alto,
            _ => caja.MidY - alto / 2
        };

        // La posición y el grosor del subrayado, los de la fuente; si no los trae, una décima
        // del tamaño por debajo de la base y un quinceavo de grosor.
        SKFontMetrics metrics = letra.Pintura.FontMetrics;
        float tamano = letra.Pintura.TextSize;
        // Y grows downward, so a positive position puts the bar below the baseline. The thickness
        // never drops under one pixel.
        float posicion = metrics.UnderlinePosition ?? tamano * 0.1f;
        float grosorSubrayado = System.Math.Max(1f, metrics.UnderlineThickness ?? tamano / 15);

        for (int i = 0; i < lineas.Count; i++)
        {
            string linea = lineas[i];
            // An empty line draws nothing but still takes its slot, because the baseline counts
            // every index.
            if (linea.Length == 0)
            {
                continue;
            }

            float ancho = letra.Pintura.MeasureText(linea);
            float x = horizontal switch
            {
                "izquierda" => caja.Left,
                "derecha" => caja.Right - ancho,
                _ => caja.MidX - ancho / 2
            };

            float baseliney = yInicio + i * letra.AltoDeLinea + letra.Base;
            using SKPath trazado = letra.Pintura.GetTextPath(linea, x, baseliney);
            path.AddPath(trazado);

            if (subrayado)
            {
                // Una barra a lo ancho de cada línea, medida desde su línea base.
                path.AddRect(new SKRect(
                    x, baseliney + posicion - grosorSubrayado / 2,
                    x + ancho, baseliney + posicion + grosorSubrayado / 2));
            }
        }

        return path;
    }

    // Las líneas en que un texto cabe a lo ancho: las que el texto trae de origen y, si ya
    // no cabe, los cortes que le hacen falta. Con el ancho a cero o negativo no parte.
    private static List<string> Partir(string texto, SKPaint pintura, float ancho, bool partir)
    {
        List<string> lineas = [];

        foreach (string trozo in texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (partir && ancho > 0)
            {
                PartirParrafo(trozo, pintura, ancho, lineas);
            }
            else
            {
                lineas.Add(trozo);
            }
        }

        return lineas;
    }

    // Parte palabra por palabra. Una palabra que sola no cabe en el ancho se corta por
    // caracteres, como pasa en las lenguas que se escriben sin espacios.
    private static void PartirParrafo(string parrafo, SKPaint pintura, float ancho, List<string> lineas)
    {
        string actual = string.Empty;

        foreach (string palabra in parrafo.Split(' '))
        {
            string candidata = actual.Length == 0 ? palabra : actual + " " + palabra;

            if (pintura.MeasureText(candidata) <= ancho)
            {
                actual = candidata;
                continue;
            }

            // The line so far is flushed before the word that overflowed it. An empty one is not
            // flushed, so no stray blank line appears.
            if (actual.Length > 0)
            {
                lineas.Add(actual);
            }

            string resto = palabra;
            // A lone character wider than the box stays as its own line, because the loop stops at
            // length one. What remains of the word starts the next line.
            while (resto.Length > 1 && pintura.MeasureText(resto) > ancho)
            {
                int corte = CorteQueCabe(resto, pintura, ancho);
                lineas.Add(resto[..corte]);
                resto = resto[corte..];
            }

            actual = resto;
        }

        // The last line is always added, so an empty paragraph still yields one empty line and
        // blank lines in the text survive.
        lineas.Add(actual);
    }

    // Cuántos caracteres del principio de una palabra caben a lo ancho, y nunca menos de un
    // carácter, para que el corte siempre avance. No separa nunca un par de surrogados.
    private static int CorteQueCabe(string palabra, SKPaint pintura, float ancho)
    {
        int corte = 0;

        for (int i = 1; i <= palabra.Length; i++)
        {
            // A cut that would fall between a high surrogate and the next character is skipped,
            // except at the end of the word.
            if (i < palabra.Length && char.IsHighSurrogate(palabra[i - 1]))
            {
                continue;
            }

            if (pintura.MeasureText(palabra[..i]) > ancho)
            {
                break;
            }

            corte = i;
        }

        if (corte > 0)
        {
            return corte;
        }

        // When not even one character fits, it is taken anyway, or two when it opens a surrogate
        // pair, so the caller's loop always shortens the word.
        return palabra.Length > 1 && char.IsHighSurrogate(palabra[0]) ? 2 : 1;
    }

    // La fuente de la plantilla, del fichero que trae; si no lo hay o no se abre, la familia
    // del sistema con ese nombre, en negrita y cursiva si se piden.
    //
    // Si la elegida no cubre el texto y la de respaldo cubre más, manda la de respaldo; la
    // que no se usa se libera.
    internal static SKTypeface Tipografia(string fuente, bool negrita, bool cursiva, string? texto)
    {
        string? ruta = FuentesDePlantilla.Ruta(fuente, negrita);
        SKTypeface? desdeFichero = ruta is null ? null : SKTypeface.FromFile(ruta);

        SKTypeface elegida = desdeFichero ?? SKTypeface.FromFamilyName(
            fuente,
            negrita ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            cursiva ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

        // Without text there is nothing to check coverage against, so no fallback is opened. The
        // caller owns the returned face and must dispose it.
        if (string.IsNullOrEmpty(texto))
        {
            return elegida;
        }

        string? rutaRecambio = FuentesDePlantilla.Ruta("Noto Sans SC", negrita);
        SKTypeface? recambio = rutaRecambio is null ? null : SKTypeface.FromFile(rutaRecambio);
        if (recambio is null)
        {
            return elegida;
        }

        if (!UsaElRespaldo(elegida, recambio, texto))
        {
            recambio.Dispose();
            return elegida;
        }

        elegida.Dispose();
        return recambio;
    }

    internal static bool UsaElRespaldo(SKTypeface elegida, SKTypeface respaldo, string texto)
    {
        int faltanEnLaElegida = Faltan(elegida, texto);

        // The fallback wins only when the chosen face lacks some glyph and the fallback lacks
        // fewer. For example, 5 missing against 0 switches, and 0 missing never does.
        return faltanEnLaElegida > 0 && Faltan(respaldo, texto) < faltanEnLaElegida;
    }

    private static int Faltan(SKTypeface tipografia, string texto)
    {
        string caracteres = new(texto.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());

        return caracteres.Length == 0
            ? 0
            : tipografia.GetGlyphs(caracteres).Count(glifo => glifo == 0);
    }

    // El color de fondo, cuando lo lleva: una cadena vacía o que no se parsee no pinta nada.
    internal static SKColor? ColorOpcional(string? texto)
        => string.IsNullOrWhiteSpace(texto) || !SKColor.TryParse(texto, out SKColor color) ? null : color;

    // La fuente y la pintura que les caen, juntas, con las medidas de una línea.
    private sealed class Letra : IDisposable
    {
        public SKPaint Pintura { get; }
        public float AltoDeLinea { get; }
        public float Base { get; }

        private readonly SKTypeface _tipografia;

        public Letra(string fuente, bool negrita, bool cursiva, double tamano, string? texto = null)
        {
            _tipografia = Tipografia(fuente, negrita, cursiva, texto);

            Pintura = new SKPaint
            {
                Typeface = _tipografia,
                TextSize = (float)System.Math.Max(1, tamano),
                IsAntialias = true,
                SubpixelText = true
            };

            // Cursiva sintética sólo si la letra no es ya cursiva.
            if (cursiva && _tipografia.FontSlant == SKFontStyleSlant.Upright)
            {
                Pintura.TextSkewX = -0.25f; // el mismo talud que pinta el lienzo de diseño
            }

            // Negrita sintética sólo si la letra no llega ya al peso seminegrita.
            if (negrita && _tipografia.FontWeight < (int)SKFontStyleWeight.SemiBold)
            {
                Pintura.FakeBoldText = true;
            }

            var metrics = Pintura.FontMetrics;
            // Skia reports Ascent as negative. Ascent -18 with Descent 5 gives a line height of 23
            // and a baseline 18 below the top, with no extra leading.
            AltoDeLinea = metrics.Descent - metrics.Ascent;
            Base = -metrics.Ascent;
        }

        public void Dispose()
        {
            Pintura.Dispose();
            _tipografia.Dispose();
        }
    }
}
