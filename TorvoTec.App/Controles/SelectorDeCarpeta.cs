using Microsoft.Win32;

namespace TorvoTec.App.Controles;

/// <summary>El diálogo de Windows para elegir una carpeta.</summary>
public static class SelectorDeCarpeta
{
    /// <summary>La carpeta elegida, o null si se cancela. Empieza en <paramref name="inicial"/> si existe.</summary>
    public static string? Pedir(string titulo, string? inicial)
    {
        var dialogo = new OpenFolderDialog { Title = titulo };
        // Only an existing folder is passed as the start; any other value leaves the dialog's own
        // starting place. Only a true result counts as a choice.
        if (!string.IsNullOrEmpty(inicial) && Directory.Exists(inicial))
            dialogo.InitialDirectory = inicial;
        return dialogo.ShowDialog() == true ? dialogo.FolderName : null;
    }
}
