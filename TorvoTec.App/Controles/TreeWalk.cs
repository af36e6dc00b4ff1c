using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace TorvoTec.App.Controles;

/// <summary>
/// Subir por el árbol — el visual y, por debajo, el lógico — para buscar lo que
/// hay encima de un control.
/// </summary>
internal static class TreeWalk
{
    /// <summary>
    /// El padre de un objeto del árbol: el visual cuando tiene uno, y si no el
    /// lógico.
    /// </summary>
    public static DependencyObject? Parent(DependencyObject node) =>
        (node is Visual or Visual3D
            ? VisualTreeHelper.GetParent(node)
            : null) ?? LogicalTreeHelper.GetParent(node);
}
