using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Camera;

namespace TorvoTec.Storage;

/// <summary>
/// Vigila la carpeta del evento y copia ahí cada material en cuanto se guarda
/// en el disco de la aplicación (<see cref="ExportacionEnTiempoReal"/>).
/// No mueve nada: una segunda copia, y la biblioteca sigue como está.
/// </summary>
public sealed class ExportadorEnTiempoReal
{
    private readonly ExportacionEnTiempoReal _ajustes;
    private readonly string _nombreDelEvento;
    /// <summary>
    /// Paths are compared case-insensitively. A folder stays closed for the life of this instance.
    /// </summary>
    private readonly HashSet<string> _carpetasCerradas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys come from ClaveDelAviso, so repeated failures that differ only in the photo name share
    /// one key.
    /// </summary>
    private readonly HashSet<string> _yaAvisados = [];

    public ExportadorEnTiempoReal(ExportacionEnTiempoReal ajustes, string nombreDelEvento)
    {
        _ajustes = ajustes;
        _nombreDelEvento = nombreDelEvento;
    }

    /// <summary>Avisa de cualquier problema (carpeta que no se puede usar o copia fallida).</summary>
    public event Action<string>? Problema;

    /// <summary>En marcha y con carpeta: si no, no hay nada que exportar.</summary>
    public bool Activo => _ajustes.Habilitada && !string.IsNullOrWhiteSpace(_ajustes.CarpetaDestino);

    /// <summary>
    /// Dónde se deja lo del evento: la carpeta que ha elegido el usuario, y, si está
    /// marcado, dentro de una subcarpeta con el nombre del evento (así los eventos no se
    /// mezclan en una carpeta única).
    /// </summary>
    private string CarpetaDestino => _ajustes.UnaSubcarpetaPorEvento && !string.IsNullOrWhiteSpace(_nombreDelEvento)
        ? Path.Combine(_ajustes.CarpetaDestino, _nombreDelEvento)
        : _ajustes.CarpetaDestino;

    /// <summary>
    /// Copia una foto que acaba de guardarse. Es «guardar», no «mover»: el
    /// original se queda donde estaba.
    /// <para>Todos los avisos de problema se guardan en el registro y se muestran
    /// (cada uno una vez).</para>
    /// </summary>
    public void Exportar(string rutaOrigen, TipoDeMaterial tipo)
    {
        if (!Activo || !Debe(tipo)) return;

        // Only the folder name is used here. Whether the type is exported was already decided by
        // Debe.
        var (subcarpeta, _) = tipo switch
        {
            TipoDeMaterial.Impresion => ("Prints", _ajustes.Impresiones),
            TipoDeMaterial.Original => ("Originals", _ajustes.Originales),
            TipoDeMaterial.Individual => ("Singles", _ajustes.Originales),
            TipoDeMaterial.Gif => ("GIF", _ajustes.Gifs),
            TipoDeMaterial.Video => ("Videos", _ajustes.Videos),
            _ => ("Otros", false),
        };

        var destino = Path.Combine(CarpetaDestino, subcarpeta);
        var nombre = Path.GetFileName(rutaOrigen);

        // Comprobaciones previas: cuando algo está mal, se dice con el nombre
        // exacto (no con el mensaje «No se ha podido copiar la foto a «»»).
        if (string.IsNullOrWhiteSpace(nombre)) { Avisar(TextosDelNucleo.T("NAlm_Exp_SinNombre", rutaOrigen)); return; }
        if (!File.Exists(rutaOrigen)) { Avisar(TextosDelNucleo.T("NAlm_Exp_NoExiste", rutaOrigen)); return; }

        // Si esta carpeta ya se ha registrado como imposible de escribir, no se vuelve a
        // intentar (serían tres intentos que fallan por cada foto, una detrás de otra).
        if (_carpetasCerradas.Contains(destino)) return;
        CopiarConReintento(rutaOrigen, destino, nombre);
    }

