using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TorvoTec.Printing;

/// <summary>Una impresora USB que Windows ve sin controlador instalado, con su marca y dónde descargar el controlador.</summary>
/// <param name="Marca">Marca reconocida ("DNP", "Mitsubishi", …), o el nombre de Windows si no se reconoce.</param>
/// <param name="Web">Página oficial de descargas del fabricante; solo se da de las reconocidas.</param>
public sealed record ImpresoraSinControlador(string Marca, string? Web);

/// <summary>Localiza las impresoras fotográficas USB sin controlador para que el programa pueda avisar de ellas.</summary>
public static class ImpresorasSinControlador
{
    /// <summary>El código de error de Windows de los dispositivos que no tienen controlador instalado.</summary>
    private const int SinControlador = 28;

    /// <summary>Fabricantes reconocidos: identificador USB (VID) y nombre que delatan la marca.
    /// La web es la página oficial de soporte/descargas de cada uno.</summary>
    private static readonly (string Marca, string Web, string[] Pistas)[] Marcas =
    [
        ("DNP",        "https://www.dnpphoto.com/downloads",                       ["DAI_NIPPON", "DNP", "VID_1452", "VID_1343"]),
        ("Mitsubishi", "https://www.mitsubishielectric.com/printer/dowmload-01/",  ["MITSUBISHI", "VID_06D3"]),
        ("HiTi",       "https://www.hiti.com/en/support",                          ["HITI", "VID_0D16"]),
        ("Kodak",      "https://business.kodakmoments.com/retailers/retailers-support-downloads", ["KODAK", "EASTMAN", "VID_040A"]),
        ("Canon",      "https://www.canon.com/support/",                           ["CANON", "VID_04A9"]),
    ];

    /// <summary>Las impresoras USB que el equipo ve sin controlador.</summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<ImpresoraSinControlador> Buscar()
    {
        List<ImpresoraSinControlador> encontradas = [];
        try
        {
            using ManagementObjectSearcher busqueda = new(
                $"SELECT DeviceID, Name, CompatibleID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = {SinControlador}");
            foreach (ManagementObject objeto in busqueda.Get().Cast<ManagementObject>())
                using (objeto)
                {
                    // The "as" casts turn missing or differently typed WMI values into null, which
                    // Reconocer accepts for all three arguments.
                    ImpresoraSinControlador? impresora = Reconocer(objeto["DeviceID"] as string, objeto["Name"] as string,
                        objeto["CompatibleID"] as string[]);
                    // Reconocer builds a new record for each device, and records compare by value.
                    // Two devices of the same recognised brand therefore give one entry, and
                    // unrecognised ones merge when their names match.
                    if (impresora is not null && !encontradas.Contains(impresora)) encontradas.Add(impresora);
                }
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Sin permiso o con el servicio de Windows parado: no hay aviso de marca, pero todo lo demás sigue.
            RegistroDeImpresoras.Anotar("No se pudo mirar si hay impresoras sin controlador: " + e.Message);
        }
        // After a WMI failure this holds whatever was found before the exception, possibly
        // nothing.
        return encontradas;
    }

    /// <summary>¿Es una impresora USB y de qué marca? USBPRINT y la clase 07 ya dicen «impresora» aunque el fabricante
    /// no se nombre.</summary>
    public static ImpresoraSinControlador? Reconocer(string? identificador, string? nombre, IEnumerable<string>? compatibles)
    {
        // The identifier is upper-cased once so the USBPRINT prefix and the capitalised hints can
        // be matched with ordinal comparison.
        string id = (identificador ?? string.Empty).ToUpperInvariant();
        bool esImpresora = id.StartsWith(@"USBPRINT\", StringComparison.Ordinal)
            || (compatibles ?? []).Any(c => c.Contains("CLASS_07", StringComparison.OrdinalIgnoreCase));
        if (!esImpresora) return null;

        // The identifier and the name are joined so a hint can match either. For example, a blank
        // identifier with the name "canon printer" still matches "CANON".
        string texto = id + " " + (nombre ?? string.Empty).ToUpperInvariant();
        // Brands are tried in array order and the first one with a matching hint wins, so a text
        // that holds hints of two brands is reported as the earlier one.
        foreach ((string marca, string web, string[] pistas) in Marcas)
            if (pistas.Any(p => texto.Contains(p, StringComparison.Ordinal))) return new(marca, web);
        // An unrecognised printer keeps the trimmed Windows name, or "USB" when the name is null
        // or blank, and carries no web.
        return new(string.IsNullOrWhiteSpace(nombre) ? "USB" : nombre.Trim(), null);
    }
}
