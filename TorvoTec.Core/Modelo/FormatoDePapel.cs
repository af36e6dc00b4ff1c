using System.Globalization;
using System.Text.RegularExpressions;
using TorvoTec.Core.Sesiones;

namespace TorvoTec.Core.Modelo;

/// <summary>
/// El papel con el que se imprimen las capturas: su formato, su tamaño y su orientación.
/// </summary>
/// <param name="Id">
/// El identificador del formato: sus medidas en pulgadas separadas por una equis («6x8»).
/// </param>
/// <param name="Papel">El tamaño de papel al que un formato pertenece.</param>
/// <param name="Orientacion">Si la foto va derecha o de lado.</param>
/// <param name="Ancho">El ancho en pulgadas, con su orientación ya aplicada.</param>
/// <param name="Alto">El alto en pulgadas, con su orientación ya aplicada.</param>
public sealed record FormatoDePapel(
    string Id,
    TamanoPapel Papel,
    Orientacion Orientacion,
    double Ancho,
    double Alto);

/// <summary>
/// El catálogo de los formatos de papel y el puente entre las plantillas y el papel anclado
/// a una sesión.
/// </summary>
/// <remarks>
/// Los identificadores y las medidas en pulgadas son datos exactos, independientes de la
/// cultura de quien lo cargue: nacen y se comparan en invarianta. Lo culturalmente
/// dependiente de este catálogo —la etiqueta que se muestra— vive aparte, en
/// <see cref="Etiqueta(string)"/>.
/// </remarks>
public static partial class FormatosDePapel
{
    /// <summary>
    /// Los formatos que se saben imprimir, en el orden en que deben mostrarse.
    /// </summary>
    public static readonly IReadOnlyList<FormatoDePapel> Todos = new[]
    {
        new FormatoDePapel("2x6", TamanoPapel.DosPorSeis, Orientacion.Vertical, 2, 6),
        new FormatoDePapel("3.5x5", TamanoPapel.ThreeAndHalfByFive, Orientacion.Vertical, 3.5, 5),
        new FormatoDePapel("5x3.5", TamanoPapel.ThreeAndHalfByFive, Orientacion.Horizontal, 5, 3.5),
        new FormatoDePapel("4x6", TamanoPapel.CuatroPorSeis, Orientacion.Vertical, 4, 6),
        new FormatoDePapel("6x4", TamanoPapel.CuatroPorSeis, Orientacion.Horizontal, 6, 4),
        new FormatoDePapel("5x7", TamanoPapel.CincoPorSiete, Orientacion.Vertical, 5, 7),
        new FormatoDePapel("6x8", TamanoPapel.SeisPorOcho, Orientacion.Vertical, 6, 8),
        new FormatoDePapel("4.5x8", TamanoPapel.CuatroYMedioPorOcho, Orientacion.Vertical, 4.5, 8),
        new FormatoDePapel("5x5", TamanoPapel.Cuadrado, Orientacion.Vertical, 5, 5),
        new FormatoDePapel("6x6", TamanoPapel.Cuadrado, Orientacion.Vertical, 6, 6),
    };

    /// <summary>
    /// La medida en centímetros con que se conoce cada papel, por su identificador en pulgadas.
    /// </summary>
    private static readonly Dictionary<string, string> EnCentimetros = new(StringComparer.OrdinalIgnoreCase)
    {
        ["2x6"] = "5x15",
        ["6x2"] = "15x5",
        ["4x6"] = "10x15",
        ["6x4"] = "15x10",
        ["5x7"] = "13x18",
        ["7x5"] = "18x13",
        ["6x8"] = "15x20",
        ["8x6"] = "20x15",
        ["6x6"] = "15x15",
        ["8x10"] = "20x25",
        ["8x12"] = "20x30",
        ["6x9"] = "15x23",
    };

    /// <summary>La unidad en que se muestran las medidas de los papeles.</summary>
    /// <remarks>
    /// Los identificadores siguen siempre en pulgadas: esto solo cambia lo que se lee.
    /// </remarks>
    public static UnidadDeMedida Unidad { get; set; } = UnidadDeMedida.Pulgadas;

