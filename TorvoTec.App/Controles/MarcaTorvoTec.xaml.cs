using System.Windows;
using System.Windows.Controls;

namespace TorvoTec.App.Controles;

/// <summary>
///     La marca de TorvoTec tal como sale en el programa: un dibujo vectorial
///     de cámara con el nombre al lado, nítido a cualquier tamaño.
/// </summary>
public partial class MarcaTorvoTec : UserControl
{
    public MarcaTorvoTec()
    {
        InitializeComponent();
        // Nombre exists only after InitializeComponent, so it is set after that call.
        Nombre.Text = "TorvoTec";
    }
}
