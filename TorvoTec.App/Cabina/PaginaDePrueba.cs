using SkiaSharp;
using TorvoTec.Core.Modelo;
using TorvoTec.Imaging;

namespace TorvoTec.App.Cabina;

/// <summary>
/// Las hojas que se imprimen para probar una impresora: la página de alineación, con una regla
/// en cada borde, y la hoja de corte, con sus dos mitades numeradas y la línea por la que debe
/// cortar. Se dibujan a la medida del papel de la impresora.
/// </summary>
public static class PaginaDePrueba
{
    /// <summary>Los píxeles por pulgada de las hojas de prueba, los mismos que los de las plantillas.</summary>
    private const int PuntosPorPulgada = 300;

    /// <summary>
    /// La hoja en píxeles para ese papel (4x6 si no se sabe): en vertical, o apaisada si se pide.
    /// </summary>
    public static (int Ancho, int Alto) Medidas(MedidaDePapel? papel, bool apaisada)
    {
        // With no known paper the sheet is 4x6: 1200 x 1800 px at 300 px per inch.
        var medida = papel ?? new MedidaDePapel(4, 6);
        var corto = (int)Math.Round(medida.Corto * PuntosPorPulgada);
        var largo = (int)Math.Round(medida.Largo * PuntosPorPulgada);
        return apaisada ? (largo, corto) : (corto, largo);
    }

    /// <summary>
    /// La página de alineación: el borde de la hoja, una regla en cada lado con una marca cada
    /// décima de pulgada (diez puntos de la posición), la cruz del centro y el título. Lo que la
    /// impresora recorta en cada lado se lee en su regla.
    /// </summary>
    public static void GenerarYGuardar(int ancho, int alto, string ruta, string titulo)
    {
        using var hoja = new SKBitmap(ancho, alto);
        using (var lienzo = new SKCanvas(hoja))
        {
            lienzo.Clear(SKColors.White);
            using var trazo = new SKPaint { Color = SKColors.Black, StrokeWidth = 3, IsStroke = true, IsAntialias = true };
            using var tinta = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            using var numeros = new SKFont(SKTypeface.Default, PuntosPorPulgada / 16f);

            // A 3 px stroke centred 1.5 px inside puts the outer edge of the border exactly on the
            // edge of the sheet.
            lienzo.DrawRect(1.5f, 1.5f, ancho - 3, alto - 3, trazo);

            // Una marca cada 0,1" hasta 0,5", que es lo que puede moverse la foto.
            var paso = PuntosPorPulgada / 10f;
            // The step is 30 px (0.1"), so marks fall at 30, 60 … 150 px. The fifth mark is twice
            // as long, 60 px each way instead of 30.
            for (var i = 1; i <= 5; i++)
            {
                var d = i * paso;
                var largo = i == 5 ? 60f : 30f;
                // Labels read 10 to 50 (hundredths of an inch) in the invariant culture.
                var valor = (i * 10).ToString(System.Globalization.CultureInfo.InvariantCulture);
                lienzo.DrawLine(d, alto / 2f - largo, d, alto / 2f + largo, trazo);
                lienzo.DrawLine(ancho - d, alto / 2f - largo, ancho - d, alto / 2f + largo, trazo);
                lienzo.DrawLine(ancho / 2f - largo, d, ancho / 2f + largo, d, trazo);
                lienzo.DrawLine(ancho / 2f - largo, alto - d, ancho / 2f + largo, alto - d, trazo);
                lienzo.DrawText(valor, d, alto / 2f - largo - 8, SKTextAlign.Center, numeros, tinta);
                lienzo.DrawText(valor, ancho - d, alto / 2f - largo - 8, SKTextAlign.Center, numeros, tinta);
                // The side rulers' labels drop by a third of the font size (18.75 px, so about 6
                // px) to sit roughly centred on their mark.
                lienzo.DrawText(valor, ancho / 2f + largo + 8, d + numeros.Size / 3, SKTextAlign.Left, numeros, tinta);
                lienzo.DrawText(valor, ancho / 2f + largo + 8, alto - d + numeros.Size / 3, SKTextAlign.Left, numeros, tinta);
            }

            // La cruz del centro, con un círculo de media pulgada.
            lienzo.DrawLine(ancho / 2f - 90, alto / 2f, ancho / 2f + 90, alto / 2f, trazo);
            // Each arm of the cross is 90 px (0.3"). The circle has a 75 px radius, so it is half
            // an inch across.
            lienzo.DrawLine(ancho / 2f, alto / 2f - 90, ancho / 2f, alto / 2f + 90, trazo);
            lienzo.DrawCircle(ancho / 2f, alto / 2f, PuntosPorPulgada / 4f, trazo);

            Titulo(lienzo, ancho, alto, titulo, tinta);
        }

        Guardar(hoja, ruta);
    }

