using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using TorvoTec.Camera;

namespace TorvoTec.App.Controles;

/// <summary>Abrir un archivo o una carpeta en el programa que tiene Windows asociado.</summary>
public static class AbrirEnWindows
{
    /// <summary>Abre una página web en el navegador, solo si el enlace es https.</summary>
    public static bool AbrirEnlace(Uri enlace)
    {
        // Any scheme other than https is refused before the shell is involved, so file, mailto or
        // custom protocol links never start a handler from here.
        if (enlace.Scheme != Uri.UriSchemeHttps) return false;
        try
        {
            Process.Start(new ProcessStartInfo(enlace.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // Only the host goes to the log, never the whole link.
            RegistroEnDisco.Anotar("app", $"No se pudo abrir una página de {enlace.Host}: {e.GetType().Name}");
            Alertas.Error(TorvoTec.App.Idiomas.Textos.T("Snc_NoSePudoAbrirPago"));
            return false;
        }
    }

    public static void Abrir(string ruta)
    {
        try
        {
            // Only these three exception types are caught and shown to the user. Any other
            // exception reaches the caller.
            Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            RegistroEnDisco.Anotar("app", $"No se pudo abrir {Path.GetFileName(ruta)}: {e.Message}");
            Alertas.Error(Idiomas.Textos.T("Ui_NoSePudoAbrir", e.Message));
        }
    }
}
