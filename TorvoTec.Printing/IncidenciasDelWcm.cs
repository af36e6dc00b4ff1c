using TorvoTec.Core.Idiomas;

namespace TorvoTec.Printing;

/// <summary>Las incidencias del WCM («No printer», «Scrap full», «Jam»…) traducidas a un texto para la pantalla.
/// Las que no se reconocen se muestran tal cual llegan.</summary>
public static class IncidenciasDelWcm
{
    /// <summary>La descripción para la pantalla: el texto traducido de la incidencia reconocida o, si no se reconoce, la
    /// misma cadena que mandó el WCM.</summary>
    public static string Describir(string incidencia)
    {
        // Only matching uses this trimmed, lower-cased copy; an unrecognised incidence is returned
        // as originally received.
        string texto = incidencia.Trim().ToLowerInvariant();
        bool vacia = Tiene("out") || Tiene("end") || Tiene("empty");
        // The first matching rule wins, so "cover jam" is reported as the cover. Ribbon and paper
        // only count when paired with out, end or empty. SinImpresora is compared exactly against
        // the untrimmed input.
        string? clave = incidencia == InterpreteDelHubWcm.SinImpresora || Tiene("offline") ? "Nuc_Wcm_SinConexion"
            : Tiene("cover") || Tiene("door") ? "Nuc_Wcm_Tapa"
            : Tiene("scrap") ? "Nuc_Wcm_Recortes"
            : Tiene("jam") ? "Nuc_Wcm_Atasco"
            : Tiene("ribbon") && vacia ? "Nuc_Wcm_SinCinta"
            : Tiene("paper") && vacia ? "Nuc_Wcm_SinPapel"
            : null;
        return clave is not null ? TextosDelNucleo.T(clave) : incidencia;

        bool Tiene(string parte) => texto.Contains(parte, StringComparison.Ordinal);
    }
}
