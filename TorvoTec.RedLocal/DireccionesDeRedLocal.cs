using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TorvoTec.RedLocal;

/// <summary>
/// Las direcciones del equipo por las que un móvil de la red local puede llegar al
/// servidor, y quién puede llamarlo.
/// </summary>
public static class DireccionesDeRedLocal
{
    /// <summary>
    /// Las IPv4 privadas de los adaptadores encendidos, con el nombre del adaptador,
    /// la red Wi-Fi (si se sabe) y la puerta de enlace.
    /// </summary>
    public static IReadOnlyList<CandidataDeDireccion> LeerDelSistema()
    {
        // Every failure path returns this list, so a caller gets an empty list rather than an
        // exception when the adapters cannot be read.
        var candidatas = new List<CandidataDeDireccion>();

        NetworkInterface[] adaptadores;
        try
        {
            adaptadores = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            return candidatas;
        }

        foreach (var adaptador in adaptadores)
        {
            // Only adapters that are up count; loopback and tunnel adapters are skipped because a
            // phone on the local network cannot reach them.
            if (adaptador.OperationalStatus != OperationalStatus.Up
                || adaptador.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            IPInterfaceProperties propiedades;
            try
            {
                propiedades = adaptador.GetIPProperties();
            }
            catch (NetworkInformationException)
            {
                // One adapter whose properties cannot be read is skipped without dropping the
                // rest.
                continue;
            }

            var puerta = propiedades.GatewayAddresses
                .Select(p => p.Address)
                .FirstOrDefault(p => p.AddressFamily == AddressFamily.InterNetwork && !p.Equals(IPAddress.Any));

            // El nombre de la red sólo lo da el Wi-Fi, y sólo en Windows (el Id es el GUID del adaptador).
            var red = adaptador.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                && Guid.TryParse(adaptador.Id, out var guid)
                    ? RedInalambrica.Ssid(guid)
                    : null;

            foreach (var unicast in propiedades.UnicastAddresses)
            {
                // Only private IPv4 is kept. An adapter with several such addresses adds one
                // candidate per address, all sharing the same network name and gateway.
                if (EsPrivada(unicast.Address))
                    candidatas.Add(new CandidataDeDireccion(unicast.Address, adaptador.Name, red, puerta));
            }
        }

        return candidatas;
    }

    /// <summary>
    /// Las direcciones en las que escuchar, sin repetir: primero las del Wi-Fi (por donde
    /// llegan los móviles), luego las que tienen puerta de enlace, luego el resto.
    /// </summary>
    public static IReadOnlyList<IPAddress> Elegir(IReadOnlyList<CandidataDeDireccion> candidatas)
        => candidatas
            .Where(c => EsPrivada(c.Direccion))
            .OrderBy(c => c.Red is null)
            .ThenBy(c => c.PuertaDeEnlace is null)
            .Select(c => c.Direccion)
            .Distinct()
            .ToArray();

    /// <summary>
    /// Las mismas direcciones con la preferida delante, si está entre ellas; si no, tal cual.
    /// </summary>
    public static IReadOnlyList<IPAddress> Preferir(IReadOnlyList<IPAddress> direcciones, string? preferida)
    {
        // A null or unparsable preference, or an address that is not in the list, returns the same
        // list instance unchanged.
        if (!IPAddress.TryParse(preferida, out var elegida) || !direcciones.Contains(elegida))
            return direcciones;

        // Only the order changes: the preferred address goes first and the others keep their
        // relative order. The server's base address is built from the first entry.
        return direcciones.Where(d => d.Equals(elegida)).Concat(direcciones.Where(d => !d.Equals(elegida))).ToArray();
    }

    /// <summary>
    /// Sólo se atiende al propio equipo y a la red local: bucle local, redes privadas y
    /// direcciones de enlace local.
    /// </summary>
    public static bool EsClientePermitido(IPAddress? cliente)
    {
        if (cliente is null) return false;
        // An IPv4-mapped IPv6 client (::ffff:a.b.c.d) is unwrapped first, so the IPv4 loopback and
        // private-range rules below also apply to it.
        if (cliente.IsIPv4MappedToIPv6) cliente = cliente.MapToIPv4();
        if (IPAddress.IsLoopback(cliente)) return true;

        // Any IPv6 address that is not link-local or unique-local is refused.
        if (cliente.AddressFamily == AddressFamily.InterNetworkV6)
            return cliente.IsIPv6LinkLocal || cliente.IsIPv6UniqueLocal;

        var b = cliente.GetAddressBytes();
        // 169.254/16 is accepted here as link-local, but EsPrivada leaves it out, so the server
        // never listens on it.
        return EsPrivada(cliente) || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>IPv4 de las redes privadas: 10/8, 172.16/12 y 192.168/16.</summary>
    private static bool EsPrivada(IPAddress direccion)
    {
        if (direccion.AddressFamily != AddressFamily.InterNetwork) return false;

        var b = direccion.GetAddressBytes();
        // Second byte 16–31 is the 172.16/12 block, e.g. 172.31.x.x passes and 172.32.x.x does
        // not.
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
    }
}
