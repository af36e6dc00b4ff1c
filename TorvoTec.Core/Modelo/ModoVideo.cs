/*
 * Video mode settings, off by default: recording type, quality, seconds before the first and later
 * clips, seconds per clip, soundtrack, animated overlay and image overlay lists, and rotation in
 * degrees.
 */
using System.Collections.Generic;

namespace TorvoTec.Core.Modelo;

public sealed class ModoVideo
{
    public bool Habilitado { get; set; }

    public TipoGrabacion Tipo { get; set; } = TipoGrabacion.Video;

    public int Calidad { get; set; } = 100;

    public int SegundosAntesPrimerClip { get; set; } = 3;

    public int SegundosAntesOtrosClips { get; set; } = 3;

    public int SegundosPorClip { get; set; } = 5;

    public List<string> BandasSonoras { get; set; } = new List<string>();

    public List<string> SuperposicionesAnimadas { get; set; } = new List<string>();

    public List<string> ImagenesSuperpuestas { get; set; } = new List<string>();

    public int RotacionGrados { get; set; }
}
