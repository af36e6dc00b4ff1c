/*
 * Keeps each user template in its own folder, holding plantilla.json and a resources subfolder of
 * copied images, and resolves built-in templates through PlantillasPredeterminadas. Loading reads
 * the JSON through GuardadoSeguro, drops null layers and makes image paths absolute. Saving copies
 * images into the resources folder, then writes a clone whose paths are relative to the template
 * folder. Listing filters by the account from RepositorioDeEventos and assigns ownerless templates
 * to it. Export stages a clone with its images, a DSLR Booth file, the JSON and an optional
 * preview, then zips them through a partial file. Import extracts under entry and byte limits,
 * reads either format, checks the canvas, clamps layers and saves under a fresh id.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Storage;

public sealed class RepositorioDePlantillas
{
    private const string NombreDelFichero = "plantilla.json";
    private const string CarpetaDeRecursos = "recursos";

    // Límites para los paquetes que se importan.
    public const int MaximoDeEntradas = 2000;
    /// <summary>
    /// The byte limit is checked twice: once against the sizes the entries declare, and again
    /// against the bytes actually written, summed over all entries.
    /// </summary>
    public const long MaximoDeBytes = 536_870_912;
    /// <summary>
    /// Canvas width and height from an imported package must each fall between 1 and this value, or
    /// the import is refused.
    /// </summary>
    public const int LadoMaximoPx = 12000;
    /// <summary>
    /// Imported layer positions and sizes outside plus or minus this value are clamped, not
    /// rejected.
    /// </summary>
    private const double MaximoDeMedidaDeCapa = 48000;

    /// <summary>
    /// Only the paths are derived here; Guardar creates a template's folder when it first saves it.
    /// </summary>
    public RepositorioDePlantillas(string carpetaDeDatos)
    {
        Carpeta = Path.Combine(carpetaDeDatos, "_plantillas");
        CarpetaDePredeterminadas = Path.Combine(carpetaDeDatos, "_plantillas_predeterminadas");
    }

    public string Carpeta { get; }
    private string CarpetaDePredeterminadas { get; }

    /// <summary>Busca por el identificador, también entre las predeterminadas.</summary>
    public Plantilla? Buscar(string? id) =>
        PlantillasPredeterminadas.Buscar(id) ?? (id is null ? null : Listar().FirstOrDefault(p => p.Id == id));

    public IReadOnlyList<Plantilla> Listar()
    {
        // With no templates folder yet, the list is empty.
        if (!Directory.Exists(Carpeta)) { return Array.Empty<Plantilla>(); }
        // When an account is required but none is signed in, nothing is listed, not even ownerless
        // templates.
        if (RepositorioDeEventos.ExigeCuenta && RepositorioDeEventos.CuentaActual is null) { return Array.Empty<Plantilla>(); }
        var visibles = new List<Plantilla>();
        foreach (var carpeta in Directory.EnumerateDirectories(Carpeta))
        {
            // Cargar returns null when a folder has no readable template, and such folders are
            // skipped.
            var plantilla = Cargar(carpeta);
            if (plantilla is not null && EsDeLaCuentaActual(plantilla)) { visibles.Add(plantilla); }
        }
        // Favourites come first, because true sorts before false in descending order. Within each
        // group, templates are ordered by name.
        return [.. visibles.OrderByDescending(p => p.Favorita).ThenBy(p => p.Nombre)];
    }

    /// <summary>
    /// With no account signed in, every template is visible. With one, an ownerless template is
    /// assigned to it and saved. If that save fails on IO or permissions, the template is still
    /// shown but stays ownerless on disk, so the assignment is tried again on the next listing.
    /// </summary>
    private bool EsDeLaCuentaActual(Plantilla plantilla)
    {
        var cuenta = RepositorioDeEventos.CuentaActual;
        if (cuenta is null) { return true; }
        if (plantilla.Cuenta is not null) { return plantilla.Cuenta == cuenta; }
        // Una plantilla sin dueño pasa a ser de la cuenta actual.
        plantilla.Cuenta = cuenta;
        try { Guardar(plantilla); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* mejor verla */ }
        return true;
    }

    public Plantilla? Cargar(string carpetaDeLaPlantilla)
    {
        var json = Path.Combine(carpetaDeLaPlantilla, NombreDelFichero);
        // The check also accepts a .backup file on its own, so a folder holding only the backup
        // still reaches GuardadoSeguro.LeerConvertido.
        if (!File.Exists(json) && !File.Exists(json + ".backup")) { return null; }
        var plantilla = GuardadoSeguro.LeerConvertido(json, texto =>
        {
            var leida = JsonTorvoTec.Deserializar<Plantilla>(texto);
            if (leida is null) { return null; }
            // Una plantilla puede traer 'capas' a null o con entradas null; se desechan
            // esas entradas, no toda la lista.
            leida.Capas ??= [];
            leida.Capas.RemoveAll(c => c is null);
            // Relative image paths are resolved against this template's folder, which reverses
            // what Guardar does before writing.
            ConvertirRutasAAbsolutas(leida, carpetaDeLaPlantilla);
            return leida;
        });
        return plantilla;
    }

    /// <summary>
    /// The id is the folder name. Built-in ids resolve under the defaults folder and all others
    /// under Carpeta.
    /// </summary>
    public string CarpetaDe(Plantilla plantilla) =>
        Path.Combine(PlantillasPredeterminadas.Es(plantilla.Id) ? CarpetaDePredeterminadas : Carpeta, plantilla.Id);

    public void Guardar(Plantilla plantilla)
    {
        // Built-ins cannot be written, so a changed default can only be kept under a new id, as
        // Duplicar does.
        if (PlantillasPredeterminadas.Es(plantilla.Id))
        {
            throw new InvalidOperationException(
                "Una plantilla predeterminada no se guarda.");
        }
        // An ownerless template takes the current account. It stays null if no one is signed in.
        plantilla.Cuenta ??= RepositorioDeEventos.CuentaActual;
        var carpeta = CarpetaDe(plantilla);
        var carpetaDeRecursos = Path.Combine(carpeta, CarpetaDeRecursos);
        // Creating the resources folder also creates the template folder above it.
        Directory.CreateDirectory(carpetaDeRecursos);

        // Las imágenes se copian a la carpeta de recursos; las que ya están dentro
        // no se vuelven a copiar.
        foreach (var imagen in plantilla.Capas.OfType<CapaImagen>())
        {
            // The caller's object is updated in place, so after saving its image paths point into
            // this template's resources folder.
            imagen.Ruta = AsegurarRecurso(imagen.Ruta, carpetaDeRecursos);
        }
        // Only the clone gets relative paths. The caller keeps absolute ones, which Exportar
        // relies on when it calls File.Exists right after Guardar.
        var paraDisco = JsonTorvoTec.Clonar(plantilla);
        ConvertirRutasARelativas(paraDisco, carpeta);
        GuardadoSeguro.Escribir(Path.Combine(carpeta, NombreDelFichero), JsonTorvoTec.Serializar(paraDisco));
    }

    public Plantilla Crear(string nombre, TamanoPapel tamano = TamanoPapel.DosPorSeis)
    {
        var plantilla = NuevaSinGuardar(nombre, tamano);
        Guardar(plantilla);
        return plantilla;
    }

    public Plantilla NuevaSinGuardar(string nombre, TamanoPapel tamano = TamanoPapel.DosPorSeis)
    {
        // The canvas size follows the paper size; for example, DosPorSeis gives 600 by 1800 px.
        var (ancho, alto) = MedidasPorDefecto(tamano);
        // The "N" GUID format is 32 hex digits without hyphens, and it becomes the folder name.
        return new Plantilla
        {
            Id = Guid.NewGuid().ToString("N"),
            Nombre = nombre,
            Equipo = Environment.MachineName,
            Cuenta = RepositorioDeEventos.CuentaActual,
            TamanoPapel = tamano,
            AnchoPx = ancho,
            AltoPx = alto,
        };
    }

    /// <summary>La que toca usar al abrir el editor: la preferida, si no la primera guardada y,
    /// si no hay ninguna, una predeterminada.</summary>
    public Plantilla DeArranque(string? idPreferido = null) =>
        Buscar(idPreferido) ?? Listar().FirstOrDefault() ?? PlantillasPredeterminadas.Todas[0];

    /// <summary>Crea una tira sencilla de tres fotos para que el editor no empiece vacío.</summary>
    public Plantilla CrearLaDeFabrica(string nombre = "Tira de tres fotos")
    {
        // Crear writes the empty template first. The layers are then added and Guardar writes it a
        // second time.
        var plantilla = Crear(nombre);
        for (var i = 0; i < 3; i++)
        {
            // For i = 0, 1 and 2 the photos start at Y 20, 460 and 900. Each is 420 tall, which
            // leaves 20 px gaps, and the last ends at 1320, inside the 1800 px DosPorSeis canvas.
            // Indice runs from 1 to 3.
            plantilla.Capas.Add(new CapaFoto
            {
                Id = $"foto{i + 1}",
                Nombre = $"Foto {i + 1}",
                Indice = i + 1,
                X = 20,
                Y = 20 + i * 440,
                Ancho = 560,
                Alto = 420,
            });
        }
        // The two text layers sit below the photos: the event name at Y 1380 and the date at Y
        // 1460.
        plantilla.Capas.Add(new CapaDatoSesion
        {
            Id = "evento",
            Nombre = "Nombre del evento",
            Campo = "evento",
            X = 20,
            Y = 1380,
            Ancho = 560,
            Alto = 70,
            Fuente = "Arial",
            Tamano = 44,
            Color = "#1B1B1B",
        });
        plantilla.Capas.Add(new CapaDatoSesion
        {
            Id = "fecha",
            Nombre = "Fecha",
            Campo = "fecha",
            X = 20,
            Y = 1460,
            Ancho = 560,
            Alto = 46,
            Fuente = "Arial",
            Tamano = 26,
            Color = "#5A5A5A",
        });
        Guardar(plantilla);
        return plantilla;
    }

    public Plantilla Duplicar(Plantilla origen, string nuevoNombre)
    {
        // The copy keeps the origin's image paths. Guardar then copies those images into the new
        // folder's resources, because they lie outside it.
        var copia = JsonTorvoTec.Clonar(origen);
        copia.Id = Guid.NewGuid().ToString("N");
        copia.Nombre = nuevoNombre;
        copia.Equipo = Environment.MachineName;
        copia.Cuenta = RepositorioDeEventos.CuentaActual;
        copia.Favorita = false;
        Guardar(copia);
        return copia;
    }

    public void Eliminar(Plantilla plantilla)
    {
        // Built-ins are ignored silently rather than raising an error.
        if (PlantillasPredeterminadas.Es(plantilla.Id)) { return; }
        var carpeta = CarpetaDe(plantilla);
        // This removes the template's resources along with its JSON.
        if (Directory.Exists(carpeta)) { Directory.Delete(carpeta, recursive: true); }
    }

    /// <summary>Quita una plantilla también del evento al que pertenece, y si era la preferida
    /// de ese evento deja otra en su lugar para que siempre quede algo válido para fotografiar.</summary>
    public void EliminarDelEvento(Evento evento, Plantilla plantilla)
    {
        Eliminar(plantilla);
        // The template is deleted before listing, so Listar no longer finds it on disk; the id
        // filter below excludes it anyway.
        evento.Plantillas.Remove(plantilla.Id);
        ExperienceTemplates.Forget(evento.Captura, plantilla.Id);
        // A replacement is chosen only when the removed template was the event's active one.
        if (evento.PlantillaActiva != plantilla.Id) { return; }
        // The replacement is the first remaining template in Listar order (favourites, then name),
        // or the first built-in when none are left.
        var restante = Listar().FirstOrDefault(p => p.Id != plantilla.Id) ?? PlantillasPredeterminadas.Todas[0];
        evento.PlantillaActiva = restante.Id;
    }

    public string Exportar(Plantilla plantilla, string rutaDelZip, byte[]? vistaPrevia = null)
    {
        // Saving first moves every image into the resources folder and leaves absolute paths on
        // the object that is cloned below.
        Guardar(plantilla);
        // Each export gets its own staging folder under the temp path, and the outer finally
        // deletes it.
        var carpeta = Path.Combine(Path.GetTempPath(), "TorvoTec", "exportar_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        try
        {
            var copia = JsonTorvoTec.Clonar(plantilla);
            foreach (var imagen in copia.Capas.OfType<CapaImagen>())
            {
                // Empty or missing image paths stay as they are in the package.
                if (!string.IsNullOrWhiteSpace(imagen.Ruta) && File.Exists(imagen.Ruta))
                {
                    var nombre = Path.GetFileName(imagen.Ruta);
                    // Images are copied to the package root under their file names.
                    File.Copy(imagen.Ruta, Path.Combine(carpeta, nombre), overwrite: true);
                    imagen.Ruta = nombre;   // relativa dentro del paquete
                }
            }
            // dslrBooth.xml se escribe aquí, junto a los recursos ya convertidos a rutas
            // relativas, y antes del zip.
            FormatoDslrBooth.Escribir(copia, carpeta);
            // The JSON is written straight into the staging folder, not through GuardadoSeguro.
            File.WriteAllText(Path.Combine(carpeta, NombreDelFichero), JsonTorvoTec.Serializar(copia));
            // A null or empty preview is left out of the package.
            if (vistaPrevia is { Length: > 0 })
            {
                File.WriteAllBytes(Path.Combine(carpeta, "preview.png"), vistaPrevia);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(rutaDelZip)!);
            // Se escribe en un fichero temporal al lado y se mueve, para no dejar un ZIP a medias.
            var parcial = rutaDelZip + ".parcial";
            // A leftover partial file is removed first, because ZipFile.CreateFromDirectory throws
            // when its destination already exists.
            if (File.Exists(parcial)) { File.Delete(parcial); }
            try
            {
                ZipFile.CreateFromDirectory(carpeta, parcial, CompressionLevel.Optimal, includeBaseDirectory: false);
                // The move overwrites any existing ZIP at the target path.
                File.Move(parcial, rutaDelZip, overwrite: true);
            }
            finally
            {
                // After a successful move the partial file no longer exists, so this delete only
                // acts when zipping or moving failed.
                if (File.Exists(parcial)) { File.Delete(parcial); }
            }
            return rutaDelZip;
        }
        finally
        {
            // A failed cleanup is swallowed, so it cannot replace the result or an exception
            // already in flight.
            try { if (Directory.Exists(carpeta)) { Directory.Delete(carpeta, recursive: true); } }
            catch (IOException) { /* temporal: el sistema lo limpia */ }
        }
    }

    /// <summary>
    /// The warnings about discarded images are dropped here; ImportarConAvisos returns them.
    /// </summary>
    public Plantilla Importar(string rutaDelZip, string? nombre = null)
        => ImportarConAvisos(rutaDelZip, nombre).Plantilla;

    /// <summary>Importa el ZIP y avisa de lo que no se ha podido traer: las imágenes cuyas
    /// rutas salen del paquete se descartan.</summary>
    public ResultadoDeConversion ImportarConAvisos(string rutaDelZip, string? nombre = null)
    {
        if (!File.Exists(rutaDelZip)) { throw new FileNotFoundException(TextosDelNucleo.T("NAlm_Plantilla_NoExiste"), rutaDelZip); }
        // The same id names the staging folder, is passed to the DSLR Booth reader, and becomes
        // the saved template's id.
        var id = Guid.NewGuid().ToString("N");
        var carpeta = Path.Combine(Path.GetTempPath(), "TorvoTec", "importar_" + id);
        Directory.CreateDirectory(carpeta);
        try
        {
            // Limits and path checks apply before any content is parsed.
            ExtraerConLimites(rutaDelZip, carpeta);
            var (plantilla, avisos) = LeerDeCarpeta(carpeta, id);
            // The package's id, machine, owner and favourite flag are all replaced. Its name is
            // kept unless a new one is given.
            plantilla.Id = id;
            plantilla.Nombre = nombre ?? plantilla.Nombre;
            plantilla.Equipo = Environment.MachineName;
            plantilla.Cuenta = RepositorioDeEventos.CuentaActual;
            plantilla.Favorita = false;
            // Guardar must run inside the try: it copies the images out of the staging folder
            // before the finally deletes that folder.
            Guardar(plantilla);
            return new ResultadoDeConversion(plantilla, avisos);
        }
        finally
        {
            try { if (Directory.Exists(carpeta)) { Directory.Delete(carpeta, recursive: true); } }
            catch (IOException) { /* temporal: el sistema lo limpia */ }
        }
    }

    /// <summary>
    /// plantilla.json is tried first. If it is missing or deserializes to null, the DSLR Booth
    /// format is tried. If neither applies, an InvalidDataException is thrown. Parse errors of the
    /// listed kinds are rewrapped as the same exception type.
    /// </summary>
    private static (Plantilla Plantilla, IReadOnlyList<string> Avisos) LeerDeCarpeta(string carpeta, string id)
    {
        var json = Path.Combine(carpeta, NombreDelFichero);
        try
        {
            if (File.Exists(json))
            {
                var plantilla = JsonTorvoTec.Deserializar<Plantilla>(File.ReadAllText(json));
                if (plantilla is not null)
                {
                    var avisos = new List<string>();
                    // El mismo descarte que en Cargar.
                    plantilla.Capas ??= [];
                    plantilla.Capas.RemoveAll(c => c is null);
                    // Paths are settled before the canvas check, so the warnings are already
                    // collected by the time a bad canvas throws.
                    ConvertirRutasDelPaquete(plantilla, carpeta, avisos);
                    ComprobarElLienzo(plantilla);
                    return (plantilla, avisos);
                }
            }
            // A falta de plantilla.json, se prueba con el formato de DSLR Booth.
            if (FormatoDslrBooth.EsFormatoDslrBooth(carpeta))
            {
                var importado = FormatoDslrBooth.Leer(carpeta, id);
                ComprobarElLienzo(importado.Plantilla);
                return (importado.Plantilla, importado.Avisos);
            }
        }
        catch (Exception ex) when (ex is JsonException or XmlException or FormatException or InvalidCastException or OverflowException)
        {
            throw new InvalidDataException(TextosDelNucleo.T("NAlm_Plantilla_SinContenido"), ex);
        }
        throw new InvalidDataException(TextosDelNucleo.T("NAlm_Plantilla_SinContenido"));
    }

    private static string AsegurarRecurso(string? ruta, string carpetaDeRecursos)
    {
        // Empty paths and paths to missing files are returned unchanged.
        if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) { return ruta!; }
        // A path already inside the resources folder is kept. The check compares path prefixes
        // without regard to case.
        if (Path.GetFullPath(ruta).StartsWith(Path.GetFullPath(carpetaDeRecursos), StringComparison.OrdinalIgnoreCase))
        {
            return ruta;
        }
        var destino = Path.Combine(carpetaDeRecursos, Path.GetFileName(ruta));
        // A different file with the same name gets a GUID suffix, so logo.png becomes logo_
        // followed by 32 hex digits and .png. An identical file is overwritten and its name
        // reused.
        if (File.Exists(destino) && !SonElMismoFichero(ruta, destino))
        {
            destino = Path.Combine(carpetaDeRecursos, $"{Path.GetFileNameWithoutExtension(ruta)}_{Guid.NewGuid():N}{Path.GetExtension(ruta)}");
        }
        File.Copy(ruta, destino, overwrite: true);
        return destino;
    }

    private static bool SonElMismoFichero(string a, string b)
    {
        // A length mismatch decides the answer without hashing. Files of equal length are compared
        // by their SHA-256 hashes.
        if (new FileInfo(a).Length != new FileInfo(b).Length) { return false; }
        using var fa = File.OpenRead(a);
        using var fb = File.OpenRead(b);
        return System.Security.Cryptography.SHA256.HashData(fa).AsSpan()
            .SequenceEqual(System.Security.Cryptography.SHA256.HashData(fb));
    }

    /// <summary>
    /// Only rooted paths inside the template folder become relative, so
    /// C:\data\_plantillas\abc\recursos\logo.png becomes recursos\logo.png. Paths outside it stay
    /// absolute in the JSON.
    /// </summary>
    private static void ConvertirRutasARelativas(Plantilla plantilla, string carpeta)
    {
        foreach (var imagen in plantilla.Capas.OfType<CapaImagen>())
        {
            if (!string.IsNullOrWhiteSpace(imagen.Ruta)
                && Path.IsPathRooted(imagen.Ruta)
                && Path.GetFullPath(imagen.Ruta).StartsWith(Path.GetFullPath(carpeta), StringComparison.OrdinalIgnoreCase))
            {
                imagen.Ruta = Path.GetRelativePath(carpeta, imagen.Ruta);
            }
        }
    }

    private static void ExtraerConLimites(string rutaDelZip, string destino)
    {
        // The trailing separator stops a sibling folder such as importar_x2 from matching the
        // prefix importar_x.
        var raiz = Path.GetFullPath(destino) + Path.DirectorySeparatorChar;
        using var archivo = ZipFile.OpenRead(rutaDelZip);
        // Declared sizes allow a cheap rejection before anything is extracted.
        if (archivo.Entries.Count > MaximoDeEntradas || archivo.Entries.Sum(e => e.Length) > MaximoDeBytes)
        {
            throw new InvalidDataException(TextosDelNucleo.T("NAlm_Plantilla_DemasiadoGrande"));
        }
        // This total accumulates across all entries, not per file.
        var bytesEscritos = 0L;
        var buffer = new byte[81920];
        foreach (var entrada in archivo.Entries)
        {
            // Una entrada con ':' o que salga de la carpeta de destino (Zip Slip) se rechaza.
            if (entrada.FullName.Contains(':'))
            {
                throw new InvalidDataException(TextosDelNucleo.T("NAlm_Plantilla_SinContenido"));
            }
            // GetFullPath resolves ".." segments, so an entry such as ../x.png lands outside raiz
            // and is rejected.
            var destinoDeEntrada = Path.GetFullPath(Path.Combine(raiz, entrada.FullName));
            if (!destinoDeEntrada.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(TextosDelNucleo.T("NAlm_Plantilla_SinContenido"));
            }
            // An entry whose name ends in a separator is a directory, and no content is read from
            // it.
            if (entrada.FullName.EndsWith('/') || entrada.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(destinoDeEntrada);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destinoDeEntrada)!);
            using var lector = entrada.Open();
            using var salida = File.Create(destinoDeEntrada);
            // La cabecera del ZIP puede mentir: lo que escribimos es lo que cuenta.
            int leidos;
            while ((leidos = lector.Read(buffer)) > 0)
            {
                bytesEscritos += leidos;
                // The check runs before the chunk is written. The partly written file stays in the
                // staging folder until the caller's finally removes it.
                if (bytesEscritos > MaximoDeBytes)
                {
                    throw new InvalidDataException(TextosDelNucleo.T("NAlm_Plantilla_DemasiadoGrande"));
                }
                salida.Write(buffer, 0, leidos);
            }
        }
    }

    private static void ConvertirRutasDelPaquete(Plantilla plantilla, string carpeta, List<string> avisos)
    {
        var raiz = Path.GetFullPath(carpeta) + Path.DirectorySeparatorChar;
        // Cada ruta de imagen tiene que quedar dentro de la carpeta extraída; lo demás,
        // una ruta absoluta incluida, se descarta con un aviso.
        foreach (var capa in plantilla.Capas)
        {
            switch (capa)
            {
                case CapaImagen imagen:
                    // A discarded image path becomes an empty string, not null.
                    imagen.Ruta = Rutas(imagen.Ruta) ?? string.Empty;
                    break;
                // Mode icon paths are not resolved against the package; they are only cleared when
                // they take UNC form.
                case CapaIconoDeModo iconoDeModo when iconoDeModo.RutaImagen is { } rutaDelModo:
                    // Una ruta UNC no se conserva.
                    if (rutaDelModo.StartsWith(@"\\") || rutaDelModo.StartsWith("//"))
                    {
                        iconoDeModo.RutaImagen = null;
                    }
                    break;
            }
        }

        string? Rutas(string? ruta)
        {
            if (string.IsNullOrWhiteSpace(ruta)) { return ruta; }
            // A path counts as the package's own only when it is not rooted, has no leading
            // backslash and has no colon. For example, logo.png passes, while C:\x.png and \x.png
            // fail.
            var esRutaPropia = !Path.IsPathRooted(ruta) && !ruta.StartsWith('\\') && !ruta.Contains(':');
            if (esRutaPropia)
            {
                var dentro = Path.GetFullPath(Path.Combine(carpeta, ruta));
                // The file must also exist, so a relative path to a missing file produces a
                // warning too.
                if (dentro.StartsWith(raiz, StringComparison.OrdinalIgnoreCase) && File.Exists(dentro))
                {
                    return dentro;
                }
            }
            avisos.Add(TextosDelNucleo.T("NAlm_Plantilla_ImagenFuera", Path.GetFileName(ruta)));
            return null;
        }
    }

    private static void ComprobarElLienzo(Plantilla plantilla)
    {
        // The canvas is checked strictly, while the layers below are clamped instead.
        if (plantilla.AnchoPx <= 0 || plantilla.AnchoPx > LadoMaximoPx
            || plantilla.AltoPx <= 0 || plantilla.AltoPx > LadoMaximoPx)
        {
            throw new InvalidDataException(TextosDelNucleo.T("NAlm_Plantilla_LienzoEnorme", LadoMaximoPx));
        }
        foreach (var capa in plantilla.Capas)
        {
            capa.X = Medida(capa.X, MaximoDeMedidaDeCapa);
            capa.Y = Medida(capa.Y, MaximoDeMedidaDeCapa);
            // Negative widths and heights are floored at 0 after clamping.
            capa.Ancho = Math.Max(0, Medida(capa.Ancho, MaximoDeMedidaDeCapa));
            capa.Alto = Math.Max(0, Medida(capa.Alto, MaximoDeMedidaDeCapa));
            // Rotation is clamped to plus or minus 360 degrees.
            capa.RotacionGrados = Medida(capa.RotacionGrados, 360);
            // Photo indices are forced into the range 0 to 4.
            if (capa is CapaFoto foto) { foto.Indice = Math.Clamp(foto.Indice, 0, 4); }
        }
        // A NumeroDeFotos above 4 still rejects the package after the clamping above.
        if (plantilla.NumeroDeFotos > 4)
        {
            throw new InvalidDataException(TextosDelNucleo.T("NAlm_Plantilla_SinContenido"));
        }
    }

    /// <summary>
    /// Non-finite values become 0. For example, Medida(50000, 48000) gives 48000 and Medida(NaN,
    /// 360) gives 0.
    /// </summary>
    private static double Medida(double valor, double maximo)
        => double.IsFinite(valor) ? Math.Clamp(valor, -maximo, maximo) : 0;

    private static void ConvertirRutasAAbsolutas(Plantilla plantilla, string carpeta)
    {
        foreach (var imagen in plantilla.Capas.OfType<CapaImagen>())
        {
            // Rooted paths are left untouched; only relative ones are resolved.
            if (!string.IsNullOrWhiteSpace(imagen.Ruta) && !Path.IsPathRooted(imagen.Ruta))
            {
                imagen.Ruta = Path.GetFullPath(Path.Combine(carpeta, imagen.Ruta));
            }
        }
    }

    /// <summary>Medidas en píxeles que se usan por defecto según el tamaño de papel.</summary>
    public static (int Ancho, int Alto) MedidasPorDefecto(TamanoPapel tamano) => tamano switch
    {
        TamanoPapel.DosPorSeis => (600, 1800),
        TamanoPapel.CuatroPorSeis => (1200, 1800),
        TamanoPapel.CincoPorSiete => (1500, 2100),
        TamanoPapel.SeisPorOcho => (1800, 2400),
        TamanoPapel.CuatroYMedioPorOcho => (1350, 2400),
        TamanoPapel.Cuadrado => (1800, 1800),
        TamanoPapel.ThreeAndHalfByFive => (1050, 1500),
        _ => (1200, 1800),
    };
}
