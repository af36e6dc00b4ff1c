namespace TorvoTec.Camera;

// Órdenes que la app manda al trabajador y respuestas que vuelven.
public sealed record ComandoDeCamara(
    string Accion,
    string? Propiedad = null,
    string? Valor = null
)
{
    /// <summary>
    /// These strings travel as they are inside Accion, so both ends must use exactly the same
    /// values; renaming one breaks the match on the other side.
    /// </summary>
    public const string Refrescar = "refrescar";
    public const string Estado = "estado";
    public const string SeleccionarCamara = "seleccionar_camara";
    public const string IniciarVistaEnVivo = "iniciar_vista_en_vivo";
    public const string PararVistaEnVivo = "parar_vista_en_vivo";
    public const string TomarFotoDePrueba = "tomar_foto_de_prueba";
    public const string Capturar = "capturar";
    public const string AdelantarDisparo = "adelantar_disparo";

    public const string Ajustar = "ajustar";
    public const string Salir = "salir";
    // Los nombres de propiedad que el protocolo entiende.
    public const string PropObturador = "obturador";              // ShutterSpeed
    public const string PropApertura = "apertura";                // FNumber
    public const string PropIso = "iso";                          // IsoSensitivity
    /// <summary>
    /// Property names are matched as these exact lowercase strings, and Valor always goes as text,
    /// whatever the property.
    /// </summary>
    public const string PropBalanceDeBlanco = "balance_de_blanco";
    public const string PropEnfoque = "enfoque";
    public const string PropCompresion = "compresion";
    public const string PropCompensacion = "compensacion";        // Exposure Compensation
    public const string PropMedicion = "medicion";                // Exposure Metering Mode
    public const string PropFlash = "flash";                       // Flash Mode
}

/// <summary>
/// Error and Pedida default to null, so a photo can be reported with only its path.
/// </summary>
public sealed record FotoTomada(string Ruta, string? Error = null, string? Pedida = null);

// La cámara conectada: su id, su nombre y si es una webcam.
public sealed record CamaraConectada(string Id, string Nombre, bool EsWebcam);
