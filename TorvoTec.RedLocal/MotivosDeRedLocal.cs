using TorvoTec.Core.Idiomas;

namespace TorvoTec.RedLocal;

/// <summary>
/// Textos de los motivos por los que la red local no arranca.
/// </summary>
public static class MotivosDeRedLocal
{
    /// <summary>La red local no está activada.</summary>
    public static string Desactivada => TextosDelNucleo.T("NRed_Desactivada");

    /// <summary>No hay una red privada en la que escuchar.</summary>
    public static string SinRedPrivada => TextosDelNucleo.T("NRed_SinRedPrivada");

    /// <summary>Falta la clave.</summary>
    public static string SinClave => TextosDelNucleo.T("NRed_SinClave");

    /// <summary>El puerto indicado está ocupado.</summary>
    public static string PuertoOcupado(int puerto) => TextosDelNucleo.T("NRed_PuertoOcupado", puerto);
}
