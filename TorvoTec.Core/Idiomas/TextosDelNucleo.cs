using System.Globalization;
using System.Resources;

namespace TorvoTec.Core.Idiomas;

/// <summary>
/// Los textos del núcleo, leídos del recurso TextosDelNucleo en la cultura de interfaz actual. Una clave
/// que falta se muestra entre corchetes.
/// </summary>
public static class TextosDelNucleo
{
    private static readonly ResourceManager Recursos
     = new("TorvoTec.Core.Idiomas.TextosDelNucleo", typeof(TextosDelNucleo).Assembly);

    /// <summary>
    /// A key missing in every culture comes back as "[clave]", never null, so a missing text shows
    /// on screen.
    /// </summary>
    public static string T(string clave)
        => Recursos.GetString(clave, CultureInfo.CurrentUICulture) ?? $"[{clave}]";

    /// <summary>
    /// The text is looked up in the UI culture, but numbers and dates in the values are formatted
    /// with the current culture.
    /// </summary>
    public static string T(string clave, params object[] valores)
        => string.Format(CultureInfo.CurrentCulture, T(clave), valores);
}