    /// <summary>
    /// El formato al que pertenece una plantilla.
    /// </summary>
    /// <remarks>
    /// Se busca entre los formatos de su papel y de su orientación —el cuadrado no tiene
    /// orientación— el de ancho más cercano a sus píxeles. Si no hay ninguno, se forma uno
    /// con sus medidas redondeadas a la media pulgada.
    /// </remarks>
    /// <param name="plantilla">La plantilla que se quiere identificar.</param>
    public static FormatoDePapel De(Plantilla plantilla)
    {
        // Only a strictly wider template is horizontal; equal sides count as vertical.
        bool horizontal = plantilla.AnchoPx > plantilla.AltoPx;
        // At least 1, so a zero or negative resolution cannot divide by zero in Pulgadas.
        int ppp = Math.Max(1, plantilla.Resolucion);

        // Entre los de su papel y su orientación gana el de ancho más cercano.
        FormatoDePapel? elegido = Todos
            .Where(f => f.Papel == plantilla.TamanoPapel
                && (f.Papel == TamanoPapel.Cuadrado
                    || (f.Orientacion == Orientacion.Horizontal) == horizontal))
            .MinBy(f => Math.Abs(f.Ancho * ppp - plantilla.AnchoPx));
        if (elegido is not null)
            return elegido;

        // Rounds to the nearest half inch, halves going up: 1275 px at 300 ppp is 4.25 in, doubled
        // 8.5, rounded 9, halved 4.5.
        double Pulgadas(int px) => Math.Round(px / (double)ppp * 2, MidpointRounding.AwayFromZero) / 2;

        // The Id comes from the rounded inches in invariant "0.#": 4.5 and 6 give "4.5x6", never
        // "4,5x6".
        double ancho = Pulgadas(plantilla.AnchoPx), alto = Pulgadas(plantilla.AltoPx);
        // The record compares by value, so ParaReimprimir matches this built format only if a
        // session paper has the same Id, paper, orientation and sizes.
        return new FormatoDePapel(Id(ancho, alto), plantilla.TamanoPapel,
            horizontal ? Orientacion.Horizontal : Orientacion.Vertical, ancho, alto);
    }

