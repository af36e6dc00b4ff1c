using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Imaging;

/// <summary>
/// El motor de composición: pinta una plantilla con las fotos capturadas y el contexto de la
/// sesión, capa por capa.
/// </summary>
public sealed class CompositorDePlantilla
{
    /// <summary>
    /// Margen relativo dentro del que la hoja se considera del tamaño del papel.
    /// </summary>
    private const double LlenaElPapel = 0.04;

    /// <summary>Produce la tira sola —sin la hoja de montaje— al tamaño de la plantilla.</summary>
    public SKBitmap Componer(Plantilla plantilla, IReadOnlyList<string> fotos, ContextoDeSesion contexto)
    {
        var foto = new SKBitmap(plantilla.AnchoPx, plantilla.AltoPx, SKColorType.Rgba8888, SKAlphaType.Premul);

        using var pincel = new SKCanvas(foto);
        // White first, so a translucent background colour blends over white rather than
        // transparency.
        pincel.Clear(SKColors.White);
        pincel.DrawColor(Color(plantilla.ColorDeFondo, SKColors.White), SKBlendMode.SrcOver);

        // Layers are painted in list order, each over the previous. Hidden layers are skipped.
        foreach (var capa in plantilla.Capas.Where(c => c.Visible))
            PintorDeCapas.ConGiro(pincel, capa, () => Pintar(pincel, capa, plantilla, fotos, contexto));

        return foto;
    }

