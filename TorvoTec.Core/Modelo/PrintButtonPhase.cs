/*
 * Declares three print-button phases; Idle is zero, so an unset value reads as Idle.
 */
namespace TorvoTec.Core.Modelo;

public enum PrintButtonPhase
{
    Idle,
    Sending,
    Printing
}
