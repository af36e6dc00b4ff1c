using System.IO;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;

namespace TorvoTec.Storage;

/// <summary>
/// Vista "Actividad": eventos con carpeta en disco y sus sesiones con las hojas impresas,
/// agrupadas por EVENTO.
/// </summary>
public static class HistorialDeActividad
{
    /// <summary>
    /// Eventos en disco con sus sesiones, MÁS los eventos que solo quedan en el registro.
    /// </summary>
    public static IReadOnlyList<(Evento Evento, IReadOnlyList<Sesion> Sesiones)> PorEvento(
        RegistroDeActividad registro, IEnumerable<Evento> eventosEnDisco, string cuenta)
    {
        var registradas = registro.Sesiones(cuenta);
        var porEvento = registradas.GroupBy(r => r.Sesion.IdEvento)
            .ToDictionary(g => g.Key, g => g.ToList());

        var resultado = new List<(Evento, IReadOnlyList<Sesion>)>();
        foreach (var evento in eventosEnDisco)
        {
            // Removing the event here leaves in porEvento only the events that no longer have a
            // folder on disk, which the second loop then adds.
            var delRegistro = porEvento.Remove(evento.Id, out var existentes)
                ? existentes.Select(r => r.Sesion).ToList()
                : [];
            resultado.Add((evento, Unir(delRegistro, SesionesEnDisco(evento))));
        }

        // Sesiones cuyo evento fue borrado del disco: se muestran igual, con el nombre registrado.
        foreach (var (eventoId, de) in porEvento)
        {
            // The group is never empty, so de[^1] exists; the name comes from the last registered
            // row. The rebuilt event carries only Id and Nombre.
            resultado.Add((new Evento { Id = eventoId, Nombre = de[^1].NombreDelEvento },
                [.. de.Select(r => r.Sesion)]));
        }
        return resultado;
    }

    /// <summary>Sesiones de un evento CONCRETO (registro + disco), para la vista del importador.</summary>
    public static IReadOnlyList<Sesion> DelEvento(RegistroDeActividad registro, Evento evento, string? cuenta)
    {
        // A null cuenta reads every account's sessions.
        var delRegistro = registro.Sesiones(cuenta).Where(r => r.Sesion.IdEvento == evento.Id)
            .Select(r => r.Sesion).ToList();
        return Unir(delRegistro, SesionesEnDisco(evento));
    }

    /// <summary>
    /// Las sesiones que están en la carpeta del evento (con sus hojas y datos del momento); vacío
    /// si el evento ya no tiene carpeta.
    /// </summary>
    private static IReadOnlyList<Sesion> SesionesEnDisco(Evento evento)
    {
        var carpeta = evento.CarpetaDeDatos;
        // With no folder, Unir returns only the sessions from the registry.
        if (carpeta is null || !Directory.Exists(carpeta))
        {
            return Array.Empty<Sesion>();
        }
        return new RepositorioDeSesiones(carpeta).Listar();
    }

    /// <summary>Registro primero; lo que SOLO está en disco, detrás.</summary>
    private static IReadOnlyList<Sesion> Unir(List<Sesion> delRegistro, IReadOnlyList<Sesion> enDisco)
    {
        // For a repeated Id the registry copy wins; the comparison is ordinal, so Ids that differ
        // only in case are both kept.
        var ids = delRegistro.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        return [.. delRegistro, .. enDisco.Where(s => !ids.Contains(s.Id))];
    }
}
