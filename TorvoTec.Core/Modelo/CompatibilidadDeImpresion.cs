/*
 * Checks whether a template's design size suits a printer and its paper, and returns a
 * PlanDeImpresion that pairs a sheet layout with a list of AvisoDeImpresion entries. Each entry
 * carries a severity, a message key, its arguments and an optional suggested fix. Evaluar is the
 * entry point: it derives the design size with Diseno, takes paper from the DnpWcm settings
 * through ElegirPapelDelWcm or from the driver-reported size, then hands strip designs to
 * PlanDeTira and runs the half-sheet and fit checks for the rest. All helpers append to one shared
 * list, so the order of entries follows the order of the checks.
 */
using System.Globalization;

namespace TorvoTec.Core.Modelo;

public static class CompatibilidadDeImpresion
{
    /// <summary>
    /// Public message key for a single strip planned on paper that would hold two or more; the
    /// other keys are written as literals where they are used.
    /// </summary>
    public const string ClaveTiraSolaEnPapelGrande = "NImp_Compat_UnaTiraEnPapel";

    /// <summary>
    /// Key of the error AvisarDelModelo adds when the detected model's list lacks the chosen
    /// paper's name.
    /// </summary>
    public const string ClaveModeloSinEsePapel = "NImp_Compat_ModeloPapel";

    /// <summary>
    /// Converts the template's pixel size to inches by dividing by its resolution, with 300 when
    /// the resolution is zero or negative; e.g. 1200x1800 px at 300 ppi gives DeLados(4, 6).
    /// </summary>
    public static MedidaDePapel Diseno(Plantilla plantilla)
    {
        var ppi = plantilla.Resolucion > 0 ? plantilla.Resolucion : 300;
        return MedidaDePapel.DeLados(plantilla.AnchoPx / (double)ppi, plantilla.AltoPx / (double)ppi);
    }

