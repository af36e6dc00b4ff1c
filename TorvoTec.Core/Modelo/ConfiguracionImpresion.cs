/*
 * Print settings: a main and a secondary Impresora, how the secondary is used, automatic printing
 * and print button toggles, rotation to fit, sharpness, and print limits per event and per
 * session.
 */
namespace TorvoTec.Core.Modelo;

public sealed class ConfiguracionImpresion
{
    public Impresora Principal { get; set; } = new Impresora();

    public Impresora Secundaria { get; set; } = new Impresora();

    public bool ImprimirAutomaticamente { get; set; } = true;

    public bool MostrarBotonImprimir { get; set; } = true;

    public UsoDeLaSecundaria UsoDeLaSecundaria { get; set; } = UsoDeLaSecundaria.NoUsar;

    public bool RotarParaEncajar { get; set; } = true;

    public NivelNitidez Nitidez { get; set; } = NivelNitidez.Media;

    public bool LimitarImpresiones { get; set; }

    public int MaximoPorEvento { get; set; } = 5000;

    public int MaximoPorSesion { get; set; } = 3;
}
