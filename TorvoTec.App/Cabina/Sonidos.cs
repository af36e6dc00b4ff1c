using System.IO;
using System.Media;
using System.Windows;
using TorvoTec.Camera;

namespace TorvoTec.App.Cabina;

/// <summary>
/// Efectos sonoros de la cabina: la cuenta atrás y el disparo.
///
/// Los archivos viajan embebidos en el ensamblado: no dependen de qué haya en la carpeta del
/// ejecutable. Al cargarlos a un MemoryStream, la reproducción no vuelve a tocar el disco.
/// </summary>
public sealed class Sonidos : IDisposable
{
    /// <summary>
    /// These load when the instance is built. A missing or unreadable resource leaves the field
    /// null, and that sound stays silent with no exception.
    /// </summary>
    private readonly SoundPlayer? _cuentaAtras = Cargar("cuenta-atras.wav");
    private readonly SoundPlayer? _disparo = Cargar("disparo.wav");

    /// <summary>
    /// Reproduce el pitido de la cuenta atrás, de forma asíncrona. No espera a terminar: si el
    /// pitido fuese más largo que un segundo no frenaría los fotogramas de la cuenta atrás.
    /// </summary>
    public void CuentaAtras() => Tocar(_cuentaAtras);

    /// <summary>
    /// Reproduce el clic del disparo, de forma asíncrona.
    /// </summary>
    public void Disparo() => Tocar(_disparo);

    private static void Tocar(SoundPlayer? sonido)
    {
        try
        {
            sonido?.Play();
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or FileNotFoundException)
        {
            // Un sonido que no suena no debe tumbar una sesión de fotos (máquina sin tarjeta de
            // sonido, el audio ocupado por otra aplicación...): se deja constancia y se sigue.
            RegistroEnDisco.Anotar("cabina", "No se pudo reproducir un sonido: " + ex.Message);
        }
    }

    private static SoundPlayer? Cargar(string fichero)
    {
        try
        {
            var recurso = Application.GetResourceStream(new Uri($"pack://application:,,,/Recursos/Sonidos/{fichero}"));
            if (recurso == null)
                return null;

            using var flujo = recurso.Stream;
            // This stream is not disposed here because the player reads from it. It lives until
            // Dispose releases it.
            var bytes = new MemoryStream();
            flujo.CopyTo(bytes);
            bytes.Position = 0;
            var sonido = new SoundPlayer(bytes);
            // Load reads the whole sound now, so the wait happens at startup rather than on the
            // first play.
            sonido.Load();
            return sonido;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            RegistroEnDisco.Anotar("cabina", "No se pudo cargar el sonido " + Path.GetFileName(fichero) + ": " + ex.Message);
            return null;
        }
    }

    public void Dispose()
    {
        // The MemoryStream kept alive since Cargar is released explicitly alongside each player.
        _cuentaAtras?.Stream?.Dispose();
        _cuentaAtras?.Dispose();
        _disparo?.Stream?.Dispose();
        _disparo?.Dispose();
    }
}
