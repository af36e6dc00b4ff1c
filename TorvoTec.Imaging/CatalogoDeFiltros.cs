using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace TorvoTec.Imaging;

/// <summary>
/// Una entrada del catálogo de filtros. Un filtro es una matriz de color fija —cinco
/// componentes por canal, veinte en total, en el orden que usa Skia para las matrices de
/// color: cada canal de salida se calcula con sus cuatro canales de entrada y su término
/// independiente—.
/// </summary>
public sealed record FiltroDeFabrica(string Nombre, string Familia, float[] Matriz);

/// <summary>
/// El catálogo de fábrica y el álgebra de matrices con que se trabaja.
/// </summary>
public static class CatalogoDeFiltros
{
    public const string Original = "Original";
    public const string Clasicos = "Clásicos", Calidos = "Cálidos", Frios = "Fríos", Cine = "Cine", Intensos = "Intensos";

    /// <summary>Las familias en el orden en que se ofrecen.</summary>
    public static IReadOnlyList<string> Familias { get; } = [Clasicos, Calidos, Frios, Cine, Intensos];

    /// <summary>
    /// Lazy defers Construir until first use, which comes after the later static fields Identidad
    /// and DelAnterior are initialized; built eagerly here, it would read them as null.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<FiltroDeFabrica>> Lista = new(Construir);

    public static IReadOnlyList<FiltroDeFabrica> Todos => Lista.Value;
    /// <summary>
    /// A new list is built on every read.
    /// </summary>
    public static IReadOnlyList<string> Nombres => [.. Todos.Select(f => f.Nombre)];

