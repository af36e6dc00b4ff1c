/*
 * Sticker overlay settings: an on switch and a list of paths.
 */
using System.Collections.Generic;

namespace TorvoTec.Core.Modelo;

public sealed class Pegatinas
{
    public bool Habilitado { get; set; }

    public List<string> Rutas { get; set; } = new List<string>();
}
