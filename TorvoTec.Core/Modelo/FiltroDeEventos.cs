namespace TorvoTec.Core.Modelo;

/// <summary>
/// Filters on the saved-event list: by date (upcoming, past) and by
/// whether the event holds any photos yet (with or without photos).
/// </summary>
public enum FiltroDeEventos
{
    Todos,
    Proximos,
    Pasados,
    ConFotos,
    SinFotos
}
