using SkiaSharp;
using TorvoTec.Core.Modelo;
using System;
using System.IO;

namespace TorvoTec.Imaging;

// El retoque de la foto tomada —filtro y pegatinas—: el que pinta la vista en vivo y el de
// la foto impresa son éste mismo. El filtro es un pincel de colores y no mira el tamaño;
// los fondos y las formas, en cambio, los pinta la plantilla —PintorDeCapas.
public static class Retoque
{
    // Lo que toca a la vista del operador en vivo: sólo el filtro —y sólo si se quiere—, en
    // la misma presentación; lo demás no se pinta en la ventana al tomar.
    public static Efectos ParaLaVistaEnVivo(Efectos efectos)
        => new()
        {
            Filtros = new Filtros
            {
                Habilitado = efectos.Filtros.Habilitado && efectos.Filtros.AplicarEnVistaEnVivo,
                FiltroPorDefecto = efectos.Filtros.FiltroPorDefecto,
                Intensidad = efectos.Filtros.Intensidad
            }
        };

    // Si ninguna foto de la sesión lleva retoque, no hay nada que volver a escribir en disco.
    public static bool HayAlgoQueHacer(Efectos efectos)
        => (efectos.Filtros.Habilitado && !EsElOriginal(FiltroQueToca(efectos.Filtros))) ||
           (efectos.Pegatinas.Habilitado && efectos.Pegatinas.Rutas.Count > 0);

    // Pinta el retoque sobre la foto ya tomada y la reescribe. Si no se puede cargar o el
    // guardado falla, se queda con la foto tal cual la tomó el aparato —y avisa: que la base
    // no encaje se entiende, pero una pegatina o un filtro que no saldrán impresos han de
    // poder leerse; tragarse el fallo los hacía pasar sin más.
    public static string AplicarAFichero(string rutaFoto, string destino, Efectos efectos,
        Action<string>? avisar = null)
    {
        // With nothing to apply, no file is written and the original path comes back.
        if (!HayAlgoQueHacer(efectos))
        {
            return rutaFoto;
        }

        SKBitmap? foto = null;
        SKBitmap? pintada = null;

        try
        {
            foto = Imagenes.Abrir(rutaFoto);
            if (foto is null)
            {
                // An unreadable photo falls back silently; only caught exceptions reach avisar.
                return rutaFoto;
            }

            pintada = Aplicar(foto, efectos);
            if (pintada is null)
            {
                return rutaFoto;
            }

            using SKImage imagen = SKImage.FromBitmap(pintada);
            using SKData datos = imagen.Encode(SKEncodedImageFormat.Jpeg, 95);
            using FileStream salida = File.Create(destino);
            // destino's folder must already exist. Otherwise the IOException goes to avisar and
            // the original path is returned.
            datos.SaveTo(salida);

            return destino;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                       or ArgumentException or OutOfMemoryException
                                       or InvalidOperationException)
        {
            avisar?.Invoke("No se pudieron aplicar los efectos: " + ex.Message);
            return rutaFoto;
        }
        finally
        {
            foto?.Dispose();
            // pintada is always a new bitmap, never foto, so disposing both is correct.
            pintada?.Dispose();
        }
    }

    // La foto retocada en un bitmap nuevo —la entrada no se toca–: el que escribe la pasada
    // y lo que le llega a la vista en vivo. Sólo el filtro y las pegatinas: los fondos y las
    // formas los pinta la plantilla en cada sesión, con el tamaño de su tira.
    public static SKBitmap Aplicar(SKBitmap foto, Efectos efectos)
    {
        // The copy comes first so stickers never draw onto the caller's bitmap, even when there is
        // no filter.
        SKBitmap resultado = Copiar(foto);

        if (efectos.Filtros.Habilitado)
        {
            // The filter returns another new bitmap, and the intermediate copy is disposed at
            // once.
            SKBitmap filtrada = AplicarElFiltro(resultado, efectos.Filtros);
            resultado.Dispose();
            resultado = filtrada;
        }

        // Stickers go on after the filter, so they keep their own colours.
        if (efectos.Pegatinas.Habilitado && efectos.Pegatinas.Rutas.Count > 0)
        {
            PegarEncima(resultado, efectos.Pegatinas.Rutas);
        }

        return resultado;
    }

    private static SKBitmap Copiar(SKBitmap foto)
    {
        // Whatever the source format, the copy is Bgra8888 premultiplied, so filters and stickers
        // always draw onto one known format.
        SKBitmap copia = new(foto.Width, foto.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using SKCanvas lienzo = new(copia);
        lienzo.DrawBitmap(foto, 0, 0);
        return copia;
    }

    // Un filtro ausente —por una plantilla antigua— equivale al original.
    private static string FiltroQueToca(Filtros filtros) => filtros.FiltroPorDefecto ?? "Original";
    /// <summary>
    /// Blank, or "Original" in any letter case, means no filter.
    /// </summary>
    private static bool EsElOriginal(string nombre) => string.IsNullOrWhiteSpace(nombre) ||
        nombre.Equals("Original", StringComparison.OrdinalIgnoreCase);

    private static SKBitmap AplicarElFiltro(SKBitmap foto, Filtros filtros)
    {
        string filtro = FiltroQueToca(filtros);
        // Intensity is clamped to 0–100: 150 becomes 100, and -5 becomes 0, which gives a plain
        // copy.
        int intensidad = Math.Clamp(filtros.Intensidad, 0, 100);

        // Original, o intensidad a cero: ningún píxel cambia, así que se da una copia.
        if (EsElOriginal(filtro) || intensidad == 0)
        {
            // Still a new bitmap, so the caller can dispose its input as usual.
            return Copiar(foto);
        }

        SKBitmap copia = new(foto.Width, foto.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using SKCanvas lienzo = new(copia);
        using SKPaint pintura = new() { ColorFilter = CatalogoDeFiltros.Crear(filtro, intensidad) };
        lienzo.DrawBitmap(foto, 0, 0, pintura);

        return copia;
    }

    private static void PegarEncima(SKBitmap foto, System.Collections.Generic.IEnumerable<string> rutas)
    {
        using SKCanvas lienzo = new(foto);

        // Stickers are drawn in list order, so later ones land on top. Missing or unreadable files
        // are skipped without notice.
        foreach (string ruta in rutas)
        {
            if (!File.Exists(ruta))
            {
                continue;
            }

            using SKBitmap? sello = Imagenes.Abrir(ruta);
            if (sello is null)
            {
                continue;
            }

            // Each sticker is fitted against the full photo size.
            ClaveDeColor.DibujarEncajado(lienzo, sello, foto.Width, foto.Height,
                AjusteDeImagen.Ajustar);
        }
    }
}
