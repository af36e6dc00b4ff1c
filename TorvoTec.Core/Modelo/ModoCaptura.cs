/*
 * Declares seven capture modes; Foto is zero and therefore the default value.
 */
namespace TorvoTec.Core.Modelo;

public enum ModoCaptura
{
    Foto,
    Gif,
    Boomerang,
    Video,
    Sticker,
    Caricatura,
    AiPhoto
}
