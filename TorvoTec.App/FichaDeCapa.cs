using System.Windows.Media;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App;

/// <summary>La ficha de una capa en el lienzo de la edición: lo que el fotógrafo ve en la lista, casi
/// todo sacado de la capa misma. El tipo se lo doy yo, que soy el que sabe que una imagen que viene
/// del disco y pone «fondo» es un fondo y no «imagen suelta» (el modelo a secas no lo sabe). La miniatura,
/// si la hay, la pone quien arma el lienzo.</summary>
public sealed class FichaDeCapa(Capa capa, ImageSource? miniatura = null)
{
    /// <summary>La capa de verdad, la que se enseña en esta ficha.</summary>
    public Capa Capa { get; } = capa;

    /// <summary>El trocito de imagen de la capa; <c>null</c> no enseña nada.</summary>
    public ImageSource? Miniatura { get; } = miniatura;

    /// <summary>
    /// Reads and writes the layer's own flag, so ticking the box in the list hides or shows the
    /// real layer itself, not a value kept by the card.
    /// </summary>
    public bool Visible { get => Capa.Visible; set => Capa.Visible = value; }

    /// <summary>Lo que se escribe al lado del trocito: foto con su número, fondo, marco, imagen con el
    /// nombre de su archivo, texto recortado, figura, código QR o dato de la sesión.
    /// «Imagen (foto.png)» es lo más útil de todo cuando hay varias sueltas.
    /// Cada tipo sale de <c>Edi_Capa_*</c> en los idiomas.</summary>
    public string Descripcion => Capa switch
    {
        CapaFoto foto => Textos.T("Edi_Capa_Foto", foto.Indice),
        CapaImagen imagen => imagen.Funcion switch
        {
            "fondo" => Textos.T("Edi_Capa_Fondo"),
            "marco" => Textos.T("Edi_Capa_Marco"),
            _ => Textos.T("Edi_Capa_Imagen", Path.GetFileName(imagen.Ruta)),
        },
        // El texto de relleno de Nuevo no vale ni para recordarlo: «Texto nuevo» a secas, o «Texto:
        // Texto nuevo», que son dos veces lo mismo. El que pone el fotógrafo se recorta, que no cabe por entero.
        CapaTexto { Texto: var texto } when texto == Textos.T("Pla_Texto_Nuevo") => texto,
        CapaTexto { Texto: var texto } => Textos.T("Edi_Capa_Texto", Recortar(texto)),
        CapaFigura => Textos.T("Ui_Figura_2"),
        CapaCodigoQr => Textos.T("Ui_Codigo_Qr"),
        CapaDatoSesion dato => Textos.T("Edi_Capa_Dato", NombreDeCampo(dato.Campo)),
        _ => Textos.T("Edi_Capa"),
    };

    /// <summary>Los campos de una capa de dato y su nombre en el idioma en que vayan los ajustes.</summary>
    internal static List<KeyValuePair<string, string>> CamposDeDato =>
        ClavesDeCampo.Select(c => new KeyValuePair<string, string>(c, NombreDeCampo(c))).ToList();

    /// <summary>Las claves de los campos que puede enseñar una capa de dato; una clave que no esté
    /// aquí se enseña tal cual.</summary>
    private static readonly string[] ClavesDeCampo = ["fecha", "hora", "fecha_y_hora", "sesion", "evento"];

    /// <summary>
    /// Only known keys become a text key, so an unknown field never asks the languages for a
    /// missing Edi_Campo_ entry. "evento" becomes Edi_Campo_evento, while "cliente" is shown as
    /// "cliente".
    /// </summary>
    private static string NombreDeCampo(string campo) => ClavesDeCampo.Contains(campo)
        ? Textos.T($"Edi_Campo_{campo}")
        : campo;

    // Lo que pase de veintidós letras se corta con «…»: lo entero se ve en la caja de escribir, cuando
    // la capa está elegida — acá solo hace falta para recordar qué capa es cuál.
    private static string Recortar(string texto) => texto.Length > 22
        ? texto[..22] + "…"
        : texto;
}