    private void CopiarConReintento(string rutaOrigen, string destino, string nombre)
    {
        var completoDestino = Path.Combine(destino, nombre);

        // There are three attempts with 250 ms between them, so failing costs at least 500 ms of
        // sleep per photo.
        for (int intento = 1; intento <= 3; intento++)
        {
            try
            {
                // Se crea la carpeta de destino; si no llega a existir, se avisa con su nombre.
                Directory.CreateDirectory(destino);
                // Throwing here sends the missing folder through the same retry and warning path,
                // with its name in the message.
                if (!Directory.Exists(destino))
                    throw new IOException(TextosDelNucleo.T("NAlm_Exp_CarpetaNoCreada", destino));

                if (intento < 3)
                {
                    // The first two attempts overwrite any existing file with the same name.
                    File.Copy(rutaOrigen, completoDestino, overwrite: true);
                }
                else
                {
                    // En el último intento, más pulcro: se leen los bytes (el visor deja
                    // abierta la foto y Windows deja copiarla, no moverla).
                    using var entrada = new FileStream(rutaOrigen, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // FileMode.Create truncates an existing destination, matching overwrite on the
                    // earlier attempts.
                    using var salida = new FileStream(completoDestino, FileMode.Create, FileAccess.Write, FileShare.None);
                    entrada.CopyTo(salida);
                }

                // Success is only logged when retries were needed.
                if (intento > 1)
                    RegistroEnDisco.Anotar("exportacion", $"«{nombre}» copiado al intento {intento}.");
                break;
            }
            catch (Exception ex)
            {
                RegistroEnDisco.Anotar("exportacion", $"Intento {intento} copiando «{nombre}» a {destino}: [{ex.GetType().Name}] {ex.Message}");

                if (intento == 3)
                {
                    // Si no hay acceso, se deja de intentar con esta carpeta: tres intentos
                    // que fallan por cada foto quitan segundos.
                    if (ex is UnauthorizedAccessException && _carpetasCerradas.Add(destino))
                        RegistroEnDisco.Anotar("exportacion", "Se deja de intentar copiar a " + destino
                            + ": Windows no deja escribir ahí. No se volverá a intentar hasta reiniciar el programa.");
                    Avisar(TextosDelNucleo.T("NAlm_Exp_FalloCopia", nombre, destino, ex.GetType().Name, ex.Message) + PistaSiWindowsLaProtege(destino));
                    break;
                }

                System.Threading.Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// Se guarda siempre en el registro; al usuario se le avisa una sola vez de cada
    /// tipo de problema.
    /// </summary>
    private void Avisar(string texto)
    {
        RegistroEnDisco.Anotar("exportacion", texto);
        // Every problem goes to the log, but Problema fires once per key.
        if (!_yaAvisados.Add(ClaveDelAviso(texto))) return;
        Problema?.Invoke(TextosDelNucleo.T("NAlm_Exp_Prefijo", texto));
    }

    /// <summary>
    /// El nombre cambia con cada captura; el resto del mensaje se repite. Sin
    /// esto, cada foto que falla igual daría un aviso nuevo.
    /// </summary>
    private static string ClaveDelAviso(string texto) =>
        System.Text.RegularExpressions.Regex.Replace(texto, @"\d{8}_\d{6}_\d{3}[^\s»]*", "<foto>");

    /// <summary>Las subcarpetas que usa la exportación.</summary>
    public static string[] CrearSubcarpetas() => ["Prints", "Originals", "Singles", "GIF", "Videos"];

    /// <summary>
    /// <c>null</c> si hay acceso y se puede escribir; el motivo si no.
    /// </summary>
    public static string? Comprobar(string carpeta)
    {
        try
        {
            Directory.CreateDirectory(carpeta);
            // The GUID keeps the test file from clashing with an existing one. Null is returned
            // only if creating, writing and deleting all succeed.
            var prueba = Path.Combine(carpeta, $"_prueba_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(prueba, "TorvoTec");
            File.Delete(prueba);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message + PistaSiWindowsLaProtege(carpeta);
        }
    }

    /// <summary>
    /// Si la ruta está dentro de una carpeta personal (escritorio, documentos, imágenes,
    /// vídeos, música), que Windows puede proteger, devuelve una pista para el usuario;
    /// si no, una cadena vacía.
    /// </summary>
    public static string PistaSiWindowsLaProtege(string ruta)
    {
        try
        {
            var personales = new[]
            {
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.MyDocuments,
                Environment.SpecialFolder.MyPictures,
                Environment.SpecialFolder.MyVideos,
                Environment.SpecialFolder.MyMusic,
            };

            // An invalid path throws here and yields an empty hint.
            var fullPath = Path.GetFullPath(ruta);
            var dentroDeAlguna = personales
                .Select(Environment.GetFolderPath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Any(p => fullPath.StartsWith(Path.GetFullPath(p), StringComparison.OrdinalIgnoreCase));
            // The two leading line breaks let the hint be appended directly to an error message.
            return dentroDeAlguna
                ? Environment.NewLine + Environment.NewLine + TextosDelNucleo.T("NAlm_Exp_PistaWindows").ReplaceLineEndings()
                : string.Empty;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }
    }

    private bool Debe(TipoDeMaterial tipo) => tipo switch
    {
        TipoDeMaterial.Impresion => _ajustes.Impresiones,
        TipoDeMaterial.Original => _ajustes.Originales,
        TipoDeMaterial.Individual => _ajustes.Originales,
        TipoDeMaterial.Gif => _ajustes.Gifs,
        TipoDeMaterial.Video => _ajustes.Videos,
        _ => false,
    };
}
