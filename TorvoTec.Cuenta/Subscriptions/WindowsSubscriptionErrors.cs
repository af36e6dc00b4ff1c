/*
 * Holds the shared Error values for Windows subscription checks: access errors for sign-in,
 * offline revalidation and malformed status replies, and plan errors for an unavailable or
 * malformed plan list. Each pairs a stable dotted code with a Spanish message for the user.
 */
using System.Text.Json;
using TorvoTec.Cuenta.Backend;
using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.Subscriptions;

internal static class WindowsSubscriptionAccessErrors
{
    public static readonly Error AuthenticationRequired = new(
        "WindowsSubscription.AuthenticationRequired",
        "Inicia sesión para comprobar tu plan.");

    public static readonly Error RevalidationRequired = new(
        "WindowsSubscription.RevalidationRequired",
        "Hace falta conexión a internet para comprobar tu suscripción.");

    public static readonly Error InvalidResponse = new(
        "WindowsSubscription.InvalidResponse",
        "La respuesta sobre la suscripción no es válida.");
}

internal static class WindowsSubscriptionPlanErrors
{
    public static readonly Error PlansUnavailable = new(
        "WindowsSubscription.PlansUnavailable",
        "Los planes de suscripción no están disponibles ahora mismo.");

    /// <summary>
    /// Uses its own code, unlike the access InvalidResponse, so the two malformed-reply cases stay
    /// distinguishable.
    /// </summary>
    public static readonly Error InvalidResponse = new(
        "WindowsSubscription.PlansInvalidResponse",
        "La respuesta con los planes de suscripción no es válida.");
}
