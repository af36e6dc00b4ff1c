namespace TorvoTec.Media;

/// <summary>
/// Tamaño del GIF de una pose: fotogramas, retardo y duración.
/// </summary>
public static class GifDeLaPose
{
    /// <summary>Duración prevista del GIF, en segundos.</summary>
    public const double SegundosMaximos = 6.0;

    /// <summary>La última foto queda a pantalla completa al final del GIF.</summary>
    public const double SegundosDeLaFotoFinal = 1.0;

    /// <summary>Tope de segundos por foto.</summary>
    public const double SegundosMaximosPorFoto = 4.0;
    /// <summary>
    /// Past 6 photos the floor wins over the 5 shared seconds, so the GIF runs longer: 10 photos
    /// take 8 s plus the final second.
    /// </summary>
    public const double SegundosMinimosPorFoto = 0.8;
    public const int FotogramasPorSegundo = 8;

    /// <summary>De 0,8 a 4 segundos por foto: se reparten entre las fotos de la
    /// pose los segundos que quedan antes de la foto final.</summary>
    public static double SegundosPorFoto(int fotos) =>
        fotos < 1 ? 0 : Math.Clamp((SegundosMaximos - SegundosDeLaFotoFinal)
            / fotos, SegundosMinimosPorFoto,
            SegundosMaximosPorFoto);

    /// <summary>8 fotogramas por la última foto son 1 s a 125 ms el fotograma.</summary>
    public static int FotogramasDeLaFotoFinal =>
        (int)Math.Round(SegundosDeLaFotoFinal * FotogramasPorSegundo);

    /// <summary>
    /// 1000 / 8 gives exactly 125 ms; rates that don't divide 1000 get rounded.
    /// </summary>
    public static int RetardoEntreCuadrosMs =>
        (int)Math.Round(1000.0 / FotogramasPorSegundo);
}