    /// <summary>Renombrados: el nombre con el que se hallaba un filtro antes.</summary>
    static readonly Dictionary<string, string> Sustitutos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Natural"] = Original, ["Neutro limpio"] = Original, ["Brillo limpio"] = Original,
        ["Contraste suave"] = Original,
        ["Desaturado"] = "Desvaído", ["Cine mate"] = "Desvaído", ["Piel cálida"] = "Cálido",
        ["Película Kodak suave"] = "Cálido", ["Pastel suave"] = "Vintage desvanecido",
        ["Cinemático desvanecido"] = "Vintage desvanecido", ["Frío limpio"] = "Frío", ["Azul dramático"] = "Frío intenso",
        ["Cine teal y naranja suave"] = "Teal y naranja pro", ["Vibrante"] = "Pop intenso",
        ["HDR suave"] = "Contraste alto"
    };

    /// <summary>El filtro con ese nombre, o <see langword="null"/> si no existe.</summary>
    public static FiltroDeFabrica? Buscar(string? nombre) =>
        Todos.FirstOrDefault(f => string.Equals(f.Nombre, Vigente(nombre), StringComparison.OrdinalIgnoreCase));
    /// <summary>El nombre bajo el que queda hoy un filtro al que se pusiera otro antes.</summary>
    public static string? Vigente(string? nombre) => nombre is not null && Sustitutos.TryGetValue(nombre, out var v) ? v : nombre;

    /// <summary>
    /// El ColorFilter de un filtro al <paramref name="intensidad"/> dada (0–100; el 100 es
    /// el filtro íntegro y 0 la imagen sin tocar). <see langword="null"/> si no hay que
    /// pintarlo: no existe o es el Original.
    /// </summary>
    public static SKColorFilter? Crear(string? nombre, int intensidad = 100)
    {
        var f = Buscar(nombre);
        // Buscar resolves old names through Sustitutos, so a renamed name such as "Natural" yields
        // null here, just as Original does.
        return f is null || f.Nombre == Original ? null : SKColorFilter.CreateColorMatrix(Mezclar(f.Matriz, intensidad));
    }

    /// <summary>La matriz a intensidad parcial: mezcla la identidad con ella.</summary>
    public static float[] Mezclar(float[] matriz, int intensidad)
    {
        // Out-of-range intensity is clamped, so 150 acts as 100 and -5 as 0.
        var f = Math.Clamp(intensidad, 0, 100) / 100f;
        var m = new float[20];
        // This is a linear blend per component, and both arrays must hold twenty values. At 50, a
        // 1.35 diagonal becomes 1.175 and a -0.175 offset becomes -0.0875.
        for (var i = 0; i < 20; i++) m[i] = Identidad[i] + f * (matriz[i] - Identidad[i]);
        return m;
    }

    /// <summary>
    /// Veinte números separados por comas o espacios; nada más se admite.
    /// </summary>
    public static float[]? LeerMatriz(string texto)
    {
        // Invariant culture makes the point the only decimal separator, so a comma always splits
        // numbers. Tokens that fail to parse or are not finite are dropped before counting.
        var numeros = texto.Split([',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : float.NaN)
            .Where(float.IsFinite).ToArray();
        return numeros.Length == 20 ? numeros : null;
    }

    /// <summary>
    /// Arma el catálogo: primero los filtros fijos y, detrás, los del catálogo anterior
    /// cuyo recurso se encuentre.
    /// </summary>
    static IReadOnlyList<FiltroDeFabrica> Construir()
    {
        var lista = new List<FiltroDeFabrica>
        {
            new(Original, Clasicos, Identidad),
            new("Blanco y Negro", Clasicos, [0.299f, 0.587f, 0.114f, 0, 0, 0.299f, 0.587f, 0.114f, 0, 0, 0.299f, 0.587f, 0.114f, 0, 0, 0, 0, 0, 1, 0]),
            new("Blanco y Negro Glam", Clasicos, Componer(Contraste(1.28f, 0.05490196f), [0.299f, 0.587f, 0.114f, 0, 0, 0.299f, 0.587f, 0.114f, 0, 0, 0.299f, 0.587f, 0.114f, 0, 0, 0, 0, 0, 1, 0])),
            new("Sepia", Calidos, [0.393f, 0.769f, 0.189f, 0, 0, 0.349f, 0.686f, 0.168f, 0, 0, 0.272f, 0.534f, 0.131f, 0, 0, 0, 0, 0, 1, 0]),
            new("Cálido", Calidos, [1.1f, 0, 0, 0, 0.047058824f, 0, 1.02f, 0, 0, 0.015686275f, 0, 0, 0.9f, 0, -0.023529412f, 0, 0, 0, 1, 0]),
            new("Frío", Frios, [0.92f, 0, 0, 0, -0.023529412f, 0, 0.99f, 0, 0, 0.007843138f, 0, 0, 1.12f, 0, 0.047058824f, 0, 0, 0, 1, 0]),
            new("Contraste alto", Intensos, Contraste(1.35f, 0)),
            new("Desvaído", Clasicos, [0.88f, 0, 0, 0, 0.101960786f, 0, 0.88f, 0, 0, 0.09411765f, 0, 0, 0.88f, 0, 0.11764706f, 0, 0, 0, 1, 0])
        };
        // Resource filters go after the fixed ones, in DelAnterior order. A missing or invalid
        // resource leaves its filter out, and any Sustitutos name pointing to it then finds
        // nothing.
        foreach (var (fichero, nombre, familia) in DelAnterior)
            if (LeerRecurso(fichero) is { } matriz)
                lista.Add(new FiltroDeFabrica(nombre, familia, matriz));
        return lista;
    }

    /// <summary>
    /// Los filtros del catálogo anterior, cuya matriz viaja como recurso incrustado:
    /// fichero, nombre y familia de cada uno.
    /// </summary>
    static readonly (string fichero, string nombre, string familia)[] DelAnterior =
    [
        ("gold_tint", "Tinte dorado", Calidos),
        ("retro", "Retro", Calidos),
        ("vintage_fade", "Vintage desvanecido", Calidos),
        ("pink_rose", "Rosa suave", Calidos),
        ("cool", "Frío intenso", Frios),
        ("green_forest", "Verde bosque", Frios),
        ("teal_orange_pro", "Teal y naranja pro", Cine),
        ("bleach_bypass", "Bleach bypass", Cine),
        ("pop_punch", "Pop intenso", Intensos)
    ];

    /// <summary>
    /// Una matriz en un recurso aparte: una línea con veinte números. <see langword="null"/>
    /// si el recurso no existe o no es válido.
    /// </summary>
    static float[]? LeerRecurso(string fichero)
    {
        // The embedded resource name must match this string exactly, case included.
        using var recurso = typeof(CatalogoDeFiltros).Assembly.GetManifestResourceStream($"TorvoTec.Imaging.Filtros.{fichero}.matrix");
        if (recurso is null) return null;
        using var lector = new StreamReader(recurso);
        return LeerMatriz(lector.ReadToEnd());
    }

    /// <summary>Contraste alrededor de la mitad del rango, con un brillo añadido.</summary>
    static float[] Contraste(float factor, float brillo)
    {
        // Mid-gray keeps its value before the brightness is added: factor 1.35 gives c = -0.175,
        // and 0.5 × 1.35 - 0.175 = 0.5.
        var c = 0.5f * (1f - factor) + brillo;
        return [factor, 0, 0, 0, c, 0, factor, 0, 0, c, 0, 0, factor, 0, c, 0, 0, 0, 1, 0];
    }

    /// <summary>
    /// Producto de matrices de color como Skia las entiende: aplicar <paramref name="primero"/>
    /// y después <paramref name="despues"/> (veinte componentes cada una, filas por canal de
    /// salida con las cuatro entradas seguidas de su término independiente).
    /// </summary>
    static float[] Componer(float[] despues, float[] primero)
    {
        var r = new float[20];
        for (var fila = 0; fila < 4; fila++)
            for (var columna = 0; columna < 5; columna++)
            {
                // Only the offset column carries despues's own term; primero's offset enters
                // through despues's linear part, so the order of the arguments matters.
                var suma = columna == 4 ? despues[fila * 5 + 4] : 0f;
                for (var x = 0; x < 4; x++) suma += despues[fila * 5 + x] * primero[x * 5 + columna];
                r[fila * 5 + columna] = suma;
            }
        return r;
    }

    /// <summary>La matriz de la identidad, en la misma forma de veinte números.</summary>
    static readonly float[] Identidad = [1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0];
}
