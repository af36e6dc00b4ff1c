namespace TorvoTec.Storage;

/// <summary>Por qué no se importa una imagen a la biblioteca de fondos y marcos.</summary>
public enum MotivoDeRechazo
{
    /// <summary>
    /// Values 0 to 3. The aliases below reuse 1 and 2, so either name can come back from ToString.
    /// </summary>
    NoExiste,
    FormatoNoAdmitido,
    ProporcionDistinta,
    ErrorAlCopiar,

    // Los nombres con los que la biblioteca del editor lee el motivo.
    Formato = FormatoNoAdmitido,
    Proporcion = ProporcionDistinta,
}
