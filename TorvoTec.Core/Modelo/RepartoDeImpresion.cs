/*
 * Works out which printers a job goes to and in what order, from the print configuration, a turn
 * counter and an availability check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoTec.Core.Modelo;

/// <summary>The printers to which a print is sent, in order.</summary>
public static class RepartoDeImpresion
{
    /// <param name="turno">With <see cref="UsoDeLaSecundaria.Alternar"/>, odd turns start with the secondary printer.</param>
    public static IReadOnlyList<Impresora> Orden(
        ConfiguracionImpresion impresion, int turno, Func<Impresora, bool> disponible)
    {
        var principal = impresion.Principal;
        var secundaria = impresion.Secundaria;

        // In this case only the principal is returned, even when the principal itself is not
        // configured.
        if (impresion.UsoDeLaSecundaria == UsoDeLaSecundaria.NoUsar || !secundaria.Configurada)
            return new[] { principal };

        if (!principal.Configurada)
            return new[] { secundaria };

        // With Alternar, any odd turn puts the secondary first. For example, turn 3 gives
        // secondary, then principal; a negative odd turn also does, because % then yields -1.
        var mesa = impresion.UsoDeLaSecundaria == UsoDeLaSecundaria.Alternar && turno % 2 != 0
            ? new[] { secundaria, principal }
            : new[] { principal, secundaria };

        var orden = new List<Impresora>();
        // OrderBy is stable, so available printers move first while printers that are equally
        // available keep the turn order.
        orden.AddRange(mesa.OrderBy(i => disponible(i) ? 0 : 1));
        return orden;
    }

    public static bool UsaLaSecundaria(ConfiguracionImpresion impresion) =>
        impresion.UsoDeLaSecundaria != UsoDeLaSecundaria.NoUsar && impresion.Secundaria.Configurada;

    public static bool HayImpresora(ConfiguracionImpresion impresion) =>
        impresion.Principal.Configurada || UsaLaSecundaria(impresion);
}
