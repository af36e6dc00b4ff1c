using System;

namespace TorvoTec.Cuenta;

/// <summary>
/// Resultado de la política de acceso: ¿esta cuenta tiene Pro ahora?
/// Indica el plan, hasta cuándo es válido, cuándo se verificó por última vez
/// y, si no es Pro, el motivo.
/// </summary>
public sealed record AccesoDelPlan(
    bool EsPro,
    PlanDeCuenta Plan,
    DateTimeOffset? ValidoHasta,
    DateTimeOffset? VerificadoEl,
    string? MotivoSiNoEsPro);
