using System.Linq;
using System.Windows;
using Microsoft.Win32;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App.Temas;

/// <summary>Aplica el tema de la interfaz cambiando la paleta de colores.</summary>
public static class Tema
{
    private const string ClaveDeWindows = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string ValorDeWindows = "AppsUseLightTheme"; // 1 = tema claro, 0 = tema oscuro.

    private const string PaletaClara = "Temas/Colores.Claro.xaml";
    private const string PaletaOscura = "Temas/Colores.Oscuro.xaml";

    private static TemaDeLaInterfaz _modo = TemaDeLaInterfaz.Sistema;
    private static bool _vigilando;

    /// <summary>Si el tema actual es claro.</summary>
    public static bool EsClaro { get; private set; }

    /// <summary>Salta al cambiar la paleta, por si alguna pantalla pinta colores a mano.</summary>
    public static event System.Action? Cambiado;

    public static void Aplicar(TemaDeLaInterfaz modo)
    {
        _modo = modo;
        VigilarAWindows();
        PonerPaleta(ReglasDelTema.EsClaro(modo, WindowsUsaClaro()));
    }

    /// <summary>Cambia el archivo de colores en sustitución del que ya tienen los recursos de la aplicación.</summary>
    /// <remarks>
    /// Si la paleta pedida ya está puesta, no se toca nada. Las pantallas leen los colores como
    /// recursos dinámicos, así que se repintan solas al cambiar el archivo.
    /// </remarks>
    private static void PonerPaleta(bool claro)
    {
        var fusionados = Application.Current.Resources.MergedDictionaries;
        var paleta = fusionados.FirstOrDefault(d => d.Source?.OriginalString.Contains("Colores.", System.StringComparison.Ordinal) ?? false);

        EsClaro = claro;
        // Matched by substring of the source path, so the palette file names must keep "Claro" and
        // "Oscuro".
        if (paleta?.Source?.OriginalString.Contains(claro ? "Claro" : "Oscuro", System.StringComparison.Ordinal) == true)
            return;

        var nueva = new ResourceDictionary { Source = new System.Uri(claro ? PaletaClara : PaletaOscura, System.UriKind.Relative) };
        // With no palette yet, it goes first, so dictionaries merged after it can override its
        // keys.
        if (paleta is null)
            fusionados.Insert(0, nueva);
        else
            fusionados[fusionados.IndexOf(paleta)] = nueva;

        Cambiado?.Invoke();
    }

    /// <summary>Lee el tema de Windows; si falla, lo toma por oscuro.</summary>
    private static bool WindowsUsaClaro()
    {
        try
        {
            using var clave = Registry.CurrentUser.OpenSubKey(ClaveDeWindows);
            // A missing key or a non-int value counts as dark.
            return clave?.GetValue(ValorDeWindows) is int claro && claro == 1;
        }
        catch (System.Exception e) when (e is System.Security.SecurityException
            or System.UnauthorizedAccessException or System.IO.IOException)
        {
            return false;
        }
    }

    private static void VigilarAWindows()
    {
        if (_vigilando) return;
        // Set before subscribing, so repeated calls to Aplicar attach the handler only once.
        // Otherwise every call would add another handler to the static event.
        _vigilando = true;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Other preference categories are ignored, and a fixed Claro or Oscuro choice does not
            // follow Windows.
            if (e.Category != UserPreferenceCategory.General || _modo != TemaDeLaInterfaz.Sistema)
                return;
            // The event can arrive off the UI thread, and swapping the palette touches the
            // application's resources, so the swap goes through the dispatcher. Nothing happens
            // when there is no current Application.
            Application.Current?.Dispatcher.InvokeAsync(() => PonerPaleta(ReglasDelTema.EsClaro(_modo, WindowsUsaClaro())));
        };
    }
}
