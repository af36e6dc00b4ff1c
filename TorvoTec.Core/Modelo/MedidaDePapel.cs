using System.Globalization;

namespace TorvoTec.Core.Modelo;

/// <summary>
/// Un tamaño de papel en pulgadas, por su lado corto y su lado largo: da igual cómo se gire.
/// </summary>
public sealed record MedidaDePapel
{
    /// <summary>Lo que dos medidas pueden diferir y seguir siendo el mismo papel.</summary>
    private const double Margen = 0.1;

    public MedidaDePapel(double ladoA, double ladoB)
    {
        Corto = Math.Min(ladoA, ladoB);
        Largo = Math.Max(ladoA, ladoB);
    }

    public double Corto { get; }
    public double Largo { get; }

    /// <summary>El nombre del papel, corto por largo y en invarianta: «4x6», «4.5x8».</summary>
    public string Nombre => NombreConocido ?? string.Create(CultureInfo.InvariantCulture, $"{Corto:0.#}x{Largo:0.#}");

    /// <summary>La tira de 2x6.</summary>
    public bool EsTira => Coincide(Tira);

    /// <summary>Dos, una junto a otra, hacen un papel de los de siempre (dos 4x6 en un 6x8).</summary>
    public bool EsMediaHoja => !EsTira && Hojas.Any(h => h.Coincide(new MedidaDePapel(Corto * 2, Largo)));

    public static MedidaDePapel DeLados(double ancho, double alto) => new(ancho, alto);

    /// <summary>Si es el mismo papel, con un margen de una décima de pulgada.</summary>
    public bool Coincide(MedidaDePapel otra)
        => Math.Abs(Corto - otra.Corto) <= Margen && Math.Abs(Largo - otra.Largo) <= Margen;

    /// <summary>Si cabe entero en <paramref name="papel"/>.</summary>
    public bool CabeEn(MedidaDePapel papel) => Corto <= papel.Corto + Margen && Largo <= papel.Largo + Margen;

    /// <summary>
    /// Lee un papel por su nombre: «4x6», «6 x 8», «4,5x8», «15x20cm», «A4» o «Carta». Nulo si no es un papel.
    /// </summary>
    public static MedidaDePapel? Parsear(string? texto)
    {
        var limpio = (texto ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty)
            .Replace('×', 'x').Replace(',', '.').Replace("\"", string.Empty);
        if (limpio.Length == 0)
            return null;
        foreach (var (nombre, medida) in Conocidos)
        {
            if (limpio == nombre.ToLowerInvariant())
                return medida;
        }

        var centimetros = limpio.EndsWith("cm", StringComparison.Ordinal);
        var partes = (centimetros ? limpio[..^2] : limpio).Split('x');
        if (partes.Length != 2
            || !double.TryParse(partes[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            || !double.TryParse(partes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b)
            || a <= 0 || b <= 0)
            return null;
        return centimetros ? new MedidaDePapel(a / 2.54, b / 2.54) : new MedidaDePapel(a, b);
    }

    private string? NombreConocido => Conocidos.FirstOrDefault(c => c.Medida.Corto == Corto && c.Medida.Largo == Largo).Nombre;

    private static readonly MedidaDePapel Tira = new(2, 6);

    private static readonly (string Nombre, MedidaDePapel Medida)[] Conocidos =
    [
        ("A4", new MedidaDePapel(8.27, 11.69)),
        ("Carta", new MedidaDePapel(8.5, 11)),
        ("Letter", new MedidaDePapel(8.5, 11)),
    ];

    private static readonly MedidaDePapel[] Hojas =
        [new(4, 6), new(5, 7), new(6, 8), new(6, 9), new(8, 10), new(8, 12)];
}

/// <summary>Un aviso sobre cómo va a salir una plantilla en un papel, con la clave de su texto y sus valores.</summary>
public sealed record AvisoDeImpresion(GravedadDelAviso Gravedad, string Clave, string[] Valores, ArregloDeImpresion Arreglo);

/// <summary>
/// Cómo se monta la copia en el papel: cuántas tiras van en cada hoja y en qué papel.
/// </summary>
/// <param name="Tiras">Las copias del diseño que van juntas en la hoja.</param>
/// <param name="Papel">El papel de la hoja, si se sabe.</param>
/// <param name="DesignShortSide">El lado corto del diseño en pulgadas, para pasar del papel a píxeles.</param>
public sealed record HojaDeImpresion(int Tiras, MedidaDePapel? Papel, double DesignShortSide)
{
    /// <summary>Una copia por hoja, sin montar nada.</summary>
    public static HojaDeImpresion Sencilla { get; } = new(1, null, 0);

    /// <summary>Si las copias se montan sobre una hoja en lugar de imprimirse tal cual.</summary>
    public bool Montada => Tiras > 1 || Papel is not null;
}

/// <summary>El plan de una impresión: la hoja, el papel del diseño, el de la impresora y los avisos.</summary>
public sealed class PlanDeImpresion(HojaDeImpresion hoja, MedidaDePapel diseno, MedidaDePapel? papel, List<AvisoDeImpresion> avisos)
{
    public HojaDeImpresion Hoja { get; } = hoja;
    public MedidaDePapel Diseno { get; } = diseno;
    public MedidaDePapel? Papel { get; } = papel;
    public IReadOnlyList<AvisoDeImpresion> Avisos { get; } = avisos;
    public int Tiras => Hoja.Tiras;
    public bool UsaHoja => Hoja.Montada;
    public bool SinErrores => Avisos.All(a => a.Gravedad != GravedadDelAviso.Error);
    /// <summary>Sin impresora configurada no sale nada.</summary>
    public bool NoSeImprime => Avisos.Any(a => a.Clave == "NImp_Compat_SinImpresora");
}
