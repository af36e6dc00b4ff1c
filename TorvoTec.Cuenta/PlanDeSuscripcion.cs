namespace TorvoTec.Cuenta;

/// <summary>
/// La suscripción como la ofrece la tienda: el <see cref="Id"/> de la
/// suscripción, el <see cref="PaqueteId"/> de su paquete, el nombre y el
/// precio que se muestran, si es la opción propuesta por defecto, si es
/// anual y su <see cref="Moneda"/> ISO-4217.
/// </summary>
public sealed record PlanDeSuscripcion(
    string Id,
    string PaqueteId,
    string Nombre,
    string Precio,
    bool PorDefecto,
    bool EsAnual,
    string Moneda);
