/*
 * Declares three sticker quality levels, ordered Baja < Media < Alta by numeric value.
 */
namespace TorvoTec.Core.Modelo;

public enum CalidadSticker
{
    Baja,
    Media,
    Alta
}
