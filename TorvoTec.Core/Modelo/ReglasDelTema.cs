namespace TorvoTec.Core.Modelo;

/// <summary>
///     Qué colores llevar puestos según el tema guardado y según si Windows está en
///     claro o en oscuro.
/// </summary>
public static class ReglasDelTema
{
    /// <summary>
    ///     Si las hojas a utilizar tienen que ser las claras.
    /// </summary>
    /// <param name="modo">El tema guardado.</param>
    /// <param name="windowsUsaClaro">Si Windows está en claro.</param>
    public static bool EsClaro(TemaDeLaInterfaz modo, bool windowsUsaClaro) => modo switch
    {
        TemaDeLaInterfaz.Claro => true,
        TemaDeLaInterfaz.Oscuro => false,
        _ => windowsUsaClaro
    };
}
