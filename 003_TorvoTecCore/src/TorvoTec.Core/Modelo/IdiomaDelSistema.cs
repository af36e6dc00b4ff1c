using System.Globalization;

namespace TorvoTec.Core.Modelo;

/// <summary>
/// Idioma de la interfaz: elige, a partir del nombre de una cultura, uno de los
/// idiomas que trae la app.
/// </summary>
public static class IdiomaDelSistema
{
    // Los idiomas que trae la app.
    private static readonly string[] Codigos = { "es", "en", "pt", "it", "de", "fr", "pl" };

    /// <summary>
    /// El idioma del sistema si la app lo trae; el chino se distingue en
    /// tradicional y simplificado. Si no se reconoce, español.
    /// </summary>
    public static string Elegir(string nombreDeCultura)
    {
        if (string.IsNullOrWhiteSpace(nombreDeCultura)) return "es";
        CultureInfo cultura;
        try { cultura = CultureInfo.GetCultureInfo(nombreDeCultura); }
        catch (CultureNotFoundException) { return "es"; }  // un idioma que no existe (mal escrito, o un codigo privado sin nombre)
        if (cultura.TwoLetterISOLanguageName == "zh") return EsTradicional(cultura) ? "zh-Hant" : "zh-Hans";
        string codigo = cultura.TwoLetterISOLanguageName;
        return Array.Exists(Codigos, c => c == codigo) ? codigo : "es";
    }

    // "zh-HK", "zh-TW", "zh-MO", "zh-Hant" y "zh-CHT": tradicional. Se mira el
    // nombre de la cultura y el de sus parentales.
    private static bool EsTradicional(CultureInfo cultura)
    {
        for (CultureInfo? c = cultura; c is not null && !string.IsNullOrEmpty(c.Name); c = c.Parent)
            if (c.Name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
                c.Name is "zh-TW" or "zh-HK" or "zh-MO" or "zh-CHT")
                return true;
        return false;
    }
}
