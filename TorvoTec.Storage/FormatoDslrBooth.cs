using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Storage;

/// <summary>
/// Plantillas de DSLR Booth: una carpeta con <c>dslrBooth.xml</c> y sus imágenes al lado. Se
/// escribe al exportar (para abrir el paquete también allí) y se lee al importar un paquete sin
/// <c>plantilla.json</c>. Sólo viajan los huecos de foto, las imágenes y los textos.
/// </summary>
public static class FormatoDslrBooth
{
    public const string Fichero = "dslrBooth.xml";

    public static bool EsFormatoDslrBooth(string carpeta) => File.Exists(Path.Combine(carpeta, Fichero));

    /// <summary>Escribe el xml; las rutas de las imágenes van tal cual (relativas a la carpeta).</summary>
    public static void Escribir(Plantilla plantilla, string carpeta)
    {
        // Without a colour, the background is written as white.
        var raiz = new XElement("template",
            new XAttribute("name", plantilla.Nombre),
            new XAttribute("width", plantilla.AnchoPx),
            new XAttribute("height", plantilla.AltoPx),
            new XAttribute("background", plantilla.ColorDeFondo ?? "#FFFFFF"));
        // Hidden layers are not exported.
        foreach (var capa in plantilla.Capas.Where(c => c.Visible))
        {
            // Image layers without a path, and any other layer type, give null and are skipped.
            var elemento = capa switch
            {
                CapaFoto foto => new XElement("photo", new XAttribute("number", foto.Indice)),
                CapaImagen imagen when !string.IsNullOrWhiteSpace(imagen.Ruta) => new XElement("image", new XAttribute("file", imagen.Ruta)),
                CapaTexto texto => new XElement("text", new XAttribute("value", texto.Texto), new XAttribute("font", texto.Fuente),
                    new XAttribute("size", texto.Tamano), new XAttribute("color", texto.Color)),
                _ => null,
            };
            if (elemento is null) continue;
            elemento.Add(new XAttribute("x", capa.X), new XAttribute("y", capa.Y), new XAttribute("width", capa.Ancho),
                new XAttribute("height", capa.Alto), new XAttribute("rotation", capa.RotacionGrados));
            raiz.Add(elemento);
        }
        // Leer expects this shape: a dslrBooth root with a template child. An existing file is
        // overwritten.
        new XDocument(new XElement("dslrBooth", raiz)).Save(Path.Combine(carpeta, Fichero));
    }

    /// <summary>Lee la plantilla de la carpeta; las imágenes que no están dentro se descartan con un aviso.</summary>
    public static ResultadoDeConversion Leer(string carpeta, string id)
    {
        // A missing root or template element throws, with the file name as the message.
        var raiz = XDocument.Load(Path.Combine(carpeta, Fichero)).Root?.Element("template")
            ?? throw new XmlException(Fichero);
        // A missing size reads as 0. With width equal to height, including 0 by 0, the orientation
        // comes out vertical.
        var ancho = (int?)raiz.Attribute("width") ?? 0;
        var alto = (int?)raiz.Attribute("height") ?? 0;
        var plantilla = new Plantilla
        {
            Id = id,
            Nombre = (string?)raiz.Attribute("name") ?? "DSLR Booth",
            AnchoPx = ancho,
            AltoPx = alto,
            ColorDeFondo = (string?)raiz.Attribute("background"),
            Orientacion = ancho > alto ? Orientacion.Horizontal : Orientacion.Vertical,
            // El papel que tiene esas medidas, de pie o tumbado.
            TamanoPapel = Enum.GetValues<TamanoPapel>().FirstOrDefault(t => RepositorioDePlantillas.MedidasPorDefecto(t) is var (a, b)
                && (a, b) == (Math.Min(ancho, alto), Math.Max(ancho, alto)), TamanoPapel.CuatroPorSeis),
        };
        // The trailing separator stops a sibling folder with the same prefix ("plantilla2" next to
        // "plantilla") from counting as inside.
        var dentro = Path.GetFullPath(carpeta) + Path.DirectorySeparatorChar;
        var avisos = new List<string>();
        foreach (var elemento in raiz.Elements())
        {
            // Unknown elements give null and are skipped; missing attributes take the defaults
            // shown.
            Capa? capa = elemento.Name.LocalName switch
            {
                "photo" => new CapaFoto { Indice = (int?)elemento.Attribute("number") ?? 1 },
                "image" => Imagen((string?)elemento.Attribute("file")),
                "text" => new CapaTexto
                {
                    Texto = (string?)elemento.Attribute("value") ?? string.Empty,
                    Fuente = (string?)elemento.Attribute("font") ?? "Arial",
                    Tamano = (int?)elemento.Attribute("size") ?? 25,
                    Color = (string?)elemento.Attribute("color") ?? "#000000",
                },
                _ => null,
            };
            if (capa is null) continue;
            // Photo layers are named "Foto n"; other layers take the element name.
            capa.Nombre = capa is CapaFoto f ? $"Foto {f.Indice}" : elemento.Name.LocalName;
            capa.X = (double?)elemento.Attribute("x") ?? 0;
            capa.Y = (double?)elemento.Attribute("y") ?? 0;
            capa.Ancho = (double?)elemento.Attribute("width") ?? 0;
            capa.Alto = (double?)elemento.Attribute("height") ?? 0;
            capa.RotacionGrados = (double?)elemento.Attribute("rotation") ?? 0;
            plantilla.Capas.Add(capa);
        }
        return new ResultadoDeConversion(plantilla, avisos);

        CapaImagen? Imagen(string? fichero)
        {
            // An empty file attribute is dropped without a warning.
            if (string.IsNullOrWhiteSpace(fichero)) return null;
            var ruta = Path.GetFullPath(Path.Combine(carpeta, fichero));
            // Rooted paths are refused even when they point inside. ".." escapes are caught after
            // normalising, and missing files also warn.
            if (Path.IsPathRooted(fichero) || !ruta.StartsWith(dentro, StringComparison.OrdinalIgnoreCase) || !File.Exists(ruta))
            {
                avisos.Add(TextosDelNucleo.T("NAlm_Plantilla_ImagenFuera", Path.GetFileName(fichero)));
                return null;
            }
            // Stored as an absolute path, while Escribir writes Ruta as it stands.
            return new CapaImagen { Ruta = ruta };
        }
    }
}