    /// <summary>
    /// La etiqueta que se muestra para un formato en la unidad elegida: en pulgadas, con el
    /// separador decimal de la cultura; en centímetros, la medida conocida del papel o la
    /// conversión redondeada. Lo que no se entiende como medida se devuelve tal cual.
    /// </summary>
    /// <param name="id">El identificador del formato.</param>
    public static string Etiqueta(string id)
    {
        // Spaces, "×" and a comma decimal are folded so "6 × 8" and "3,5x5" become "6x8" and
        // "3.5x5" before any lookup or parse.
        string normalizado = id.Trim().Replace(" ", string.Empty).Replace('×', 'x').Replace(',', '.').ToLowerInvariant();
        // In inches the folded id is shown with the UI culture's decimal separator: "3.5x5" reads
        // "3,5x5" where that separator is a comma.
        if (Unidad == UnidadDeMedida.Pulgadas)
            return normalizado.Replace(".", CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator);

        // Listed sizes use their listed centimeter name; the lookup ignores case.
        if (EnCentimetros.TryGetValue(normalizado, out string? centimetros))
            return centimetros;

        // No "x" or more than one gives a length other than 2, and the caller gets the id as
        // passed, not the folded form.
        string[] partes = normalizado.Split('x');
        // Parsed in invariant culture, which works because commas were already turned into dots.
        if (partes.Length != 2
            || !double.TryParse(partes[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double ancho)
            || !double.TryParse(partes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double alto))
            return id;

        // 2.54 cm per inch, rounded to whole cm: "3.5x5" gives 8.89 and 12.7, so "9x13".
        return Redondear(ancho * 2.54) + "x" + Redondear(alto * 2.54);
    }

    /// <summary>La etiqueta de un formato en la unidad elegida.</summary>
    /// <param name="formato">El formato a mostrar.</param>
    public static string Etiqueta(FormatoDePapel formato) => Etiqueta(formato.Id);

    /// <summary>
    /// La plantilla con que una sesión se reimprime.
    /// </summary>
    /// <remarks>
    /// Se usa la plantilla de la sesión si se encuentra, y si no la de por defecto. Si la
    /// sesión tiene papel, se le impone a la plantilla.
    /// </remarks>
    /// <param name="sesion">La sesión a reimprimir, o nada si no se sabe más que el papel.</param>
    /// <param name="buscar">Para encontrar su plantilla por Id.</param>
    /// <param name="porDefecto">Con la que no sale ninguna.</param>
    public static Plantilla ParaReimprimir(Sesion? sesion, Func<string, Plantilla?> buscar, Plantilla porDefecto)
    {
        // A session without IdPlantilla, or one whose Id buscar does not find, falls back to
        // porDefecto.
        Plantilla? plantilla = sesion?.IdPlantilla is { } id ? buscar(id) : null;
        plantilla ??= porDefecto;

        // With no session, or a session without paper, the template is returned unchanged.
        FormatoDePapel? papel = sesion?.Papel;
        // The session's paper replaces the template's only when De of the template differs from
        // it.
        return papel is null ? plantilla : ParaReimprimir(plantilla, papel);
    }

    /// <summary>
    /// La plantilla que se imprime, con el papel de la sesión impuesto encima si no es el de
    /// la plantilla —con su resolución y sus dimensiones—.
    /// </summary>
    /// <param name="plantilla">La plantilla de por defecto o la que ya venía.</param>
    /// <param name="papel">El papel que se pide.</param>
    public static Plantilla ParaReimprimir(Plantilla? plantilla, FormatoDePapel papel)
        => plantilla is not null && De(plantilla) == papel
            ? plantilla
            : new Plantilla
            {
                Id = plantilla?.Id ?? papel.Id,
                Nombre = plantilla?.Nombre ?? papel.Id,
                TamanoPapel = papel.Papel,
                Resolucion = 300,
                AnchoPx = (int)Math.Round(papel.Ancho * 300),
                AltoPx = (int)Math.Round(papel.Alto * 300),
            };

    /// <summary>
    /// Cada valor en la unidad elegida: las medidas y las listas de medidas se pasan por su
    /// etiqueta. Lo que no es una medida se devuelve tal cual.
    /// </summary>
    /// <param name="valores">Los valores a mostrar.</param>
    public static string[] EnLaUnidad(IEnumerable<string> valores)
        => valores.Select(v => EsMedida().IsMatch(v) ? Etiqueta(v)
            : EsListaDeMedidas(v) ? string.Join(", ", v.Split(", ").Select(Etiqueta))
            : v).ToArray();

    /// <summary>
    /// Una lista de medidas separadas por coma y espacio.
    /// </summary>
    private static bool EsListaDeMedidas(string valor)
        => valor.Contains(", ") && valor.Split(", ").All(EsMedida().IsMatch);

    /// <summary>Dos números separados por una equis: «6x8».</summary>
    [GeneratedRegex(@"^\s*\d+([.,]\d+)?\s*[xX×]\s*\d+([.,]\d+)?\s*$")]
    private static partial Regex EsMedida();

    /// <summary>Las medidas, sin que se les vaya el decimal a ningún lado por la cultura.</summary>
    private static string Id(double ancho, double alto)
        => string.Create(CultureInfo.InvariantCulture, $"{ancho:0.#}x{alto:0.#}");

    /// <summary>
    /// Los centímetros redondeados a entero, en invarianta.
    /// </summary>
    private static string Redondear(double cm)
        => Math.Round(cm, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Los tipos de letra que vienen con TorvoTec, cada uno con el archivo de su versión normal
/// y —donde la familia trae una— el de su negrita.
/// </summary>
/// <remarks>
/// Los archivos van en la carpeta <see cref="Carpeta"/>, al lado del ejecutable, así que no
/// dependen de lo que el ordenador traiga.
/// </remarks>
public static class FuentesDePlantilla
{
    /// <summary>La carpeta de los archivos, al lado del ejecutable.</summary>
    public const string Carpeta = "Fuentes";

    /// <summary>La familia que toma el sitio de una que el entorno no traiga.</summary>
    public const string Respaldo = "Noto Sans SC";

    /// <summary>
    /// El archivo de una familia de las que vienen (<c>null</c> si no es una), en negrita si se
    /// pide y la familia la trae. <c>null</c>, también, si el archivo no está.
    /// </summary>
    public static string? Ruta(string familia, bool negrita)
    {
        if (!Incluidas.TryGetValue(familia, out var archivos))
            return null;

        // Asking for bold in a family without a bold file gives the regular file.
        string archivo = negrita && archivos.Negrita is not null ? archivos.Negrita : archivos.Normal;
        // Resolved against the executable's folder, not the working directory.
        string ruta = System.IO.Path.Combine(AppContext.BaseDirectory, Carpeta, archivo);
        // A missing file returns null, the same as an unknown family.
        return System.IO.File.Exists(ruta) ? ruta : null;
    }

    /// <summary>La normal y la negrita de cada una, por su nombre de familia.</summary>
    public static readonly IReadOnlyDictionary<string, (string Normal, string? Negrita)> Incluidas =
        new Dictionary<string, (string, string?)>(StringComparer.OrdinalIgnoreCase)
        {
            // Keys match case-insensitively; Respaldo is one of them, so it resolves like any
            // other family.
            ["Great Vibes"] = ("GreatVibes-Regular.ttf", null),
            ["Parisienne"] = ("Parisienne-Regular.ttf", null),
            ["Allura"] = ("Allura-Regular.ttf", null),
            ["Alex Brush"] = ("AlexBrush-Regular.ttf", null),
            ["Pinyon Script"] = ("PinyonScript-Regular.ttf", null),
            ["Tangerine"] = ("Tangerine-Regular.ttf", "Tangerine-Bold.ttf"),
            ["Italianno"] = ("Italianno-Regular.ttf", null),
            ["Sacramento"] = ("Sacramento-Regular.ttf", null),
            ["Poppins"] = ("Poppins-Regular.ttf", "Poppins-Bold.ttf"),
            ["IBM Plex Sans"] = ("IBMPlexSans-Regular.ttf", "IBMPlexSans-Bold.ttf"),
            ["Arizonia"] = ("Arizonia-Regular.ttf", null),
            ["Rouge Script"] = ("RougeScript-Regular.ttf", null),
            ["Mr De Haviland"] = ("MrDeHaviland-Regular.ttf", null),
            ["Monsieur La Doulaise"] = ("MonsieurLaDoulaise-Regular.ttf", null),
            ["Lavishly Yours"] = ("LavishlyYours-Regular.ttf", null),
            ["Playball"] = ("Playball-Regular.ttf", null),
            ["Marck Script"] = ("MarckScript-Regular.ttf", null),
            ["Norican"] = ("Norican-Regular.ttf", null),
            ["Cookie"] = ("Cookie-Regular.ttf", null),
            ["Courgette"] = ("Courgette-Regular.ttf", null),
            ["DM Serif Display"] = ("DMSerifDisplay-Regular.ttf", null),
            ["Abril Fatface"] = ("AbrilFatface-Regular.ttf", null),
            ["Pacifico"] = ("Pacifico-Regular.ttf", null),
            ["Lobster"] = ("Lobster-Regular.ttf", null),
            ["Kaushan Script"] = ("KaushanScript-Regular.ttf", null),
            ["Berkshire Swash"] = ("BerkshireSwash-Regular.ttf", null),
            ["Amatic SC"] = ("AmaticSC-Regular.ttf", "AmaticSC-Bold.ttf"),
            ["Bebas Neue"] = ("BebasNeue-Regular.ttf", null),
            ["Anton"] = ("Anton-Regular.ttf", null),
            ["Righteous"] = ("Righteous-Regular.ttf", null),
            ["Bungee"] = ("Bungee-Regular.ttf", null),
            ["Limelight"] = ("Limelight-Regular.ttf", null),
            ["Monoton"] = ("Monoton-Regular.ttf", null),
            ["Noto Sans SC"] = ("NotoSansSC-Regular.otf", "NotoSansSC-Bold.otf"),
        };
}