    /// <summary>
    /// Checks run in a fixed order and several return early: no configured printer, unknown paper
    /// and strip designs each end the evaluation before the fit checks, so the plan's paper is null
    /// only in the first two cases.
    /// </summary>
    public static PlanDeImpresion Evaluar(Plantilla plantilla, Impresora impresora, MedidaDePapel? papelDelDriver)
    {
        var avisos = new List<AvisoDeImpresion>();
        var diseno = Diseno(plantilla);
        // DnpWcm printers get their paper from their own settings and ignore papelDelDriver; for
        // other types papelDelDriver is used as given and may be null.
        var seVeInline = impresora.Tipo == TipoDeImpresora.DnpWcm;
        var papel = seVeInline ? ElegirPapelDelWcm(diseno, impresora.DnpWcm) : papelDelDriver;
        // Several per sheet applies only when the printer allows it and the design is a strip or a
        // half sheet.
        var varias = impresora.SeveralPerSheet && (diseno.EsTira || diseno.EsMediaHoja);
        // Sheet used by the early returns and the final return: a count of 2 with no paper when
        // several strips apply, otherwise HojaDeImpresion.Sencilla.
        var hoja = varias && diseno.EsTira ? new HojaDeImpresion(2, null, 2) : HojaDeImpresion.Sencilla;

        // Without a configured printer only an informational notice is added and no paper is
        // reported, even if papelDelDriver was given.
        if (!impresora.Configurada)
        {
            avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Informacion, "NImp_Compat_SinImpresora",
                [], ArregloDeImpresion.Ninguno));
            return new PlanDeImpresion(hoja, diseno, null, avisos);
        }

        // Paper unknown: an informational notice with the printer name and "4x6" as arguments,
        // plus the cut warning when several strips go on a sheet.
        if (papel is null)
        {
            avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Informacion, "NImp_Compat_PapelDesconocido",
                [impresora.Nombre ?? string.Empty, "4x6"], ArregloDeImpresion.Ninguno));

            if (diseno.EsTira && varias)
                AvisarDelCorte(avisos, impresora);

            return new PlanDeImpresion(hoja, diseno, null, avisos);
        }

        // Runs before the layout branches, so a model and paper mismatch error comes first in the
        // list; nothing is added when the model is not in the table.
        AvisarDelModelo(avisos, ModeloDe(impresora), papel);

        // Strip designs take their sheet from PlanDeTira and skip the half-sheet and fit checks
        // below.
        if (diseno.EsTira)
            return new PlanDeImpresion(PlanDeTira(avisos, papel, varias, impresora), diseno, papel, avisos);

        // Size of two designs side by side along the short edge; e.g. a design with Corto 3 and
        // Largo 4 gives DeLados(6, 4).
        var mitad = MedidaDePapel.DeLados(diseno.Corto * 2, diseno.Largo);
        var enDosMitades = papel.Coincide(mitad);

        // Two per sheet: an informational notice, plus a half-cut warning when the printer is
        // DnpWcm or has no saved driver settings, and a sheet count of 2 on the chosen paper.
        if (varias && enDosMitades)
        {
            avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Informacion, "NImp_Compat_DosPorHoja",
                [diseno.Nombre, papel.Nombre], ArregloDeImpresion.Ninguno));

            if (seVeInline || string.IsNullOrEmpty(impresora.AjustesDelDriver))
                avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Aviso, "NImp_Compat_CorteMitad",
                    [papel.Nombre], ArregloDeImpresion.Ninguno));

            return new PlanDeImpresion(new HojaDeImpresion(2, papel, diseno.Corto), diseno, papel, avisos);
        }

        if (diseno.EsMediaHoja)
        {
            // The paper could take two halves but several per sheet is off: a warning offering
            // ActivarTiraDoble, and a single-sheet plan returned without the fit checks.
            if (!varias && enDosMitades)
            {
                avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Aviso, "NImp_Compat_CabenDos",
                    [diseno.Nombre, papel.Nombre], ArregloDeImpresion.ActivarTiraDoble));

                return new PlanDeImpresion(HojaDeImpresion.Sencilla, diseno, papel, avisos);
            }

            // Several per sheet is on but the paper differs from the design: an informational note
            // naming mitad as the size that would take two.
            if (varias && !diseno.Coincide(papel))
                avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Informacion, "NImp_Compat_DosSoloEn",
                    [diseno.Nombre, mitad.Nombre], ArregloDeImpresion.Ninguno));
        }

        // Adds at most one of: an error when the design does not fit, a warning when it fits with
        // room to spare, or the "correct" notice only when every earlier notice is informational,
        // so that notice never sits beside a warning or error.
        if (!diseno.CabeEn(papel))
        {
            // The WCM paper fix is offered only for DnpWcm printers and for the four design names
            // EsFormatoDelWcm accepts.
            var deAqui = seVeInline && EsFormatoDelWcm(diseno) ? ArregloDeImpresion.ElegirPapelDelWcm : ArregloDeImpresion.Ninguno;
            avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Error, "NImp_Compat_NoCabe",
                [diseno.Nombre, papel.Nombre], deAqui));
        }
        else if (!diseno.Coincide(papel))
        {
            avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Aviso, "NImp_Compat_Sobra",
                [diseno.Nombre, papel.Nombre], ArregloDeImpresion.Ninguno));
        }
        else if (avisos.All(a => a.Gravedad == GravedadDelAviso.Informacion))
        {
            avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Informacion, "NImp_Compat_Correcto",
                [diseno.Nombre, papel.Nombre], ArregloDeImpresion.Ninguno));
        }

        return new PlanDeImpresion(hoja, diseno, papel, avisos);
    }

    /// <summary>
    /// Decides how many 2x6 strips go on the sheet and records why. Strip paper prints one strip;
    /// paper too small for a strip is an error; two or more fitting with several per sheet on gives
    /// that many plus the cut warning; otherwise one strip, with an error offering ActivarTiraDoble
    /// if two or more would fit, or an informational centred notice if only one does.
    /// </summary>
    private static HojaDeImpresion PlanDeTira(List<AvisoDeImpresion> avisos, MedidaDePapel papel, bool variasMarcadas, Impresora impresora)
    {
        if (papel.EsTira)
        {
            avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Informacion, "NImp_Compat_TiraEnTira",
                ["2x6"], ArregloDeImpresion.Ninguno));
            return HojaDeImpresion.Sencilla;
        }

        var cuantas = TirasQueCaben(papel);

        if (cuantas == 0)
        {
            avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Error, "NImp_Compat_NoCabe",
                ["2x6", papel.Nombre], ArregloDeImpresion.Ninguno));
            return HojaDeImpresion.Sencilla;
        }

        if (variasMarcadas && cuantas >= 2)
        {
            avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Informacion, "NImp_Compat_TirasPorHoja",
                [cuantas.ToString(CultureInfo.InvariantCulture), papel.Nombre, "2x6"], ArregloDeImpresion.Ninguno));

            AvisarDelCorte(avisos, impresora);
            return new HojaDeImpresion(cuantas, papel, 2);
        }

        avisos.Add(cuantas >= 2
            ? new AvisoDeImpresion(GravedadDelAviso.Error, ClaveTiraSolaEnPapelGrande,
                [papel.Nombre, cuantas.ToString(CultureInfo.InvariantCulture)], ArregloDeImpresion.ActivarTiraDoble)
            : new AvisoDeImpresion(GravedadDelAviso.Informacion, "NImp_Compat_UnaTiraCentrada",
                [papel.Nombre], ArregloDeImpresion.Ninguno));

        return new HojaDeImpresion(1, papel, 2);
    }

    /// <summary>
    /// Counts strips side by side across the paper's short edge, with 0.2 in of slack; e.g. with
    /// papel.Corto 3.9 and tira.Corto 2, (3.9 + 0.2) / 2 = 2.05 floors to 2. Gives 0 when one strip
    /// does not fit and at least 1 otherwise.
    /// </summary>
    public static int TirasQueCaben(MedidaDePapel papel)
    {
        var tira = new MedidaDePapel(2, 6);

        if (!tira.CabeEn(papel))
            return 0;

        return Math.Max(1, (int)Math.Floor((papel.Corto + 0.2) / tira.Corto));
    }

    /// <summary>
    /// Picks from the paper names the WCM settings list, dropping those Parsear returns null for.
    /// Preference: a paper that Coincide with the design, then for strips a 4x6 paper, then the
    /// smallest-area paper the design fits on, and last the first listed paper even if the design
    /// does not fit. Null only when no name parses.
    /// </summary>
    public static MedidaDePapel? ElegirPapelDelWcm(MedidaDePapel diseno, AjustesDnpWcm wcm)
    {
        var papeles = wcm.Papeles().Select(MedidaDePapel.Parsear).OfType<MedidaDePapel>().ToList();
        if (papeles.Count == 0)
            return null;

        var exacto = papeles.FirstOrDefault(p => p.Coincide(diseno));
        if (exacto is not null)
            return exacto;

        if (diseno.EsTira)
        {
            var cuadrado = papeles.FirstOrDefault(p => p.Coincide(new MedidaDePapel(4, 6)));
            if (cuadrado is not null)
                return cuadrado;
        }

        return papeles
            .Where(diseno.CabeEn)
            .OrderBy(p => p.Corto * p.Largo)
            .FirstOrDefault() ?? papeles[0];
    }

    /// <summary>
    /// Finds the listed paper whose short-to-long ratio is closest to the image's, within 0.03;
    /// e.g. 1200x1800 px gives 0.667, which a paper parsed as 4 by 6 matches, while 5 by 7 (0.714)
    /// is too far off. Null for non-positive sizes or no close paper; ties keep the earlier listed
    /// name because OrderBy is stable.
    /// </summary>
    public static string? PapelParaElFichero(AjustesDnpWcm wcm, int anchoPx, int altoPx)
    {
        if (anchoPx <= 0 || altoPx <= 0)
            return null;

        var proporcion = (double)Math.Min(anchoPx, altoPx) / Math.Max(anchoPx, altoPx);

        return wcm.Papeles()
            .Select(nombre => (Nombre: nombre, Medida: MedidaDePapel.Parsear(nombre)))
            .Where(p => p.Medida is not null)
            .Select(p => (p.Nombre, Diferencia: Math.Abs(p.Medida!.Corto / p.Medida.Largo - proporcion)))
            .Where(p => p.Diferencia <= 0.03)
            .OrderBy(p => p.Diferencia)
            .Select(p => p.Nombre)
            .FirstOrDefault();
    }

    /// <summary>
    /// Keys of the model table, visible within the assembly.
    /// </summary>
    internal static IReadOnlyCollection<string> ModelosConocidos => TamanosDelModelo.Keys;

    /// <summary>
    /// Matches a printer to a table key using only upper-cased letters and digits, taking the
    /// DnpWcm model for that type and the printer name otherwise. Longer keys are tried first, so
    /// "DS-RX1HS" (DSRX1HS) beats "DS-RX1" (DSRX1) for a name containing both. Null for an empty
    /// name or no match.
    /// </summary>
    public static string? ModeloDe(Impresora impresora)
    {
        var nombre = Compacto(impresora.Tipo == TipoDeImpresora.DnpWcm ? impresora.DnpWcm.Modelo : impresora.Nombre);
        if (nombre.Length == 0)
            return null;

        return TamanosDelModelo.Keys
            .OrderByDescending(k => Compacto(k).Length)
            .FirstOrDefault(k => nombre.Contains(Compacto(k), StringComparison.Ordinal));
    }

    /// <summary>
    /// Upper-cases the text and keeps only letters and digits, with null giving an empty string;
    /// e.g. "cp-m1" becomes "CPM1".
    /// </summary>
    private static string Compacto(string? texto) =>
        new((texto ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Paper names each model accepts; keys are looked up ignoring case, and AvisarDelModelo
    /// compares papel.Nombre to these strings ignoring case, so an entry counts only if it is
    /// spelled the way MedidaDePapel names paper.
    /// </summary>
    private static readonly Dictionary<string, string[]> TamanosDelModelo = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DS620"]    = ["2x6", "3.5x5", "4x6", "5x5", "5x7", "6x6", "6x8", "6x9"],
        ["DS820"]    = ["4x8", "6x8", "8x8", "8x10", "8x12"],
        ["QW410"]    = ["2x6", "3x4", "4x4", "4x6", "4.5x8"],
        ["DS-RX1HS"] = ["2x6", "3.5x5", "4x6", "5x7", "6x6", "6x8"],
        ["DS-RX1"]   = ["2x6", "3.5x5", "4x6", "5x7", "6x6", "6x8"],
        ["DS40"]     = ["2x6", "3.5x5", "4x6", "5x7", "6x6", "6x8", "6x9"],
        ["DS80"]     = ["4x8", "6x8", "8x8", "8x10", "8x12"],
        ["CP70D"]    = ["2x6", "3.5x5", "4x6", "5x7", "6x8", "6x9"],
        ["CPD80"]    = ["5x7", "6x8", "8x10", "8x12"],
        ["CP-M1"]    = ["2x6", "3.5x5", "4x6", "5x7", "6x6", "6x8", "6x9"],
        ["CP-W5000"] = ["5x7", "6x8", "8x10", "8x12"],
        ["P520L"]    = ["2x6", "3.5x5", "4x6", "5x5", "5x7", "6x6", "6x8"],
        ["P525L"]    = ["2x6", "3.5x5", "4x6", "5x5", "5x7", "6x6", "6x8"],
        ["P720L"]    = ["2x6", "4x6", "5x7", "6x8", "6x9"],
        ["P750L"]    = ["2x6", "4x6", "5x7", "6x8", "6x9"],
        ["P910L"]    = ["6x8", "8x10", "8x12"],
        ["KODAK 605"]  = ["2x6", "4x6", "5x7", "6x6", "6x8"],
        ["KODAK 6900"] = ["2x6", "4x6", "5x7", "6x6", "6x8"],
        ["KODAK 6950"] = ["2x6", "4x6", "5x7", "6x6", "6x8"],
        ["KODAK 8810"] = ["4x8", "6x8", "8x10", "8x12"],
    };

    /// <summary>
    /// Adds an error listing the model's accepted sizes when the paper's name is not among them;
    /// adds nothing when the model is null or not a key.
    /// </summary>
    private static void AvisarDelModelo(List<AvisoDeImpresion> avisos, string? modelo, MedidaDePapel papel)
    {
        if (modelo is null || !TamanosDelModelo.TryGetValue(modelo, out var cabe))
            return;

        if (cabe.Contains(papel.Nombre, StringComparer.OrdinalIgnoreCase))
            return;

        avisos.Add(new AvisoDeImpresion(GravedadDelAviso.Error, ClaveModeloSinEsePapel,
            [modelo, papel.Nombre, string.Join(", ", cabe)], ArregloDeImpresion.Ninguno));
    }

    /// <summary>
    /// Adds the CorteDeDosPulgadas warning only for DnpWcm printers or printers without saved
    /// driver settings.
    /// </summary>
    private static void AvisarDelCorte(List<AvisoDeImpresion> avisos, Impresora impresora)
    {
        var seVeInline = impresora.Tipo == TipoDeImpresora.DnpWcm;

        if (seVeInline || string.IsNullOrEmpty(impresora.AjustesDelDriver))
            avisos.Add(CorteDeDosPulgadas(seVeInline));
    }

    /// <summary>
    /// Chooses the WCM or the driver wording of the cut warning.
    /// </summary>
    private static AvisoDeImpresion CorteDeDosPulgadas(bool esWcm) =>
        new(GravedadDelAviso.Aviso, esWcm ? "NImp_Compat_CorteWcm" : "NImp_Compat_CorteDriver",
            [], ArregloDeImpresion.Ninguno);

    /// <summary>
    /// The four design names for which a NoCabe error offers the ElegirPapelDelWcm fix.
    /// </summary>
    private static bool EsFormatoDelWcm(MedidaDePapel diseno) =>
        diseno.Nombre is "4x6" or "4.5x8" or "5x7" or "6x8";
}
