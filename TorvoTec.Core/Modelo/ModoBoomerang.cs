/*
 * Boomerang settings, off by default: animation size, countdown and recording seconds, overlay
 * image paths, and screen flash.
 */
using System.Collections.Generic;

namespace TorvoTec.Core.Modelo;

public sealed class ModoBoomerang
{
    public bool Habilitado { get; set; }

    public TamanoAnimacion Tamano { get; set; } = TamanoAnimacion.Grande;

    public int SegundosCuentaAtras { get; set; } = 3;

    public int SegundosDeGrabacion { get; set; } = 1;

    public List<string> ImagenesSuperpuestas { get; set; } = new List<string>();

    public bool FlashDePantalla { get; set; }
}
