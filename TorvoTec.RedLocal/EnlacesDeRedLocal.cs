using System.Text.RegularExpressions;

namespace TorvoTec.RedLocal;

/// <summary>
/// Las rutas de los enlaces (ruta y consulta, sin la dirección base) y la forma que
/// debe tener un identificador para entrar en una de ellas.
/// </summary>
public static partial class EnlacesDeRedLocal
{
    /// <summary>Un trozo de ruta seguro: letras, cifras, guion y guion bajo, hasta 64.</summary>
    public static bool EsIdValido(string? id) => id is not null && IdSeguro().IsMatch(id);

    /// <summary>
    /// Every value is escaped separately, so a '/', '?' or '#' inside an event, session or token
    /// cannot change the route or the query.
    /// </summary>
    public static string Sesion(string evento, string sesion, string token)
        => $"/p/{Escapar(evento)}/{Escapar(sesion)}?k={Escapar(token)}";

    public static string Galeria(string evento, string token)
        => $"/g/{Escapar(evento)}?k={Escapar(token)}";

    public static string Mural(string evento, string token)
        => $"/g/{Escapar(evento)}/mural?k={Escapar(token)}";

    /// <summary>El mando lleva la clave tras <c>#</c>: el navegador no la manda en la petición de la página.</summary>
    public static string Mando(string evento, string token)
        => $"/r/{Escapar(evento)}#k={Escapar(token)}";

    public static string Prueba(string token) => $"/t/prueba?k={Escapar(token)}";

    private static string Escapar(string texto) => Uri.EscapeDataString(texto);

    /// <summary>
    /// The anchors make the whole string match, so an id with a single disallowed character or over
    /// 64 characters is rejected.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
    private static partial Regex IdSeguro();
}
