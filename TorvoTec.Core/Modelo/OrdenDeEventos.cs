namespace TorvoTec.Core.Modelo;

/// <summary>
/// How the saved-event list should be ordered in the UI.
/// </summary>
public enum OrdenDeEventos
{
    /// <summary>
    /// FechaDelEvento is value 0 and so is the default ordering.
    /// </summary>
    FechaDelEvento,
    Recientes,
    Nombre
}
