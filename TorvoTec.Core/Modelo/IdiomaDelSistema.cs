using System.Globalization;
using System.Text.Json;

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

    /// <summary>
    /// El idioma que se eligió al instalar (la clave «Language» de las preferencias que deja
    /// el instalador), llevado a uno de los que trae la app. Null si no hay ninguno.
    /// </summary>
    public static string? DelInstalador(string rutaDePreferencias)
    {
        try
        {
            if (!File.Exists(rutaDePreferencias)) return null;
            using var documento = JsonDocument.Parse(File.ReadAllText(rutaDePreferencias));
            return documento.RootElement.ValueKind == JsonValueKind.Object
                   && documento.RootElement.TryGetProperty("Language", out var valor)
                   && valor.GetString() is { Length: > 0 } idioma
                ? Elegir(idioma)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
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
