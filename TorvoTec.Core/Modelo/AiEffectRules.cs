/*
 * Moves an enabled AI effect into the capture settings as an AI photo mode, copying the photo
 * timings and camera flash setting, then turns the effect off.
 */
namespace TorvoTec.Core.Modelo;

public static class AiEffectRules
{
    public static void MoveSwitchToMode(Evento evento)
    {
        // A disabled effect is left as it is, so running this a second time after the move changes
        // nothing.
        if (!evento.Efectos.AiEffect.Enabled) return;

        var foto = evento.Captura.Foto;
        evento.Captura.AiPhoto = new AiPhotoMode
        {
            Enabled = true,
            FirstPhotoSeconds = foto.SegundosAntesPrimeraFoto,
            OtherPhotosSeconds = foto.SegundosAntesOtrasFotos,
            ReviewSeconds = foto.SegundosRevision,
            CameraFlash = foto.FlashDeCamara,
        };
        evento.Efectos.AiEffect.Enabled = false;
    }
}
