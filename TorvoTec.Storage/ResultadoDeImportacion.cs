/*
 * Describes one imported file's outcome: an accepted path or a rejection reason with optional
 * pixel size, usually built through the two factories and unpacked by the five-value
 * deconstructor.
 */
namespace TorvoTec.Storage;

//
//      ResultadoDeImportacion      Un fichero importado: la ruta si se aceptó, o el motivo
//                                  del rechazo (con su tamaño en píxeles si se conoce).
//
public sealed record ResultadoDeImportacion
{
    /// <summary>
    /// Parameter names match the properties, so the assignments below need the this qualifier to
    /// target the properties.
    /// </summary>
    public ResultadoDeImportacion(bool Correcto, string? Ruta, MotivoDeRechazo? Motivo,
        int AnchoPx = 0, int AltoPx = 0)
    {
        this.Correcto = Correcto;
        this.Ruta     = Ruta;
        this.Motivo   = Motivo;
        this.AnchoPx  = AnchoPx;
        this.AltoPx   = AltoPx;
    }

    public bool Correcto { get; init; }
    public string? Ruta { get; init; }
    public MotivoDeRechazo? Motivo { get; init; }
    public int AnchoPx { get; init; }
    public int AltoPx { get; init; }

    /// <summary>
    /// Success leaves the reason null and both dimensions zero.
    /// </summary>
    public static ResultadoDeImportacion Bien(string ruta)
        => new (true, ruta, null);

    /// <summary>
    /// Rejection leaves the path null; zero dimensions mean the size was unknown.
    /// </summary>
    public static ResultadoDeImportacion Mal(MotivoDeRechazo motivo,
        int anchoPx = 0, int altoPx = 0)
        => new (false, null, motivo, anchoPx, altoPx);

    /// <summary>
    /// Lets callers write var (ok, ruta, motivo, ancho, alto) = resultado.
    /// </summary>
    public void Deconstruct(out bool Correcto, out string? Ruta, out MotivoDeRechazo? Motivo,
        out int AnchoPx, out int AltoPx)
    {
        Correcto = this.Correcto;
        Ruta     = this.Ruta;
        Motivo   = this.Motivo;
        AnchoPx  = this.AnchoPx;
        AltoPx   = this.AltoPx;
    }
}
