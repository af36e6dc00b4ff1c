using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorvoTec.Core;

namespace TorvoTec.Storage;

/// <summary>
/// El catálogo de fondos y marcos: la pared y el marco de las fotos.
///
/// Mapa de datos: las imágenes nacen en el repositorio (las del ejecutable, con
/// <c>catalogo.json</c> al lado) y en <c>datos/biblioteca/</c> del operador (para añadir las suyas sin
/// tocar el ejecutable). Se listan las de las dos sedes juntas.
///
/// Biblioteca *abierta*: los operadores añaden fondos y marcos poniéndolos en
/// <c>Recursos/Biblioteca/{Fondos,Marcos}/</c> o copiándolos a su propio catálogo. Las categorías son de
/// <i>datos</i>, declaradas en el <c>catalogo.json</c>: añadir o nombrar una categoría nueva no pide compilar.
/// Sólo el conjunto cerrado de <i>dimensiones</i> —las relaciones de encaje— vive aquí en código.
///
/// La *proporción* de un recurso de fábrica sale del catálogo; si un fichero de imagen no aparece en él, la
/// proporción se deduce del propio nombre (el reglamento dice
/// <c>{rol}-{dimensión de papel}-{N}.extensión</c>). La de los recursos del operador sale de las cabeceras
/// del fichero. Así añadir una imagen y no tocar el catálogo funciona igualmente.
/// </summary>
public sealed partial class CatalogoDeFondosYMarcos
{
    /// <summary>
    /// These strings are the type values and the prefixes of the catalogue keys; Subcarpeta
    /// compares against Marco without regard to case.
    /// </summary>
    public const string Fondo = "fondo";
    public const string Marco = "marco";

    /// <summary>La categoría de lo que pone el operador.</summary>
    public const string CategoriaDelOperador = "propios";

    /// <summary>Holgura al comparar proporciones: un marco un pelo más bajo o más alto no se descarta.</summary>
    public const double Tolerancia = 0.03;

    /// <summary>Las extensiones que el catálogo acepta. Solo imagen fija en esta versión.</summary>
    public static readonly IReadOnlyList<string> Extensiones = [".png", ".jpg", ".jpeg", ".webp"];

