using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TorvoTec.Cuenta.Subscriptions;

/// <summary>
/// Identifica la medición de novedades de esta máquina: es un contador local elegido a propósito,
/// no un identificador personal ni de hardware concreto, así que no trae nombre, número de serie ni
/// dirección, y se calcula al vuelo en lugar de guardarse. Sale de un valor propio del sistema que
/// sobrevive a cerrar y abrir la app: si él falta, cae al nombre de la máquina, siempre presente.
/// El valor se calcula una sola vez por proceso: todos los conteos usan el mismo.
/// </summary>
internal static class ContadorPorEquipo
{
    private static readonly Lazy<Guid> Equipo = new(CalcularElIdDelEquipo);

    public static Guid IdDelEquipo => Equipo.Value;

    /// <summary>
    /// El titular es siempre el equipo. La cuenta de la sesión, si la hay, va primero entre los
    /// anteriores y además recibe cada conteo. Los <paramref name="idsAnteriores"/> son otros
    /// contadores del mismo equipo: el recuento no se pierde al cambiar de modo.
    /// </summary>
    public static UsageOwner Propietario(Guid idDelEquipo, Guid? cuenta, IReadOnlyList<Guid> idsAnteriores)
    {
        // The session account goes ahead of the earlier counters. Without an account, the list is
        // just the given ids in their order.
        IReadOnlyList<Guid> anteriores = cuenta is { } c ? [c, .. idsAnteriores] : [.. idsAnteriores];
        return new UsageOwner(idDelEquipo, anteriores, cuenta);
    }

    private static Guid CalcularElIdDelEquipo()
    {
        // The id comes from MachineGuid, which survives closing and reopening the app. Off
        // Windows, or when the registry read fails, the machine name is used instead.
        string procedencia = LeerMachineGuid() ?? Environment.MachineName;
        // The fixed prefix and the hash keep the raw source value out of the id. The first 16 of
        // the 32 SHA-256 bytes fill the Guid.
        byte[] huella = SHA256.HashData(Encoding.UTF8.GetBytes("torvotec-equipo:" + procedencia));
        return new Guid(huella.AsSpan(0, 16));
    }

    private static string? LeerMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Registry64 reads the 64-bit view even when the process is 32-bit.
            using var sistema = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                           .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return sistema?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                   or UnauthorizedAccessException
                                   or IOException)
        {
            // Null sends the caller to the machine-name fallback.
            return null;
        }
    }
}
