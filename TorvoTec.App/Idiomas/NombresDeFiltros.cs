using System.Globalization;
using System.Linq;
using System.Text;

namespace TorvoTec.App.Idiomas;

/// <summary>
/// Da a cada filtro y a cada familia de filtros el nombre que tenga en el catálogo del idioma de la interfaz.
/// </summary>
public static class NombresDeFiltros
{
    /// <summary>El nombre de un filtro en el idioma de la interfaz, y si no lo tiene, el que trae.</summary>
    public static string Filtro(string nombre) => Textos.Buscar("Fil_" + Clave(nombre)) ?? nombre;

    /// <summary>El nombre de una familia en el idioma de la interfaz, y si no lo tiene, el que trae.</summary>
    public static string Familia(string familia) => Textos.Buscar("Fam_" + Clave(familia)) ?? familia;

    /// <summary>
    /// La clave con que se busca el nombre: el texto sin tildes, palabra a palabra, con mayúscula inicial
    /// y unidas por guiones bajos.
    /// </summary>
    public static string Clave(string texto)
    {
        var palabras = new StringBuilder();
        // FormD splits an accented letter into its base letter and a mark, and the loop drops the
        // mark, so "Cálido" becomes "Calido".
        var n = texto.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < n.Length; i++)
        {
            var c = n[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                palabras.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }
        // Runs of breaks collapse, and only the first letter changes, so "blanco y negro" gives
        // "Blanco_Y_Negro". Text without letters or digits gives an empty key.
        return string.Join('_', palabras.ToString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }
}
