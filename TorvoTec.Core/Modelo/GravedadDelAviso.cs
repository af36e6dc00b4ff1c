namespace TorvoTec.Core.Modelo;

/// <summary>
/// How loudly a notice should register with the operator at the booth.
/// Information tells, warnings get noticed, errors need attention.
/// </summary>
public enum GravedadDelAviso
{
    /// <summary>
    /// Declared from least to most severe, and Informacion (0) is the default.
    /// </summary>
    Informacion,
    Aviso,
    Error
}
