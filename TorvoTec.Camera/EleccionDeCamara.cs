namespace TorvoTec.Camera;

/// Una cámara candidata a mandar: su nombre, si está conectada, si es webcam y si ya se descartó.
public sealed record CandidatoDeCamara(string? Nombre, bool Conectada, bool EsWebcam, bool Descartada);

/// Qué cámara manda entre las conectadas, sin efectos: la elección, los rótulos y cuándo cambiar de la webcam a la réflex.
public static class EleccionDeCamara
{
    /// Identificador de fabricante USB de Canon.
    public const string VidDeCanon = "04a9";

    /// Tiempo sin órdenes que se espera antes de cambiar de la webcam a la réflex.
    public const long CalmaAntesDeCambiarMs = 60_000;

    /// Nombres de dispositivos que no son cámaras de foto: webcams y cámaras virtuales.
    static readonly string[] NoSonCamarasDeFoto =
    ["webcam", "gopro webcam", "obs", "virtual", "integrated", "usb video", "hd camera"];

    /// El nombre de un dispositivo parece una webcam o una cámara virtual, que nunca debe pugnar con una cámara de foto.
    public static bool PareceWebcam(string? nombre) =>
        !string.IsNullOrWhiteSpace(nombre)
        && NoSonCamarasDeFoto.Any(t => nombre.Contains(t, StringComparison.OrdinalIgnoreCase));

    /// Índice del primer candidato conectado, con nombre, que no es webcam ni está descartado, si no es ya el seleccionado; -1 si no hay cambio o hay menos de dos candidatos.
    public static int Elegir(IReadOnlyList<CandidatoDeCamara> candidatos, int seleccionada)
    {
        // With a single candidate nothing is ever switched, even if it is unselected.
        if (candidatos.Count < 2) return -1;
        for (var i = 0; i < candidatos.Count; i++)
        {
            var c = candidatos[i];
            // List order decides. If the first eligible candidate is already selected, the result
            // is -1 without looking at later ones.
            if (c.Conectada && !string.IsNullOrWhiteSpace(c.Nombre) && !c.EsWebcam && !c.Descartada)
                return i == seleccionada ? -1 : i;
        }
        return -1;
    }

    /// El identificador de una cámara: su número de serie cuando lo da, y si no, el nombre.
    public static string IdDe(string? numeroDeSerie, string nombre)
        => string.IsNullOrWhiteSpace(numeroDeSerie) ? nombre : numeroDeSerie.Trim();

    /// Si la cámara es la elegida, por id o por nombre.
    public static bool EsLaElegida(CamaraConectada camara, string elegida)
        => camara.Id == elegida || camara.Nombre == elegida;

    /// Qué hacer con la cámara elegida: nada si ya es la actual o no hay elección; seleccionarla si está conectada; y si no está, adoptar la actual cuando ya se vio.
    public static (AccionConLaElegida, CamaraConectada?) QueHacerConLaElegida(string? elegida, EstadoDeCamara estado, bool yaSeVio = true)
    {
        if (string.IsNullOrWhiteSpace(elegida) || !estado.Conectada) return (AccionConLaElegida.Nada, null);
        // The current camera is matched by Id only, while the chosen one may match by Id or by
        // name.
        var actual = estado.Camaras.FirstOrDefault(c => c.Id == estado.Id);
        if (actual != null && EsLaElegida(actual, elegida)) return (AccionConLaElegida.Nada, null);
        var buscada = estado.Camaras.FirstOrDefault(c => EsLaElegida(c, elegida));
        if (buscada != null) return (AccionConLaElegida.Seleccionar, buscada);
        // When the chosen camera is absent and yaSeVio is false, nothing happens, so the current
        // one is not adopted.
        if (actual != null && yaSeVio) return (AccionConLaElegida.Adoptar, actual);
        return (AccionConLaElegida.Nada, null);
    }

    /// Rótulos de las cámaras: el nombre, numerado cuando varias lo comparten.
    public static string[] Rotulos(IReadOnlyList<CamaraConectada> camaras)
        => camaras.Select((c, i) => camaras.Count(o => o.Nombre == c.Nombre) >= 2
                ? $"{c.Nombre} ({camaras.Take(i + 1).Count(o => o.Nombre == c.Nombre)})"
                : c.Nombre)
            .ToArray();

    /// Si se cambia de la webcam a la réflex: se espera mientras hay un disparo en curso o no ha pasado la calma desde la última orden.
    public static DecisionDeWebcam DecidirCambioDeWebcam(bool hayReflex, bool disparoEnCurso, long? msDesdeLaUltimaOrden)
    {
        // A null msDesdeLaUltimaOrden makes the lifted comparison false, so having no recorded
        // order never causes a wait.
        if (disparoEnCurso || msDesdeLaUltimaOrden < CalmaAntesDeCambiarMs) return DecisionDeWebcam.Esperar;
        return hayReflex ? DecisionDeWebcam.Cambiar : DecisionDeWebcam.SeguirConLaWebcam;
    }

    /// El identificador de fabricante (`vid_xxxx`) de la ruta de un puerto USB, en minúsculas, o null si no lo trae.
    public static string? VidDelPuerto(string? puerto)
    {
        if (string.IsNullOrEmpty(puerto)) return null;
        var inicio = puerto.IndexOf("vid_", StringComparison.OrdinalIgnoreCase);
        // Four characters must follow "vid_". For example, "USB\VID_04A9&PID_..." yields "04a9",
        // and a shorter tail yields null.
        if (inicio < 0 || inicio + 8 > puerto.Length) return null;
        var vid = puerto.Substring(inicio + 4, 4);
        return vid.All(Uri.IsHexDigit) ? vid.ToLowerInvariant() : null;
    }

    /// Si el dispositivo es una Canon, por su fabricante, su nombre o el identificador de fabricante de su puerto.
    public static bool EsDeCanon(string? fabricante, string? nombre, string? puerto)
        => fabricante?.Contains("canon", StringComparison.OrdinalIgnoreCase) == true
            || nombre?.Contains("canon", StringComparison.OrdinalIgnoreCase) == true
            || VidDelPuerto(puerto) == VidDeCanon;

    /// Se deja de esperar cuando todas las cámaras vistas están descartadas y no se usan controladores experimentales.
    public static bool DebeAbandonarEspera(bool usaControladoresExperimentales, bool todosLosVistosDescartados)
        => !usaControladoresExperimentales && todosLosVistosDescartados;
}
