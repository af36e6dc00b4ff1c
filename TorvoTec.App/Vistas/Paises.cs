/*
 * Describes each country's dialing prefix, flag image and localized name, and lists the countries
 * offered in a selector. IndicativoDePais holds an ISO code and a prefix. Its name comes from
 * NombresDePaises, which asks ICU's uloc_getDisplayCountry for the region's name in the current UI
 * culture and caches the answer per code and culture. IndicativosDePais keeps the fixed list, a
 * copy sorted by localized name, and a default entry looked up by ISO code.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace TorvoTec.App.Vistas;

/// <summary>
/// Prefijo telefónico internacional y bandera de un país, junto con su ISO 3166-1
/// alfa-2, que es la clave estable que se guarda en los ajustes.
/// </summary>
public sealed record IndicativoDePais(string Iso, string Prefijo)
{
    /// <summary>
    /// Computed on each access with the current UI culture, so changing the culture changes the
    /// text; repeated lookups are served from the cache in NombresDePaises.
    /// </summary>
    public string Nombre => NombresDePaises.En(Iso, CultureInfo.CurrentUICulture.Name);

    /// <summary>
    /// WPF pack URI into the application's resources; the code is lowercased, so "ES" resolves to
    /// es.png.
    /// </summary>
    public string Bandera => $"pack://application:,,,/Recursos/Banderas/{Iso.ToLowerInvariant()}.png";

    /// <summary>
    /// Name, a space, then the prefix, which is the text controls show when they display the item
    /// through ToString.
    /// </summary>
    public override string ToString() => $"{Nombre} {Prefijo}";

    /// <summary>Prefijo y número ya marcables; en Italia, San Marino y el Vaticano se conserva el cero inicial.</summary>
    public string Internacional(string digitos) =>
        Prefijo + ((Iso is "IT" or "SM" or "VA") ? digitos : digitos.TrimStart('0'));
}

/// <summary>Lista de países con su indicativo y orden del desplegable.</summary>
public static class IndicativosDePais
{
    /// <summary>
    /// Some prefixes are shared (US and CA with +1, MA and EH with +212, RU and KZ with +7), so
    /// only Iso identifies an entry. PorDefecto reads this field during static initialization,
    /// which works only because Lista is declared above it.
    /// </summary>
    public static readonly IReadOnlyList<IndicativoDePais> Lista = new IndicativoDePais[]
    {
        new("US", "+1"), new("CA", "+1"), new("EG", "+20"), new("SS", "+211"), new("MA", "+212"), new("EH", "+212"),
        new("DZ", "+213"), new("TN", "+216"), new("LY", "+218"), new("GM", "+220"), new("SN", "+221"), new("MR", "+222"),
        new("ML", "+223"), new("GN", "+224"), new("CI", "+225"), new("BF", "+226"), new("NE", "+227"), new("TG", "+228"),
        new("BJ", "+229"), new("MU", "+230"), new("LR", "+231"), new("SL", "+232"), new("GH", "+233"), new("NG", "+234"),
        new("TD", "+235"), new("CF", "+236"), new("CM", "+237"), new("CV", "+238"), new("ST", "+239"), new("GQ", "+240"),
        new("GA", "+241"), new("CG", "+242"), new("CD", "+243"), new("AO", "+244"), new("GW", "+245"), new("IO", "+246"),
        new("SC", "+248"), new("SD", "+249"), new("RW", "+250"), new("ET", "+251"), new("SO", "+252"), new("DJ", "+253"),
        new("KE", "+254"), new("TZ", "+255"), new("UG", "+256"), new("BI", "+257"), new("MZ", "+258"), new("ZM", "+260"),
        new("MG", "+261"), new("RE", "+262"), new("ZW", "+263"), new("NA", "+264"), new("MW", "+265"), new("LS", "+266"),
        new("BW", "+267"), new("SZ", "+268"), new("KM", "+269"), new("ZA", "+27"), new("SH", "+290"), new("ER", "+291"),
        new("AW", "+297"), new("FO", "+298"), new("GL", "+299"), new("GR", "+30"), new("NL", "+31"), new("BE", "+32"),
        new("FR", "+33"), new("ES", "+34"), new("GI", "+350"), new("PT", "+351"), new("LU", "+352"), new("IE", "+353"),
        new("IS", "+354"), new("AL", "+355"), new("MT", "+356"), new("CY", "+357"), new("FI", "+358"), new("BG", "+359"),
        new("HU", "+36"), new("LT", "+370"), new("LV", "+371"), new("EE", "+372"), new("MD", "+373"), new("AM", "+374"),
        new("BY", "+375"), new("AD", "+376"), new("MC", "+377"), new("SM", "+378"), new("VA", "+379"), new("UA", "+380"),
        new("RS", "+381"), new("ME", "+382"), new("XK", "+383"), new("HR", "+385"), new("SI", "+386"), new("BA", "+387"),
        new("MK", "+389"), new("IT", "+39"), new("RO", "+40"), new("CH", "+41"), new("CZ", "+420"), new("SK", "+421"),
        new("LI", "+423"), new("AT", "+43"), new("GB", "+44"), new("DK", "+45"), new("SE", "+46"), new("NO", "+47"),
        new("PL", "+48"), new("DE", "+49"), new("PE", "+51"), new("MX", "+52"), new("CU", "+53"), new("AR", "+54"),
        new("BR", "+55"), new("CL", "+56"), new("CO", "+57"), new("VE", "+58"), new("GP", "+590"), new("BO", "+591"),
        new("GY", "+592"), new("EC", "+593"), new("GF", "+594"), new("PY", "+595"), new("MQ", "+596"), new("SR", "+597"),
        new("UY", "+598"), new("CW", "+599"), new("MY", "+60"), new("AU", "+61"), new("ID", "+62"), new("PH", "+63"),
        new("NZ", "+64"), new("SG", "+65"), new("TH", "+66"), new("TL", "+670"), new("BN", "+673"), new("NR", "+674"),
        new("PG", "+675"), new("TO", "+676"), new("SB", "+677"), new("VU", "+678"), new("FJ", "+679"), new("PW", "+680"),
        new("WF", "+681"), new("CK", "+682"), new("NU", "+683"), new("WS", "+685"), new("KI", "+686"), new("NC", "+687"),
        new("TV", "+688"), new("PF", "+689"), new("TK", "+690"), new("FM", "+691"), new("MH", "+692"), new("JP", "+81"),
        new("KR", "+82"), new("VN", "+84"), new("KP", "+850"), new("HK", "+852"), new("MO", "+853"), new("KH", "+855"),
        new("LA", "+856"), new("CN", "+86"), new("BD", "+880"), new("TW", "+886"), new("TR", "+90"), new("IN", "+91"),
        new("PK", "+92"), new("AF", "+93"), new("LK", "+94"), new("MM", "+95"), new("MV", "+960"), new("LB", "+961"),
        new("JO", "+962"), new("SY", "+963"), new("IQ", "+964"), new("KW", "+965"), new("SA", "+966"), new("YE", "+967"),
        new("OM", "+968"), new("PS", "+970"), new("AE", "+971"), new("IL", "+972"), new("BH", "+973"), new("QA", "+974"),
        new("BT", "+975"), new("MN", "+976"), new("NP", "+977"), new("IR", "+98"), new("TJ", "+992"), new("TM", "+993"),
        new("AZ", "+994"), new("GE", "+995"), new("KG", "+996"), new("UZ", "+998"), new("RU", "+7"), new("KZ", "+7"),
    };

    /// <summary>Los mismos países en el desplegable, ordenados por su nombre ya localizado.</summary>
    public static IReadOnlyList<IndicativoDePais> PorNombre()
    {
        var lista = new List<IndicativoDePais>();
        // The comparison is culture-aware and ignores case, and OrderBy is stable, so entries
        // whose names compare equal keep their order from Lista.
        lista.AddRange(Lista.OrderBy(p => p.Nombre, StringComparer.Create(CultureInfo.CurrentUICulture, true)));
        // A new list is built on every call, so the order follows whichever culture is current at
        // that moment. The read-only wrapper keeps callers from changing it.
        return lista.AsReadOnly();
    }

    /// <summary>País por defecto: España.</summary>
    public static readonly IndicativoDePais PorDefecto = Lista.First(p => p.Iso == "ES");
}

/// <summary>
/// Nombres de los países en el idioma de la aplicación, tomados del ICU de Windows;
/// si no está disponible se usa el código ISO.
/// </summary>
internal static class NombresDePaises
{
    /// <summary>
    /// The key pairs the code with the culture name, so a culture switch creates new entries
    /// instead of reusing names in the old language.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Iso, string Idioma), string> Hechos = new();

    /// <summary>
    /// Under concurrent first calls GetOrAdd may run the factory more than once, but each run
    /// yields the same text.
    /// </summary>
    public static string En(string iso, string idioma) =>
        Hechos.GetOrAdd((iso, idioma), clave =>
        {
            try
            {
                // A name longer than 128 UTF-16 units makes ICU report a buffer overflow, which
                // ends in the ISO fallback below.
                var destino = new char[128];
                // ICU does nothing when handed a status that already holds an error, so the status
                // must start at zero.
                var estado = 0;
                // "und" is the undetermined language, which leaves only the region. For example,
                // code "FR" with culture "es-ES" sends "und_FR" and "es_ES", because ICU locale
                // IDs use underscores.
                var total = NombreDelPais($"und_{clave.Iso}", clave.Idioma.Replace('-', '_'), destino, destino.Length, ref estado);
                // ICU reports warnings as negative status values and errors as positive ones. Zero
                // or below with a positive length therefore counts as success, and Math.Min keeps
                // the copy inside the buffer.
                return estado <= 0 && total > 0 ? new string(destino, 0, Math.Min(total, destino.Length)) : clave.Iso;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                // Reached when the ICU library or its entry point cannot be loaded; the ISO code
                // is then cached like any other result.
                return clave.Iso;
            }
        });

    /// <summary>Localidad <c>und_ES</c> (código raíz + país): con el idioma de al lado da su nombre.</summary>
    [DllImport("icu.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "uloc_getDisplayCountry")]
    private static extern int NombreDelPais(
        [MarshalAs(UnmanagedType.LPStr)] string localidad,
        [MarshalAs(UnmanagedType.LPStr)] string idioma,
        [Out] char[] resultado,
        int capacidad,
        ref int estado);
}
