using System.Net;

namespace TorvoTec.RedLocal;

/// <summary>
/// Una dirección del equipo que sirve para la red local, con lo que la atestigua:
/// el adaptador, la red Wi-Fi (<c>null</c> por cable o si no se sabe) y la puerta de enlace.
/// </summary>
public sealed record CandidataDeDireccion(
    IPAddress Direccion,
    string? Adaptador,
    string? Red,
    IPAddress? PuertaDeEnlace);

/// <summary>Lo que la página de una sesión enlaza: la foto, el clip y sus descargas.</summary>
public sealed record SesionEnPagina(
    string? ImagenUrl,
    string? DescargaUrl,
    string? VideoUrl,
    string? DescargaDeVideoUrl,
    bool VideoEsGif);

/// <summary>Una casilla de la galería: su miniatura y su descarga.</summary>
public sealed record ElementoDeGaleria(string MiniaturaUrl, string DescargaUrl);

/// <summary>
/// Un paso de la comprobación de la red (wifi, red, impresora, servidor, autoprueba,
/// cortafuegos), con su estado y la frase que lo explica.
/// </summary>
public sealed record PasoDeComprobacion(string Id, EstadoDelPaso Estado, string Detalle);

/// <summary>Los pasos de la comprobación y la dirección y la red con las que se ha hecho.</summary>
public sealed record ResultadoDeComprobacion(
    IReadOnlyList<PasoDeComprobacion> Pasos,
    IPAddress? Direccion,
    string? Red,
    string? DireccionBase)
{
    /// <summary>Se puede encender si ningún paso ha fallado; los avisos no lo impiden.</summary>
    public bool PuedeActivarse => Pasos.All(p => p.Estado != EstadoDelPaso.Fallo);
}

/// <summary>Una red que el operador puede elegir; la lista la muestra por su etiqueta.</summary>
public sealed record OpcionDeRed(IPAddress Direccion, string Etiqueta)
{
    /// <summary>
    /// List controls display an item with ToString, so the operator sees the label and not the
    /// address.
    /// </summary>
    public override string ToString() => Etiqueta;
}
