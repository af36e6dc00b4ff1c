using TorvoTec.Printing;

namespace TorvoTec.App.Cabina;

/// <summary>
/// Hace visibles al usuario las incidencias del trabajo de impresión: avisa una sola vez por
/// incidencia en lugar de quedarse callado.
///
/// <para>La incidencia la calcula el proyecto de impresión (el papel que se ha atascado, que se
/// ha acabado o que la impresora no tiene); este código solo la saca a la pantalla.</para>
/// </summary>
public static class SeguimientoDeImpresion
{
    /// <summary>
    /// Se produce al aparecer una incidencia nueva, con el texto que la describe.
    /// </summary>
    public static event Action<string>? Incidencia;

    /// <summary>
    /// Avisa de la incidencia del avance salvo que sea la misma que ya está publicada, para no
    /// repetir el mismo aviso mientras la incidencia siga.
    /// </summary>
    public static void Publicar(AvanceDelTrabajo avance, string? incidenciaAnterior)
    {
        // Handlers run synchronously. Only these two exception types are swallowed, and any other
        // reaches the caller.
        try
        {
            var texto = avance.Incidencia;
            // Null or empty text never raises the event. The caller must pass the last published
            // text, or the same incident is announced again.
            if (texto is { Length: > 0 } && texto != incidenciaAnterior)
                Incidencia?.Invoke(texto);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Un aviso que no se ha podido dar no debe tumbar la sesión.
        }
    }
}