    /// <summary>
    /// Pone copias de la tira sobre la hoja de montaje, centradas y una junto a otra.
    ///
    /// Sin hoja de montaje vuelve una copia de la tira.
    /// </summary>
    public SKBitmap ComponerHoja(SKBitmap copia, HojaDeImpresion hoja)
    {
        if (!hoja.Montada) return Clonar(copia);

        var (ancho, alto, tirasEnVertical) = MedidasDeLaHoja(copia.Width, copia.Height, hoja);
        // Zero or negative strip counts are treated as one.
        var tiras = Math.Max(1, hoja.Tiras);

        var salida = new SKBitmap(ancho, alto, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var pincel = new SKCanvas(salida);

        pincel.Clear(SKColors.White);
        // MedidasDeLaHoja never returns less than the strips need, so these offsets are not
        // negative.
        var x = tirasEnVertical ? (ancho - copia.Width) / 2 : (ancho - copia.Width * tiras) / 2;
        var y = tirasEnVertical ? (alto - copia.Height * tiras) / 2 : (alto - copia.Height) / 2;
        for (var i = 0; i < tiras; i++)
        {
            pincel.DrawBitmap(copia, x + (tirasEnVertical ? 0 : i * copia.Width),
                y + (tirasEnVertical ? i * copia.Height : 0));
        }
        return salida;
    }

    /// <summary>
    /// El lienzo de la hoja de montaje: el de las tiras juntas, salvo cuando el papel de la hoja es
    /// mayor; entonces se toma el del papel. Si las tiras juntas ya casi miden el papel, se quedan
    /// con sus medidas.
    /// </summary>
    public static (int ancho, int alto, bool tirasEnVertical) MedidasDeLaHoja(int anchoTira, int altoTira, HojaDeImpresion hoja)
    {
        // Landscape strips stack vertically, and portrait strips sit side by side.
        var tirasEnVertical = anchoTira > altoTira;
        var tiras = Math.Max(1, hoja.Tiras);

        var anchoDeLasTiras = tirasEnVertical ? anchoTira : anchoTira * tiras;
        var altoDeLasTiras = tirasEnVertical ? altoTira * tiras : altoTira;

        if (hoja.Papel is not { } papel) return (anchoDeLasTiras, altoDeLasTiras, tirasEnVertical);

        // Example: a 600×1800 strip with DesignShortSide 50 gives 12 px/mm. A 100×150 paper
        // becomes 1200×1800, and two strips measure exactly that, so the strip size is kept.
        var pxPorMm = Math.Min(anchoTira, altoTira) / hoja.DesignShortSide;
        var anchoDelPapel = (int)Math.Round((tirasEnVertical ? papel.Largo : papel.Corto) * pxPorMm);
        var altoDelPapel = (int)Math.Round((tirasEnVertical ? papel.Corto : papel.Largo) * pxPorMm);

        // If the strips exceed the paper by more than 4% in either side, the paper is turned.
        if (anchoDeLasTiras > anchoDelPapel * 1.04 || altoDeLasTiras > altoDelPapel * 1.04)
            (anchoDelPapel, altoDelPapel) = (altoDelPapel, anchoDelPapel);

        // Within 4% on both sides, the strips' own size is used, so no white border is added.
        if (Math.Abs(anchoDeLasTiras - anchoDelPapel) <= anchoDelPapel * LlenaElPapel
            && Math.Abs(altoDeLasTiras - altoDelPapel) <= altoDelPapel * LlenaElPapel)
        {
            return (anchoDeLasTiras, altoDeLasTiras, tirasEnVertical);
        }

        // The sheet is never smaller than the strips.
        return (Math.Max(anchoDelPapel, anchoDeLasTiras), Math.Max(altoDelPapel, altoDeLasTiras), tirasEnVertical);
    }

    private static void Pintar(SKCanvas pincel, Capa capa, Plantilla plantilla, IReadOnlyList<string> fotos,
        ContextoDeSesion contexto)
    {
        var destino = PintorDeCapas.Recuadro(capa);

        switch (capa)
        {
            case CapaFoto foto:
                PintarFoto(pincel, destino, fotos, plantilla.FotoDelHueco(foto.Indice));
                break;

            case CapaImagen imagen:
                PintorDeCapas.PintarImagen(pincel, destino, imagen);
                break;

            case CapaTexto texto:
                PintorDeTexto.Pintar(pincel, destino, texto, contexto.Resolver(texto.Texto));
                break;

            case CapaFigura figura:
                PintorDeCapas.PintarFigura(pincel, destino, figura);
                break;

            case CapaCodigoQr qr:
                PintarQr(pincel, destino, contexto.Resolver(qr.Contenido));
                break;

            case CapaDatoSesion dato:
                PintorDeTexto.PintarDato(pincel, destino, dato, contexto.Campo(dato.Campo, dato.Formato));
                break;
        }
    }

    private static void PintarFoto(SKCanvas pincel, SKRect destino, IReadOnlyList<string> fotos, int indice)
    {
        // Slot indices are 1-based. An index out of range, or a photo that cannot be read, leaves
        // the slot empty.
        var posicion = indice - 1;
        if (posicion < 0 || posicion >= fotos.Count) return;

        using var foto = Cargar(fotos[posicion]);
        if (foto is null) return;

        // Llena el hueco centrada y sin deformarse; lo que sobra queda fuera del recorte.
        var escala = Math.Max(destino.Width / foto.Width, destino.Height / foto.Height);
        var anchoVisible = foto.Width * escala;
        var altoVisible = foto.Height * escala;
        var recorte = new SKRect(
            destino.MidX - anchoVisible / 2,
            destino.MidY - altoVisible / 2,
            destino.MidX + anchoVisible / 2,
            destino.MidY + altoVisible / 2);

        // Save and Restore stop the clip from carrying over to later layers.
        pincel.Save();
        pincel.ClipRect(destino);

        using var pintura = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        pincel.DrawBitmap(foto, recorte, pintura);
        pincel.Restore();
    }

    private static void PintarQr(SKCanvas pincel, SKRect destino, string contenido)
    {
        if (string.IsNullOrWhiteSpace(contenido)) return;

        var png = GeneradorDeQr.Png(contenido, 12, GeneradorDeQr.InsigniaDeLaMarca);
        // If the QR cannot be generated or decoded, nothing is drawn and no error is raised.
        if (png is null) return;

        using var foto = SKBitmap.Decode(png);
        if (foto is null) return;

        using var pintura = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        pincel.DrawBitmap(foto, destino, pintura);
    }

    private static SKBitmap? Cargar(string ruta)
    {
        try { return File.Exists(ruta) ? SKBitmap.Decode(File.ReadAllBytes(ruta)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static SKBitmap Clonar(SKBitmap origen)
    {
        // Transparent areas of the copy become white.
        var copia = new SKBitmap(origen.Width, origen.Height, origen.ColorType, origen.AlphaType);
        using var pincel = new SKCanvas(copia);
        pincel.Clear(SKColors.White);
        pincel.DrawBitmap(origen, 0, 0);
        return copia;
    }

    /// <summary>
    /// Falls back to porDefecto when the text does not parse.
    /// </summary>
    internal static SKColor Color(string? texto, SKColor porDefecto)
        => SKColor.TryParse(texto, out var color) ? color : porDefecto;
}