    /// <summary>
    /// Las dimensiones de papel y su proporción (ancho/alto). Son las que el reglamento de nombres usa y
    /// que el catálogo del repositorio ya rotula. No revelan el tamaño de salida.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, double> Dimensiones =
        new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["2x6"] = 2d / 6,   // 0,3333 — tira
            ["4x6"] = 4d / 6,   // 0,6667 — postal
            ["6x4"] = 6d / 4,   // 1,5000 — apaisado
            ["5x7"] = 5d / 7,   // 0,7143
            ["4-5x8"] = 4.5d / 8, // 0,5625 — tira larga
            ["6x8"] = 6d / 8,   // 0,7500 — cartel
            ["1x1"] = 1d,       // 1       — cuadrado
        };

    /// <summary>
    /// Case-insensitive names let catalogo.json use "archivo" or "Archivo".
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJson = new() { PropertyNameCaseInsensitive = true };

    private readonly Lazy<IReadOnlyDictionary<string, EntradaDelCatalogo>> _catalogo;
    private IReadOnlyList<string>? _categorias;

    public CatalogoDeFondosYMarcos(string carpetaDeFabrica, string carpetaDelOperador)
    {
        CarpetaDeFabrica = carpetaDeFabrica;
        CarpetaDelOperador = carpetaDelOperador;
        // The catalogue is read only once, on first use; edits to catalogo.json after that are not
        // seen until a new instance is created.
        _catalogo = new Lazy<IReadOnlyDictionary<string, EntradaDelCatalogo>>(
            () => LeerCatalogo(Path.Combine(carpetaDeFabrica, NombreDelCatalogo)));
    }

    /// <summary>La sede de fábrica: <c>Recursos/Biblioteca/</c>, lo que traería el propio ejecutable.</summary>
    public string CarpetaDeFabrica { get; }

    /// <summary>La sede del operador: <c>datos/biblioteca/</c>, lo que él añade.</summary>
    public string CarpetaDelOperador { get; }

    /// <summary>El <c>catalogo.json</c> que la sede de fábrica declara en su raíz.</summary>
    public const string NombreDelCatalogo = "catalogo.json";

    /// <summary>Las categorías que declara el <c>catalogo.json</c> de fábrica.</summary>
    public IReadOnlyList<string> Categorias =>
        _categorias ??= LeerCategorias(Path.Combine(CarpetaDeFabrica, NombreDelCatalogo));

    /// <summary>
    /// Los recursos de fondo o marco que encajan con un lienzo de <c>anchoPx × altoPx</c>, los de fábrica y
    /// los del operador juntos.
    /// </summary>
    public IReadOnlyList<RecursoDeBiblioteca> Listar(string tipo, int anchoPx, int altoPx)
    {
        // A zero or negative canvas returns nothing instead of dividing by zero.
        if (anchoPx <= 0 || altoPx <= 0)
        {
            return [];
        }

        var proporcionDelLienzo = (double)anchoPx / altoPx;
        var lista = new List<RecursoDeBiblioteca>();

        foreach (var ruta in Ficheros(Path.Combine(CarpetaDeFabrica, Subcarpeta(tipo))))
        {
            // A catalogue entry takes precedence over the name; the name rule is used only for
            // files the catalogue does not list.
            var entrada = _catalogo.Value.TryGetValue(Clave(tipo, Path.GetFileName(ruta)), out var encontrada)
                ? encontrada
                : DeducirDelNombre(Path.GetFileName(ruta));
            // A factory file whose dimension is unknown, or not in Dimensiones, never appears.
            // Example: on a 1200×1800 canvas (0.6667), 4x6 (0.6667) fits, while 5x7 (0.7143)
            // differs by 7.1% and is left out.
            if (entrada?.Dimension is not null
                && Dimensiones.TryGetValue(entrada.Dimension, out var proporcion)
                && Encaja(proporcion, proporcionDelLienzo))
            {
                lista.Add(new RecursoDeBiblioteca(ruta, tipo, entrada.Categoria, entrada.Dimension, false));
            }
        }

        // Operator files are never looked up in the catalogue. Their ratio comes from the image
        // header, and files without a readable header are skipped.
        foreach (var ruta in Ficheros(Path.Combine(CarpetaDelOperador, Subcarpeta(tipo))))
        {
            var tamaño = LeerTamano(ruta);
            if (tamaño is (var ancho, var alto) && Encaja((double)ancho / alto, proporcionDelLienzo))
            {
                // Operator items get the fixed category, no dimension and the flag true, and they
                // follow all factory items in the list.
                lista.Add(new RecursoDeBiblioteca(ruta, tipo, CategoriaDelOperador, null, true));
            }
        }

        // Factory items come first in name order, then operator items in name order.
        return lista;
    }

    /// <summary>
    /// Copia una imagen elegida por el operador a su propia sede, sin tocar lo de fábrica. El nombre
    /// se conserva, con <c>-2</c>, <c>-3</c>… si ya existe uno igual.
    /// </summary>
    public ResultadoDeImportacion Importar(string rutaOrigen, string tipo, int anchoPx, int altoPx)
    {
        if (!File.Exists(rutaOrigen))
        {
            return ResultadoDeImportacion.Mal(MotivoDeRechazo.NoExiste, 0, 0);
        }

        // The extension is lowercased here and reused for the copy, so "Foto.PNG" is saved as
        // "Foto.png".
        var extension = Path.GetExtension(rutaOrigen).ToLowerInvariant();
        if (!Extensiones.Contains(extension))
        {
            return ResultadoDeImportacion.Mal(MotivoDeRechazo.FormatoNoAdmitido, 0, 0);
        }

        // An accepted extension with an unreadable header is reported as an unsupported format.
        if (LeerTamano(rutaOrigen) is not (var ancho, var alto))
        {
            return ResultadoDeImportacion.Mal(MotivoDeRechazo.FormatoNoAdmitido, 0, 0);
        }

        // Once the header has been read, the image's real size goes back with the rejection so the
        // caller can show it.
        if (anchoPx <= 0 || altoPx <= 0 || !Encaja((double)ancho / alto, (double)anchoPx / altoPx))
        {
            return ResultadoDeImportacion.Mal(MotivoDeRechazo.ProporcionDistinta, ancho, alto);
        }

        try
        {
            var carpeta = Path.Combine(CarpetaDelOperador, Subcarpeta(tipo));
            Directory.CreateDirectory(carpeta);
            var destino = NombreLibre(carpeta, NombreSeguro(Path.GetFileNameWithoutExtension(rutaOrigen)), extension);
            // File.Copy does not overwrite; NombreLibre has already chosen a name that was free
            // when it checked.
            File.Copy(rutaOrigen, destino);
            return ResultadoDeImportacion.Bien(destino);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ResultadoDeImportacion.Mal(MotivoDeRechazo.ErrorAlCopiar, ancho, alto);
        }
    }

    /// <summary>
    /// Si <paramref name="proporcion"/> (ancho/alto) encaja con la del lienzo: que no difiera en más de la
    /// <see cref="Tolerancia"/> (un marco un pelo más bajo o más alto no se descarta).
    /// </summary>
    public static bool Encaja(double proporcion, double proporcionDelLienzo) =>
        proporcion > 0 && proporcionDelLienzo > 0
        && Math.Abs(proporcion - proporcionDelLienzo) / proporcionDelLienzo <= Tolerancia;

    /// <summary>
    /// Las dimensiones del fichero —en píxeles reales— leyendo sólo su cabecera: no hace falta descodificar
    /// una imagen de muchos megapíxeles para saberlo. PNG, JPEG y WEBP, que son las extensiones que
    /// el catálogo acepta.
    /// </summary>
    public static (int Ancho, int Alto)? LeerTamano(string ruta)
    {
        try
        {
            using var fs = File.OpenRead(ruta);
            // 64 bytes are enough for the PNG and WEBP size fields; JPEG is read further from the
            // stream.
            var cabecera = new byte[64];
            var leidos = fs.Read(cabecera, 0, cabecera.Length);

            var dimensiones = TamanoPng(cabecera, leidos)
                              ?? TamanoWebp(cabecera, leidos);
            // JPEG is tried only after PNG and WEBP, and only when the first two bytes are FF D8.
            // Its markers are walked from offset 2.
            if (dimensiones is null && leidos >= 2 && cabecera[0] == 0xFF && cabecera[1] == 0xD8)
            {
                fs.Position = 2;
                dimensiones = TamanoJpeg(fs);
            }

            // A zero or negative side in any format is turned into null, so callers never divide
            // by zero.
            return dimensiones is ( > 0, > 0) ? dimensiones : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static (int Ancho, int Alto)? TamanoPng(byte[] b, int n)
    {
        ReadOnlySpan<byte> firma = [137, 80, 78, 71, 13, 10, 26, 10];
        // At least 24 bytes and the eight-byte signature are required; width is at 16 and height
        // at 20, big-endian.
        if (n < 24 || !b.AsSpan(0, 8).SequenceEqual(firma))
        {
            return null;
        }

        return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));
    }

    private static (int Ancho, int Alto)? TamanoWebp(byte[] b, int n)
    {
        // Both the RIFF and WEBP tags must be present, and at least 30 bytes read, so every index
        // used below is inside the buffer.
        if (n < 30 || b[0] != (byte)'R' || b[1] != (byte)'I' || b[2] != (byte)'F' || b[3] != (byte)'F'
            || b[8] != (byte)'W' || b[9] != (byte)'E' || b[10] != (byte)'B' || b[11] != (byte)'P')
        {
            return null;
        }

        var formato = System.Text.Encoding.ASCII.GetString(b, 12, 4);
        // In VP8X each side is 24-bit little-endian plus one, e.g. bytes 7F 07 00 give 0x077F + 1
        // = 1920. An unknown chunk returns null.
        return formato switch
        {
            // VP8X: el tamaño va en 24 bits cada uno, menos uno.
            "VP8X" => (1 + (b[24] | (b[25] << 8) | (b[26] << 16)),
                       1 + (b[27] | (b[28] << 8) | (b[29] << 16))),
            // VP8L (WEBP sin pérdida): 14 bits + 14 bits, menos uno.
            "VP8L" => (((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(21)) & 0x3FFF) + 1,
                       ((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(21)) >> 14 & 0x3FFF) + 1),
            // VP8 (WEBP con pérdida): 14 bits cada uno, en el cuadro que empieza en el 26.
            "VP8 " => (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(26)) & 0x3FFF,
                       System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(28)) & 0x3FFF),
            _ => null,
        };
    }

    private static (int Ancho, int Alto)? TamanoJpeg(Stream s)
    {
        Span<byte> seg = stackalloc byte[2];
        Span<byte> sof = stackalloc byte[5];
        while (true)
        {
            // Runs of 0xFF are skipped, so the byte that stops the skip is the marker code.
            var marcador = s.ReadByte();
            if (marcador == 0xFF)
            {
                continue;                                  // prefijo de marcador o relleno
            }
            // End of stream before a frame header means no size.
            if (marcador < 0)
            {
                return null;
            }
            if (marcador is 0xD8 or 0x01 or >= 0xD0 and <= 0xD7)
            {
                continue;                                  // marcadores sin longitud
            }
            // The segment length counts its own two bytes, so anything below 2 is corrupt and
            // stops the walk.
            if (s.Read(seg) < 2)
            {
                return null;
            }
            var longitud = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(seg);
            if (longitud < 2)
            {
                return null;
            }
            // C4, C8 and CC are in the C0–CF range but are not frame headers, so they are skipped
            // like other segments.
            if (marcador is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {                                              // SOF0–SOF3, SOF5–SOF7, SOF9–SOF11, SOF13–SOF15
                if (s.Read(sof) < 5)
                {
                    return null;
                }
                // The SOF payload is one precision byte, then height and width, both big-endian;
                // the tuple puts width first.
                return (System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(sof.Slice(3)),
                        System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(sof[1..]));
            }
            // The length bytes have already been read, so the rest of the segment is length − 2.
            s.Seek(longitud - 2, SeekOrigin.Current);
            // The next segment must start with 0xFF; anything else means the stream is out of
            // step, and the walk ends.
            if (s.ReadByte() != 0xFF)
            {
                break;
            }
        }
        return null;
    }

    /// <summary>
    /// Any type other than "marco", including typos, is treated as a background.
    /// </summary>
    private static string Subcarpeta(string tipo) => tipo.Equals(Marco, StringComparison.OrdinalIgnoreCase) ? "Marcos" : "Fondos";

    /// <summary>La clave con la que el catálogo denomina un fichero: la subcarpeta y el nombre.</summary>
    private static string Clave(string tipo, string archivo) => $"{Subcarpeta(tipo)}/{archivo}";

    /// <summary>Los ficheros de imagen que hay en una carpeta, ordenados por nombre y sin distinguir mayúsculas.</summary>
    private static IEnumerable<string> Ficheros(string carpeta)
    {
        // A missing folder is normal, e.g. an operator who has never imported anything.
        if (!Directory.Exists(carpeta))
        {
            return [];
        }
        try
        {
            // ToArray stays inside the try, so a read error during enumeration is caught here too.
            return Directory.GetFiles(carpeta)
                .Where(f => Extensiones.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => Path.GetFileName(f), System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Un nombre libre en la carpeta: el que se propone, y si ya existe, con <c>-2</c>, <c>-3</c>… delante de la
    /// extensión, para no pisar lo que el operador ya tiene.
    /// </summary>
    private static string NombreLibre(string carpeta, string nombre, string extension)
    {
        var destino = Path.Combine(carpeta, nombre + extension);
        // Example: if foto.png exists, foto-2.png is tried, then foto-3.png, and so on until a
        // name is free.
        for (var n = 2; File.Exists(destino); n++)
        {
            destino = Path.Combine(carpeta, $"{nombre}-{n}{extension}");
        }
        return destino;
    }

    /// <summary>
    /// El nombre del fichero sin los caracteres que no puede llevar, recortado a 60 caracteres;
    /// <c>imagen</c> si no queda nada.
    /// </summary>
    private static string NombreSeguro(string nombre)
    {
        var sin = System.Linq.Enumerable.Where(nombre, c => !System.IO.Path.GetInvalidFileNameChars().Contains(c));
        // Trailing dots are removed as well as invalid characters, because Windows does not keep
        // them at the end of a file name.
        var limpio = string.Concat(sin).Trim().TrimEnd('.');
        if (limpio.Length > 60) { limpio = limpio[..60]; }
        // A name made only of invalid characters or dots ends up as "imagen".
        return limpio.Length > 0 ? limpio : "imagen";
    }

    private static FicheroDelCatalogo? LeerFichero(string ruta)
    {
        try
        {
            return File.Exists(ruta) ? JsonSerializer.Deserialize<FicheroDelCatalogo>(File.ReadAllText(ruta), OpcionesJson) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Falta o está mal: no hay catálogo que declarar aquí. Las imágenes siguen saliendo igual.
            return null;
        }
    }

    private static IReadOnlyDictionary<string, EntradaDelCatalogo> LeerCatalogo(string ruta)
    {
        var dicc = new Dictionary<string, EntradaDelCatalogo>(System.StringComparer.OrdinalIgnoreCase);
        var fichero = LeerFichero(ruta);
        if (fichero is not null)
        {
            foreach (var (tipo, filas) in new[] { (Fondo, fichero.Fondos), (Marco, fichero.Marcos) })
            {
                // A missing Fondos or Marcos list counts as empty.
                foreach (var fila in filas ?? [])
                {
                    // Rows without a file or a category are dropped. A repeated file overwrites
                    // the earlier row, so the last row wins.
                    if (!string.IsNullOrWhiteSpace(fila.Archivo) && !string.IsNullOrWhiteSpace(fila.Categoria))
                    {
                        dicc[Clave(tipo, fila.Archivo)] = new EntradaDelCatalogo(fila.Categoria, fila.Dimension);
                    }
                }
            }
        }
        return dicc;
    }

    /// <summary>
    /// A failed read is cached as an empty list by Categorias and is not retried.
    /// </summary>
    private static IReadOnlyList<string> LeerCategorias(string ruta) => LeerFichero(ruta)?.Categorias ?? [];

    // El reglamento de nombres `{rol}-{dimensión}-{N}.extensión`. Deducir la dimensión del nombre es lo
    // que permite añadir un marco de fábrica y NO tocar el catálogo para que aparezca.
    [GeneratedRegex(@"^(?<categoria>.+?)-(?<dimension>2x6|4x6|6x4|5x7|4-5x8|6x8|1x1)-\d+\.[a-z]+$",
        RegexOptions.IgnoreCase)]
    private static partial Regex PatronDeNombre();

    /// <summary>La entrada del catálogo que se le habría dado a la imagen, si se deduce de su nombre. <c>null</c> si no encaja el reglamento.</summary>
    private static EntradaDelCatalogo? DeducirDelNombre(string archivo)
    {
        // The lazy category stops at the first dimension followed by -N. Example:
        // "boda-4-5x8-2.png" gives "boda" and "4-5x8".
        var m = PatronDeNombre().Match(archivo);
        return m is { Success: true } ? new EntradaDelCatalogo(m.Groups["categoria"].Value, m.Groups["dimension"].Value) : null;
    }

    /// <summary>
    /// El catálogo que usa el editor: los fondos y marcos de fábrica, junto al ejecutable, y los que el
    /// operador añade en sus datos.
    /// </summary>
    public static CatalogoDeFondosYMarcos PorDefecto { get; } =
        new(Path.Combine(AppContext.BaseDirectory, "Recursos", "Biblioteca"), RutasDeDatos.Biblioteca);

    private sealed record EntradaDelCatalogo(string Categoria, string? Dimension);

    private sealed record FilaDelCatalogo(string Archivo, string Categoria, string? Dimension);

    private sealed record FicheroDelCatalogo(List<string>? Categorias, List<FilaDelCatalogo>? Fondos, List<FilaDelCatalogo>? Marcos);
}
