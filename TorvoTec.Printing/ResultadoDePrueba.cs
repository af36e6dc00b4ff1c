/*
 * Immutable record holding a test's outcome, optional reason, password-rejection flag and
 * fingerprint.
 */
namespace TorvoTec.Printing;

public sealed record ResultadoDePrueba(bool Correcto, string? Motivo,
    bool ContrasenaRechazada = false, string? Huella = null);
