using System.Windows.Controls;
using TorvoTec.App.Cabina;
using TorvoTec.App.Idiomas;
using TorvoTec.Printing;

namespace TorvoTec.App.Controles;

/// <summary>
/// Los avisos que salen de la cabina, a mano para no repetir la línea en veinte
/// sitios. Todo pasa por App.
/// </summary>
public static class Alertas
{
    /// <summary>Listo, ha salido bien.</summary>
    public static void Exito(string mensaje, string? titulo = null) =>
        App.MostrarAviso(TipoDeAviso.Exito, mensaje, titulo);

    /// <summary>Algo que conviene saber; la cabina sigue a lo suyo.</summary>
    public static void Informacion(string mensaje, string? titulo = null) =>
        App.MostrarAviso(TipoDeAviso.Informacion, mensaje, titulo);

    /// <summary>Algo ha ido mal; el día sigue.</summary>
    public static void Aviso(string mensaje, string? titulo = null) =>
        App.MostrarAviso(TipoDeAviso.Aviso, mensaje, titulo);

    /// <summary>Esto no ha funcionado, y conviene que el operador lo sepa ya.</summary>
    public static void Error(string mensaje, string? titulo = null) =>
        App.MostrarAviso(TipoDeAviso.Error, mensaje, titulo);
}
