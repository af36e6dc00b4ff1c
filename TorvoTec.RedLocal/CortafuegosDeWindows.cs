/*
 * Reads the Windows firewall state through the HNetCfg.FwPolicy2 COM object, using late binding.
 * Consultar takes its set of profiles from one of two sources: the network category of the given
 * adapter, which PerfilDelAdaptador reads through WMI, or else the current profile types. From
 * that set it reports whether the firewall is on for one chosen profile, whether that set includes
 * the public profile, and whether some inbound allow rule matches the program or port.
 * ContienePuerto checks a rule's port list. The listed COM, binding and WMI failures give
 * EstadoDelCortafuegos.Desconocido or null instead of an exception.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace TorvoTec.RedLocal;

/// <summary>
/// Consulta el cortafuegos de Windows: si está activo en el perfil de red en
/// uso y si alguna regla de entrada habilitada permite el programa o el puerto.
/// Si se indica el adaptador, se usa la categoría de red de ese adaptador en
/// lugar de los perfiles activos del PC.
/// </summary>
public static class CortafuegosDeWindows
{
    /// <summary>
    /// Bit flags tested against CurrentProfileTypes and against each rule's Profiles mask.
    /// </summary>
    private const int PerfilPrivado = 0x2;
    private const int PerfilPublico = 0x4;
    private const int SentidoDeEntrada = 1;
    private const int AccionPermitir = 1;
    private const int PerfilDeDominio = 1; // DomainAuthenticated

    public static EstadoDelCortafuegos Consultar(
        int puerto,
        string rutaDelPrograma,
        string? adaptador = null)
    {
        try
        {
            var tipo = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (tipo is null)
            {
                return EstadoDelCortafuegos.Desconocido;
            }

            dynamic politica = Activator.CreateInstance(tipo)!;
            int perfiles = politica.CurrentProfileTypes;
            // A known adapter category replaces the machine's profiles entirely, so only that one
            // profile bit is used from here on.
            int? perfilDelAdaptador = PerfilDelAdaptador(adaptador);
            if (perfilDelAdaptador.HasValue)
            {
                perfiles = perfilDelAdaptador.Value;
            }

            // Público manda si hubiera varios perfiles activos.
            bool esPublico = (perfiles & PerfilPublico) != 0;
            // For example, perfiles 0x6 gives 0x4 and 0x2 gives 0x2. Any other value, such as 0x1
            // or 0, is passed through unchanged.
            int perfil = esPublico
                ? PerfilPublico
                : (perfiles & PerfilPrivado) != 0
                    ? PerfilPrivado
                    : perfiles;

            // Only the chosen single profile is checked for enablement, but rules below are
            // matched against the whole perfiles mask.
            bool activo = politica.FirewallEnabled[perfil];
            bool entradaActiva = false;
            foreach (var regla in politica.Rules)
            {
                // A rule counts only if it is enabled, inbound, allows traffic and shares at least
                // one profile bit with perfiles.
                if (!regla.Enabled ||
                    regla.Direction != SentidoDeEntrada ||
                    regla.Action != AccionPermitir ||
                    (regla.Profiles & perfiles) == 0)
                {
                    continue;
                }

                string programa = regla.ApplicationName ?? string.Empty;
                string puertos = regla.LocalPorts ?? string.Empty;
                // The program match is an exact, case-insensitive comparison of the full path
                // strings.
                bool coincide = !string.IsNullOrWhiteSpace(programa) &&
                    rutaDelPrograma is not null &&
                    string.Equals(
                        programa,
                        rutaDelPrograma,
                        StringComparison.OrdinalIgnoreCase);

                // The port list is only consulted for rules with no program. A rule naming another
                // program never matches by port.
                if (!coincide &&
                    !string.IsNullOrWhiteSpace(puertos) &&
                    string.IsNullOrWhiteSpace(programa) &&
                    ContienePuerto(puertos, puerto))
                {
                    coincide = true;
                }

                if (coincide)
                {
                    entradaActiva = true;
                    // One matching rule is enough, so the scan stops.
                    break;
                }
            }

            return new EstadoDelCortafuegos(
                activo,
                esPublico,
                entradaActiva);
        }
        catch (Exception error) when (
            error is COMException or
            InvalidCastException or
            Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or
            UnauthorizedAccessException or
            NotSupportedException or
            System.Reflection.TargetInvocationException
        )
        {
            // Any other exception type is not caught here and reaches the caller.
            return EstadoDelCortafuegos.Desconocido;
        }
    }

    /// <summary>
    /// Perfil del cortafuegos que corresponde a la categoría de red del
    /// adaptador indicado (MSFT_NetConnectionProfile.NetworkCategory), o null
    /// si no se indica adaptador, no se encuentra o no se puede consultar.
    /// </summary>
    internal static int? PerfilDelAdaptador(string? adaptador)
    {
        if (string.IsNullOrWhiteSpace(adaptador))
        {
            return null;
        }

        try
        {
            // Every connection profile is read, and the alias filter is applied here rather than
            // in the WQL query.
            using var red = new ManagementObjectSearcher(
                @"root\StandardCimv2",
                "SELECT InterfaceAlias, NetworkCategory FROM MSFT_NetConnectionProfile");
            foreach (var perfil in red.Get())
            {
                if (!string.Equals(
                    perfil["InterfaceAlias"] as string,
                    adaptador,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The first profile whose alias matches decides. An unrecognised category returns
                // null, so Consultar falls back to CurrentProfileTypes.
                return Convert.ToInt32(perfil["NetworkCategory"]) switch
                {
                    0 => PerfilPublico,   // Public
                    1 => PerfilPrivado,   // Private
                    2 => PerfilDeDominio, // DomainAuthenticated
                    _ => null,
                };
            }
        }
        catch (Exception error) when (
            error is ManagementException or
            COMException or
            UnauthorizedAccessException or
            InvalidCastException or
            FormatException
        )
        {
            // Sin permiso de consulta no aportar una categoría inventada.
        }

        return null;
    }

    /// <summary>
    /// Entries are comma-separated single ports or "start-end" ranges, both ends inclusive. For
    /// "80, 443-445" with 444, the segment "443-445" yields 443 and 445, so the result is true.
    /// Entries that do not parse as numbers, or that have more than one dash, are skipped.
    /// </summary>
    public static bool ContienePuerto(string puertos, int puerto)
    {
        foreach (var segmento in puertos.Split(
            ',',
            StringSplitOptions.TrimEntries |
                StringSplitOptions.RemoveEmptyEntries))
        {
            var rango = segmento.Split('-', StringSplitOptions.TrimEntries);
            if (rango.Length == 1 &&
                int.TryParse(rango[0], out int exacto) &&
                exacto == puerto)
            {
                return true;
            }

            if (rango.Length == 2 &&
                int.TryParse(rango[0], out int inicio) &&
                int.TryParse(rango[1], out int fin) &&
                puerto >= inicio &&
                puerto <= fin)
            {
                return true;
            }
        }

        return false;
    }
}
