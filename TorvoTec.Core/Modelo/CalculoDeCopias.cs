/*
 * Decides whether a print request fits the configured session and event sheet caps, and returns a
 * localised reason when it does not.
 */
using TorvoTec.Core.Idiomas;

namespace TorvoTec.Core.Modelo;

public static class CalculoDeCopias
{
    /// <summary>Motivo por el que no toca imprimir este pedido; null si sí.</summary>
    public static string? MotivoParaNoImprimir(ConfiguracionImpresion impresion, int hojasPedidas,
        int hojasDeLaSesion, int hojasDelEvento)
    {
        if (!impresion.LimitarImpresiones)
        {
            return null;
        }
        // A maximum of zero means no cap. For example, with a cap of 10, 8 sheets already used and
        // 3 requested, 11 > 10 is refused; the session cap is checked before the event cap.
        if (impresion.MaximoPorSesion > 0 && hojasDeLaSesion + hojasPedidas > impresion.MaximoPorSesion)
        {
            return TextosDelNucleo.T("Nuc_Imp_TopeSesion", hojasDeLaSesion, impresion.MaximoPorSesion);
        }
        if (impresion.MaximoPorEvento > 0 && hojasDelEvento + hojasPedidas > impresion.MaximoPorEvento)
        {
            return TextosDelNucleo.T("Nuc_Imp_TopeEvento", impresion.MaximoPorEvento);
        }
        return null;
    }
}
