using System.Windows;
using Material.Icons;
using TorvoTec.App.Idiomas;

namespace TorvoTec.App.Controles;

/// <summary>Un punto resaltado de la guía: el elemento y un globo de texto al lado.</summary>
public sealed record PasoDeGuia(FrameworkElement? Objetivo, string Titulo, string Texto);
