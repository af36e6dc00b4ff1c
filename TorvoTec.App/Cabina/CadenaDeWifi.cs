using System.Text;

namespace TorvoTec.App.Cabina;

/// <summary>
/// El texto del QR que conecta un móvil a una Wi-Fi: <c>WIFI:T:WPA;S:red;P:clave;;</c>, con los
/// caracteres especiales escapados como pide el formato.
/// </summary>
public static class CadenaDeWifi
{
    /// <summary>La cadena para la red y la clave; nada si no se sabe el nombre de la red.</summary>
    public static string? Construir(string? red, string clave)
    {
        // A null or empty network name gives null instead of a string with an empty network name.
        if (string.IsNullOrEmpty(red)) return null;
        return $"WIFI:T:WPA;S:{Escapar(red)};P:{Escapar(clave)};;";
    }

    private static string Escapar(string texto)
    {
        var escapado = new StringBuilder(texto.Length);
        foreach (var c in texto)
        {
            // A backslash gets escaped as well, so it cannot be read as the start of an escape.
            // For example, "a;b" becomes "a\;b".
            if (c is '\\' or ';' or ',' or ':' or '"') escapado.Append('\\');
            escapado.Append(c);
        }
        return escapado.ToString();
    }
}
