namespace TorvoTec.Core.Modelo;

/// <summary>La red local del producto y del servidor en su interior.</summary>
public sealed class RedLocal
{
    public bool Habilitada { get; set; }

    /// <summary>El puerto recomendado que se ofrece cuando el operador no ha elegido ninguno distinto.</summary>
    public const int PuertoPorDefecto = 8320;

    /// <summary>
    /// The setter takes any int; NormalizarPuerto is where the range is applied.
    /// </summary>
    public int Puerto { get; set; } = PuertoPorDefecto;

    public string? DireccionPreferida { get; set; }

    public bool GaleriaDelEvento { get; set; }

    public bool ControlRemoto { get; set; }

    /// <summary>Un puerto entre <see cref="PuertoMinimo"/> y <see cref="PuertoMaximo"/>; fuera de eso, el recomendado.</summary>
    public static int NormalizarPuerto(int puerto) =>
        puerto is < PuertoMinimo or > PuertoMaximo ? PuertoPorDefecto : puerto;

    /// <summary>
    /// Both bounds are inclusive: 1024 and 65535 stay, while 80 or 70000 become 8320.
    /// </summary>
    public const int PuertoMinimo = 1024;
    public const int PuertoMaximo = 65535;
}
