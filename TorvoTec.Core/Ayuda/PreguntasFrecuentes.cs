using TorvoTec.Core.Idiomas;

namespace TorvoTec.Core.Ayuda;

/// <summary>Una pregunta frecuente de la ayuda: su categoría, la pregunta y la respuesta.</summary>
public sealed record PreguntaFrecuente(string Categoria, string Pregunta, string Respuesta);

/// <summary>
/// El catálogo de ayuda: las categorías y las preguntas, con sus textos leídos de <see cref="TextosDelNucleo"/>
/// en el idioma actual, y un buscador sobre ellas.
/// </summary>
public static class PreguntasFrecuentes
{
    public static string PrimerosPasos => TextosDelNucleo.T("Nuc_Ayuda_Cat_PrimerosPasos");
    public static string EventosYPlantillas => TextosDelNucleo.T("Nuc_Ayuda_Cat_Eventos");
    public static string Camaras => TextosDelNucleo.T("Nuc_Ayuda_Cat_Camaras");
    public static string Impresion => TextosDelNucleo.T("Nuc_Ayuda_Cat_Impresion");
    public static string CompartirYDatos => TextosDelNucleo.T("Nuc_Ayuda_Cat_Compartir");

    /// <summary>
    /// Rebuilt on every read so the names follow the current UI culture. The order matters because
    /// CategoriaDeCadaPregunta holds indexes into this list.
    /// </summary>
    public static IReadOnlyList<string> Categorias => [PrimerosPasos, EventosYPlantillas, Camaras, Impresion, CompartirYDatos];

    public static IReadOnlyList<PreguntaFrecuente> Todas
    {
        get
        {
            // Read once so the category names are looked up once per call, not once per question.
            var categorias = Categorias;
            // Question i (counting from zero) reads keys numbered i + 1 with two digits. For
            // example, i = 0 gives Nuc_Ayuda_P01_Pregunta, whose category is
            // categorias[CategoriaDeCadaPregunta[0]].
            return CategoriaDeCadaPregunta
             .Select((categoria, i) => new PreguntaFrecuente(categorias[categoria], TextosDelNucleo.T($"Nuc_Ayuda_P{i + 1:00}_Pregunta"), TextosDelNucleo.T($"Nuc_Ayuda_P{i + 1:00}_Respuesta"))).ToList();
        }
    }

    /// <summary>
    /// Las preguntas, opcionalmente de una sola categoría, cuya pregunta o respuesta contiene todas las
    /// palabras buscadas, sin distinguir mayúsculas ni acentos.
    /// </summary>
    public static IReadOnlyList<PreguntaFrecuente> Buscar(string texto, string? categoria = null)
    {
        // Null or blank text gives no words, and All over no words is true, so every question (of
        // the category) is returned.
        var palabras = Normalizar(texto ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The category is matched by the localized name, so it must come from Categorias in the
        // same UI culture.
        return Todas
         .Where(p => categoria is null || p.Categoria == categoria)
         .Where(p =>
          {
              // The words contain no spaces, so joining with a space keeps a word from matching
              // across the two texts.
              var cabecera = Normalizar(p.Pregunta + " " + p.Respuesta);
              return palabras.All(cabecera.Contains);
          })
         .ToList();
    }

    // En minúsculas y sin acentos, para comparar.
    private static string Normalizar(string texto)
    {
        // FormD splits an accented letter into its base and a NonSpacingMark, which the loop
        // drops. For example, "Cámara" becomes "camara".
        var descompuesto = texto.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var limpio = new System.Text.StringBuilder(descompuesto.Length);
        foreach (var caracter in descompuesto)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(caracter) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                limpio.Append(caracter);
            }
        }
        return limpio.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    // La categoría (índice en Categorias) de cada pregunta, de Nuc_Ayuda_P01 a Nuc_Ayuda_P15.
    private static readonly int[] CategoriaDeCadaPregunta = [0, 0, 0, 1, 1, 1, 2, 2, 2, 3, 3, 4, 4, 4, 3];
}
