/*
 * GIF mode settings, off by default: size, countdowns, review time, frame delay in milliseconds, a
 * Reverso flag, photo count defaulting to 4, overlay images and camera flash.
 */
using System.Collections.Generic;

namespace TorvoTec.Core.Modelo;

public sealed class ModoGif
{
    public bool Habilitado { get; set; }

    public TamanoAnimacion Tamano { get; set; } = TamanoAnimacion.Grande;

    public int SegundosAntesPrimeraFoto { get; set; } = 3;

    public int SegundosAntesOtrasFotos { get; set; } = 3;

    public int SegundosRevision { get; set; } = 3;

    public int RetardoEntreCuadrosMs { get; set; } = 500;

    public bool Reverso { get; set; }

    public int NumeroDeFotos { get; set; } = 4;

    public List<string> ImagenesSuperpuestas { get; set; } = new List<string>();

    public bool FlashDeCamara { get; set; }
}
