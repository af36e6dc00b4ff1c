/*
 * Groups the settings of each capture mode with session sounds and the event logo, and answers
 * which modes are active, which the esPro flag allows and whether camera flash applies.
 * ModosDisponibles filters ModosActivos through RequierePro, so Gif, Boomerang and Video appear
 * only when enabled and esPro is true.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

public sealed class ConfiguracionCaptura
{
    public ModoFoto Foto { get; set; } = new ModoFoto();
    public ModoGif Gif { get; set; } = new ModoGif();
    public ModoBoomerang Boomerang { get; set; } = new ModoBoomerang();
    public ModoVideo Video { get; set; } = new ModoVideo();
    public ModoSticker Sticker { get; set; } = new ModoSticker();
    public ModoCaricatura Caricatura { get; set; } = new ModoCaricatura();
    public AiPhotoMode AiPhoto { get; set; } = new AiPhotoMode();
    public SonidosDeSesion Sonidos { get; set; } = new SonidosDeSesion();

    public string? LogoDelEvento { get; set; }

    /// <summary>
    /// Not serialised; gives the logo path only when it is non-blank and the file exists at the
    /// moment of reading, so the result can change between reads with no setter call.
    /// </summary>
    [JsonIgnore]
    public string? LogoVigente =>
        string.IsNullOrWhiteSpace(LogoDelEvento) || !File.Exists(LogoDelEvento)
            ? null
            : LogoDelEvento;

    /// <summary>
    /// Yields enabled modes in a fixed order, with AiPhoto right after Foto; ModosDisponibles keeps
    /// that order.
    /// </summary>
    public IEnumerable<ModoCaptura> ModosActivos()
    {
        if (Foto.Habilitado) yield return ModoCaptura.Foto;
        if (AiPhoto.Enabled) yield return ModoCaptura.AiPhoto;
        if (Gif.Habilitado) yield return ModoCaptura.Gif;
        if (Boomerang.Habilitado) yield return ModoCaptura.Boomerang;
        if (Video.Habilitado) yield return ModoCaptura.Video;
        if (Sticker.Habilitado) yield return ModoCaptura.Sticker;
        if (Caricatura.Habilitado) yield return ModoCaptura.Caricatura;
    }

    public static bool RequierePro(ModoCaptura modo) => modo is
        ModoCaptura.Gif or
        ModoCaptura.Boomerang or
        ModoCaptura.Video;

    public IReadOnlyList<ModoCaptura> ModosDisponibles(bool esPro)
    {
        var disponibles = new List<ModoCaptura>();

        foreach (var modo in ModosActivos())
        {
            if (esPro || !RequierePro(modo))
            {
                disponibles.Add(modo);
            }
        }

        return disponibles.AsReadOnly();
    }

    /// <summary>
    /// A GIF is made only when esPro is true and either GIF mode is on or photo mode asks for an
    /// extra GIF.
    /// </summary>
    public bool DebeCrearGif(bool esPro)
    {
        return esPro && (Gif.Habilitado || Foto.TambienCrearGif);
    }

    /// <summary>
    /// Boomerang, Video and any other mode give false, as their settings here carry no camera flash
    /// option.
    /// </summary>
    public bool PideFlashDeCamara(ModoCaptura modo) => modo switch
    {
        ModoCaptura.Foto        => Foto.FlashDeCamara,
        ModoCaptura.Gif         => Gif.FlashDeCamara,
        ModoCaptura.Sticker     => Sticker.FlashDeCamara,
        ModoCaptura.Caricatura  => Caricatura.FlashDeCamara,
        ModoCaptura.AiPhoto     => AiPhoto.CameraFlash,
        _                       => false,
    };
}
