/*
 * Settings for the AI photo capture mode: an on switch, the chosen template, countdown and review
 * seconds, camera flash and the guest template choice.
 */
namespace TorvoTec.Core.Modelo;

public sealed class AiPhotoMode
{
    public bool Enabled { get; set; } = false;
    public string? TemplateId { get; set; } = null;
    public int FirstPhotoSeconds { get; set; } = 3;
    public int OtherPhotosSeconds { get; set; } = 3;
    public int ReviewSeconds { get; set; } = 3;
    public bool CameraFlash { get; set; } = false;
    public GuestTemplatePick GuestTemplates { get; set; } = new GuestTemplatePick();
}
