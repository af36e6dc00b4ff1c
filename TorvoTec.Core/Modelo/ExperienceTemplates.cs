using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>
///     La plantilla que lleva este evento y la que deja elegir a quien está enfrente de la cámara.
/// </summary>
public static class ExperienceTemplates
{
    /// <summary>
    ///     Las dos experiencias que trabajan con tiras: la foto y la foto con IA.
    /// </summary>
    public static bool HasStrip(ModoCaptura mode) => mode is ModoCaptura.Foto or ModoCaptura.AiPhoto;

    /// <summary>
    ///     La plantilla de una experiencia: la suya si la tiene, y si no la del evento.
    /// </summary>
    /// <remarks>
    ///     Solo la foto con IA puede tener la suya.
    /// </remarks>
    public static string? DefaultId(Evento evento, ModoCaptura mode, Func<string, Plantilla?> find)
    {
        if (mode == ModoCaptura.AiPhoto)
        {
            var own = evento.Captura.AiPhoto.TemplateId;
            if (own is not null && Usable(find(own)))
            {
                return own;
            }
        }
        return evento.PlantillaActiva;
    }

    /// <summary>Los datos con los que el invitado elige entre las suyas.</summary>
    public static GuestTemplatePick? GuestPick(ConfiguracionCaptura captura, ModoCaptura mode) => mode switch
    {
        ModoCaptura.Foto => captura.Foto.GuestTemplates,
        ModoCaptura.AiPhoto => captura.AiPhoto.GuestTemplates,
        _ => null
    };

    /// <summary>
    ///     Las plantillas que le ofrece a este invitado: la de la experiencia, delante del resto,
    ///     sin repetir ninguna, y como mucho cuatro.
    /// </summary>
    /// <remarks>
    ///     Vacía cuando no se le deja elegir.
    /// </remarks>
    public static IReadOnlyList<Plantilla> GuestChoices(
        Evento evento, ModoCaptura mode, Func<string, Plantilla?> find, Plantilla? own = null)
    {
        var pick = GuestPick(evento.Captura, mode);
        if (pick is null || !pick.Enabled)
        {
            return [];
        }
        var chosen = new List<Plantilla>();
        own ??= DefaultId(evento, mode, find) is { } id ? find(id) : null;
        foreach (var template in new[] { own }.Concat(pick.TemplateIds.Select(find)))
        {
            if (chosen.Count == GuestTemplatePick.Max)
            {
                break;
            }
            if (Usable(template) && !chosen.Any(p => p.Id == template!.Id))
            {
                chosen.Add(template!);
            }
        }
        return chosen;
    }

    /// <summary>Se le quita la preferencia de una plantilla que acaba de borrarse.</summary>
    public static void Forget(ConfiguracionCaptura captura, string templateId)
    {
        if (captura.AiPhoto.TemplateId == templateId)
        {
            captura.AiPhoto.TemplateId = null;
        }
        captura.Foto.GuestTemplates.TemplateIds.Remove(templateId);
        captura.AiPhoto.GuestTemplates.TemplateIds.Remove(templateId);
    }

    /// <summary>Si la plantilla existe y lleva alguna foto.</summary>
    public static bool Usable(Plantilla? template) => template is not null && template.NumeroDeFotos > 0;
}
