namespace TorvoTec.Core;

/// <summary>
/// Dónde guarda la app sus datos: todo cuelga de una carpeta del usuario, salvo los eventos,
/// que el operador puede llevarse a otra.
/// </summary>
public static class RutasDeDatos
{
    /// <summary>La carpeta de datos de TorvoTec en el equipo.</summary>
    public static string Raiz { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "TorvoTec");

    /// <summary>Donde van los eventos mientras no se elija otra carpeta.</summary>
    public static string EventosPorDefecto => Path.Combine(Raiz, "Eventos");

    /// <summary>Los registros de la app.</summary>
    public static string Registros => Path.Combine(Raiz, "Registros");

    /// <summary>Los fondos y marcos que añade el operador.</summary>
    public static string Biblioteca => Path.Combine(Raiz, "Biblioteca");

    /// <summary>Los ajustes de la app.</summary>
    public static string RutaDeAjustes => Path.Combine(Raiz, "ajustes.json");

    /// <summary>Las preferencias que deja el instalador (idioma, código de distribuidor).</summary>
    public static string RutaDePreferencias => Path.Combine(Raiz, "preferencias.json");
}
