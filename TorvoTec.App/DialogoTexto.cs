using System.Threading.Tasks;
using System.Windows;
using TorvoTec.App.Cabina;
using TorvoTec.App.Idiomas;

namespace TorvoTec.App;

/// <summary>
/// Puerta desde un control a los dialogos de la cabina sin referenciar la ventana directamente:
/// el control solo pide el texto o la confirmacion y la cabina decide como pintarlo. Si no encuentra
/// la ventana devuelve una respuesta vacia (null o false).
/// </summary>
public static class DialogoTexto
{
    public static Task<string> PedirAsync(FrameworkElement origen, string titulo, string pregunta, string valorInicial = "") =>
        Ventana(origen) is { } cabina ? cabina.PedirTextoAsync(titulo, pregunta, valorInicial) : Task.FromResult<string>(null);

    /// <summary>
    /// Without a cabin window this yields null.
    /// </summary>
    public static Task<bool?> ConfirmarOSeguirAsync(FrameworkElement origen, string titulo, string pregunta, string textoDeAceptar, string textoDeNo) =>
        Ventana(origen) is { } cabina ? cabina.ConfirmarOSeguirAsync(titulo, pregunta, textoDeAceptar, textoDeNo) : Task.FromResult<bool?>(null);

    /// <summary>
    /// Only the accept text gets a localized default; a null cancel text is passed on unchanged.
    /// </summary>
    public static Task<bool> ConfirmarAsync(FrameworkElement origen, string titulo, string pregunta, string textoDeAceptar = null, string textoDeCancelar = null, bool peligro = false) =>
        Ventana(origen) is { } cabina ? cabina.ConfirmarAsync(titulo, pregunta, textoDeAceptar ?? Textos.T("Ui_Aceptar"), true, textoDeCancelar, peligro) : Task.FromResult(false);

    /// <summary>
    /// The element's own window is tried first, then the main window; either only counts if it is a
    /// VentanaCabina. Application.Current can be null, which also ends in null.
    /// </summary>
    private static VentanaCabina Ventana(FrameworkElement origen) =>
        Window.GetWindow(origen) as VentanaCabina ?? System.Windows.Application.Current?.MainWindow as VentanaCabina;
}