    /// <summary>
    /// La hoja de corte: la hoja partida en dos por la mitad del lado corto, que es donde corta
    /// la impresora las dos tiras de una hoja, con cada mitad numerada y la línea de corte
    /// discontinua. Si el corte no cae en la línea, el driver no corta donde debe.
    /// </summary>
    public static void GenerarHojaDeCorteYGuardar(int ancho, int alto, string ruta, string titulo)
    {
        using var hoja = new SKBitmap(ancho, alto);
        using (var lienzo = new SKCanvas(hoja))
        {
            lienzo.Clear(SKColors.White);
            // A square sheet counts as vertical and is split left and right.
            var enVertical = ancho <= alto;   // las mitades van lado a lado si la hoja es vertical
            var mitad1 = enVertical ? new SKRect(0, 0, ancho / 2f, alto) : new SKRect(0, 0, ancho, alto / 2f);
            var mitad2 = enVertical ? new SKRect(ancho / 2f, 0, ancho, alto) : new SKRect(0, alto / 2f, ancho, alto);

            using var tinta = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            // Numbers are 240 px (0.8") tall and bold, so each half can be recognised after
            // cutting.
            using var numero = new SKFont(SKTypeface.Default, PuntosPorPulgada * 0.8f) { Embolden = true };
            foreach (var (mitad, color, texto) in new[] { (mitad1, new SKColor(0xD6, 0xE8, 0xFF), "1"), (mitad2, new SKColor(0xFF, 0xE3, 0xC8), "2") })
            {
                using var fondo = new SKPaint { Color = color };
                lienzo.DrawRect(mitad, fondo);
                lienzo.DrawText(texto, mitad.MidX, mitad.MidY + numero.Size / 3, SKTextAlign.Center, numero, tinta);
            }

            using var corte = new SKPaint
            {
                Color = SKColors.Black, StrokeWidth = 4, IsStroke = true,
                PathEffect = SKPathEffect.CreateDash([24, 16], 0),
            };
            // The dash is 24 px drawn and 16 px gap, along the exact middle of the sheet.
            if (enVertical) lienzo.DrawLine(ancho / 2f, 0, ancho / 2f, alto, corte);
            else lienzo.DrawLine(0, alto / 2f, ancho, alto / 2f, corte);

            Titulo(lienzo, ancho, alto, titulo, tinta);
        }

        Guardar(hoja, ruta);
    }

    /// <summary>El título, centrado en la parte de arriba.</summary>
    private static void Titulo(SKCanvas lienzo, int ancho, int alto, string titulo, SKPaint tinta)
    {
        // The title size follows the short side. On a 1200 x 1800 sheet it is about 54.5 px, drawn
        // a fifth of the way down.
        using var letra = new SKFont(SKTypeface.Default, Math.Min(ancho, alto) / 22f);
        lienzo.DrawText(titulo, ancho / 2f, alto / 5f, SKTextAlign.Center, letra, tinta);
    }

    private static void Guardar(SKBitmap hoja, string ruta)
    {
        // GetFullPath makes sure a bare file name still has a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta))!);
        Nitidez.GuardarJpeg(hoja, ruta);
    }
}
