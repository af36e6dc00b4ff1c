namespace TorvoTec.Core.Sesiones;

/// <summary>
/// Estados de la sesión.
/// </summary>
public enum EstadoSesion
{
    /// <summary>
    /// Reposo is value 0 and so is the default session state.
    /// </summary>
    Reposo,
    SeleccionDeFiltro,
    CuentaAtras,
    Capturando,
    Revisando,
    Procesando,
    Compartiendo,
    Finalizada,
    Cancelada
}
