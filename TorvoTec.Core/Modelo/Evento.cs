using TorvoTec.Core.Idiomas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

public sealed class Evento
{
    public required string Id { get; set; }
    public required string Nombre { get; set; }
    public DateTimeOffset FechaDeCreacion { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset FechaDeModificacion { get; set; } = DateTimeOffset.Now;
    public ConfiguracionCaptura Captura { get; set; } = new();
    public ConfiguracionCamara Camara { get; set; } = new();
    public string? Equipo { get; set; }
    public string? Cuenta { get; set; }
    public DateOnly? Fecha { get; set; }
    public TimeOnly? Hora { get; set; }
    public string? Descripcion { get; set; }
    public CategoriaDeEvento? Categoria { get; set; }
    /// <summary>El nombre que se escribe cuando la categoría es «Otro».</summary>
    public string? CategoriaPersonalizada { get; set; }
    public string? Miniatura { get; set; }
    public Efectos Efectos { get; set; } = new();
    public ConfiguracionCompartir Compartir { get; set; } = new();
    public ConfiguracionImpresion Impresion { get; set; } = new();
    public Pantallas Pantallas { get; set; } = new();

    /// <summary>
    ///     Textos con los que se ve la cabina. Son datos del evento y no de la aplicación.
    /// </summary>
    public TextosDeLaCabina Textos { get; set; } = new();
    public string? CarpetaDeDatos { get; set; }
    /// <summary>
    /// La plantilla del evento, con la que se monta cada foto.
    /// </summary>
    public string? PlantillaActiva { get; set; }
    /// <summary>
    /// This is worked out from Captura every time it is read and is not saved with the event.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ModoCaptura> ModosActivos => Captura.ModosActivos().ToList();

    /// <summary>
    /// El id del evento en la nube, o vacío si todavía no lo tiene.
    /// </summary>
    public long? CloudEventId { get; set; }

    public Evento Duplicar(string nuevoNombre, string nuevoId)
    {
        // The copy starts as a full clone. Everything that ties it to the original is reset below.
        var copia = JsonTorvoTec.Clonar(this)!;
        copia.Id = nuevoId;
        copia.Nombre = nuevoNombre;
        copia.FechaDeCreacion = DateTimeOffset.Now;
        copia.FechaDeModificacion = DateTimeOffset.Now;
        // The copy does not take over the original's data folder or its cloud id.
        copia.CarpetaDeDatos = null;
        copia.CloudEventId = null;
        // Custom AI styles are not carried into the copy, neither the event's own style nor those
        // offered to guests.
        if (copia.Efectos.AiEffect.CustomStyleId is not null)
        {
            copia.Efectos.AiEffect.ClearStyle();
        }
        copia.Efectos.AiEffect.GuestStyles.RemoveAll(c => c.CustomStyleId is not null);
        return copia;
    }

    public List<string> Plantillas { get; set; } = [];
}
