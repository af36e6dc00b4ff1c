using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>El botón del modo de captura.</summary>
public sealed class CapaIconoDeModo : Capa
{
    /// <summary>
    /// Etiqueta follows this value; a mode missing from its switch shows the enum name instead of a
    /// word.
    /// </summary>
    public ModoCaptura Modo { get; set; }

    /// <summary>
    /// Eight-digit colors carry an alpha channel; six-digit ones are fully opaque.
    /// </summary>
    public string ColorFondo { get; set; } = "#B3888888";
    public string ColorIcono { get; set; } = "#FF3A3A3A";
    public string ColorTexto { get; set; } = "#FFFFFF";

    public string Fuente { get; set; } = "Arial";
    public bool Negrita { get; set; } = true;

    public int TamanoTexto { get; set; } = 25;

    /// <summary>Ruta de la imagen del icono.</summary>
    public string? RutaImagen { get; set; }

    /// <summary>Además del gráfico, sale la palabra del modo (<see cref="Etiqueta"/>).</summary>
    public bool MostrarTexto { get; set; }

    /// <summary>La palabra que describe el <see cref="Modo"/>.</summary>
    public string Etiqueta => Modo switch
    {
        ModoCaptura.Foto => "Foto",
        ModoCaptura.Gif => "GIF",
        ModoCaptura.Boomerang => "Boomerang",
        ModoCaptura.Video => "Vídeo",
        ModoCaptura.Sticker => "Stickers",
        ModoCaptura.Caricatura => "Caricatura",
        ModoCaptura.AiPhoto => "Foto IA",
        _ => Modo.ToString(),
    };
}
