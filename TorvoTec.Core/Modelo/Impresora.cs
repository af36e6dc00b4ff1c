/*
 * One printer's settings: name, driver settings, several per sheet, scale and offset corrections,
 * type, and the DnpWcm settings read when Tipo is DnpWcm.
 */
namespace TorvoTec.Core.Modelo;

public sealed class Impresora
{
    public string? Nombre { get; set; }

    public string? AjustesDelDriver { get; set; }

    public bool SeveralPerSheet { get; set; } = true;

    public int Escala { get; set; } = 100;

    public int PosicionHorizontal { get; set; }

    public int PosicionVertical { get; set; }

    public TipoDeImpresora Tipo { get; set; } = TipoDeImpresora.Windows;

    public AjustesDnpWcm DnpWcm { get; set; } = new AjustesDnpWcm();

    /// <summary>
    /// A DnpWcm printer counts as configured by its own settings; any other type needs a non-blank
    /// name.
    /// </summary>
    public bool Configurada =>
        Tipo == TipoDeImpresora.DnpWcm
            ? DnpWcm.Configurada
            : !string.IsNullOrWhiteSpace(Nombre);

    /// <summary>
    /// True only at the default scale of 100 with both offsets at zero.
    /// </summary>
    public bool SinCorreccion =>
        Escala == 100 && PosicionHorizontal == 0 && PosicionVertical == 0;
}
