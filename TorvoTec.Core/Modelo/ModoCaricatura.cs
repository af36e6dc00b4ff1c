/*
 * Caricature mode settings plus helpers that turn free text into the drawing theme and the
 * caption, and derive printing and download from the delivery choice.
 */
using System;

namespace TorvoTec.Core.Modelo;

public sealed class ModoCaricatura
{
    public const string EstiloPorDefecto = "caricatura-marcador";

    /// <summary>
    /// Character limits for Recortar; the theme and caption properties below apply theirs.
    /// </summary>
    public const int LargoDeLaTematica = 160;
    public const int LargoDelTexto = 60;
    public const int LargoDelNombre = 30;
    public const int LargoDelMensaje = 80;

    public bool Habilitado { get; set; }

    public int SegundosCuentaAtras { get; set; } = 3;

    public int SegundosRevision { get; set; } = 2;

    public string Estilo { get; set; } = EstiloPorDefecto;

    public CalidadSticker Calidad { get; set; } = CalidadSticker.Media;

    public bool Rapido { get; set; } = true;

    public EntregaCaricatura Entrega { get; set; } = EntregaCaricatura.Ambas;

    public bool ImprimirAlMomento { get; set; } = true;

    public string? Tematica { get; set; }

    public string? TextoDeLaCopia { get; set; }

    public bool PedirNombre { get; set; }

    /// <summary>
    /// Prints on its own only when automatic printing is on globally, delivery includes print, and
    /// this mode asks to print at once.
    /// </summary>
    public bool PrintsOnItsOwn(ConfiguracionImpresion printing) =>
        printing.ImprimirAutomaticamente && SeImprime && ImprimirAlMomento;

    /// <summary>
    /// Collapses runs of whitespace into single spaces and trims the ends, then cuts to largo
    /// characters and trims the end again; null or blank gives null. E.g. "  hola   mundo " with
    /// largo 5 gives "hola " and then "hola".
    /// </summary>
    public static string? Recortar(string? texto, int largo)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return null;

        var limpio = string.Join(
            ' ',
            texto.Split(null as char[], StringSplitOptions.RemoveEmptyEntries));

        return limpio.Length <= largo
            ? limpio
            : limpio[..largo].TrimEnd();
    }

    public string? TematicaDelDibujo => Recortar(Tematica, LargoDeLaTematica);

    public string? TituloDelPie => Recortar(TextoDeLaCopia, LargoDelTexto);

    /// <summary>
    /// Ambas counts for both SeImprime and SeDescarga.
    /// </summary>
    public bool SeImprime => Entrega is EntregaCaricatura.Impresa or EntregaCaricatura.Ambas;

    public bool SeDescarga => Entrega is EntregaCaricatura.Digital or EntregaCaricatura.Ambas;

    public bool FlashDeCamara { get; set; }
}
