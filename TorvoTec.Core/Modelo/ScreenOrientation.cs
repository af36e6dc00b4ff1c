namespace TorvoTec.Core.Modelo;

/// <summary>The two screen orientations the cabin has a layout for.</summary>
public static class ScreenOrientation
{
    /// <summary>Portrait when the size is taller than wide; anything without a positive width reads as
    /// landscape.</summary>
    public static Orientacion For(double width, double height)
        => width > 0 && height > width ? Orientacion.Vertical : Orientacion.Horizontal;

    /// <summary>Writes a changed orientation into the screens whose layers are all generated, and says whether
    /// anything changed. A screen with a layer that isn't generated keeps its orientation.</summary>
    public static bool Apply(Pantallas screens, Orientacion orientation, Func<Capa, bool> isGenerated)
    {
        // True only if at least one screen was actually rewritten. Screens already in this
        // orientation don't count.
        var changed = false;
        // Only these three screens are considered.
        foreach (var pantalla in new PantallaBase[] { screens.Inicio, screens.Captura, screens.Compartir })
        {
            // A screen with no layers passes All and is reoriented.
            if (pantalla.Orientacion != orientation && pantalla.Capas.All(isGenerated))
            {
                pantalla.Orientacion = orientation;
                changed = true;
            }
        }
        return changed;
    }
}
