namespace TorvoTec.Core.Modelo;

/// <summary>
/// Los textos de fábrica de la cabina en cada idioma de la interfaz. Solo traen su propio texto los que
/// el invitado lee a través de los ayudantes de <see cref="TextosDeLaCabina"/>; el resto queda en español.
/// </summary>
public static class IdiomasDeLaCabina
{
    // Capturando, Tu foto/GIF/boomerang/vídeo/stickers/caricatura, Repetir fotos/GIF/boomerang/vídeo/stickers/caricatura,
    // enviando a la impresora, imprimiendo.
    private static readonly Dictionary<string, string[]> Traducciones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = ["Capturing...", "Your photo is ready!", "Your GIF is ready!", "Your boomerang is ready!", "Your video is ready!",
            "Your stickers are ready!", "Your caricature is ready!", "Retake photos", "Retake GIF", "Retake boomerang",
            "Retake video", "Retake stickers", "Retake caricature", "Sending to the printer…", "Printing!"],
        ["pt"] = ["A capturar...", "A tua foto está pronta!", "O teu GIF está pronto!", "O teu boomerang está pronto!",
            "O teu vídeo está pronto!", "Os teus stickers estão prontos!", "A tua caricatura está pronta!", "Repetir fotos",
            "Repetir GIF", "Repetir boomerang", "Repetir vídeo", "Repetir stickers", "Repetir caricatura",
            "A enviar para a impressora…", "A imprimir!"],
        ["it"] = ["Scatto in corso...", "La tua foto è pronta!", "La tua GIF è pronta!", "Il tuo boomerang è pronto!",
            "Il tuo video è pronto!", "I tuoi sticker sono pronti!", "La tua caricatura è pronta!", "Rifai le foto", "Rifai la GIF",
            "Rifai il boomerang", "Rifai il video", "Rifai gli sticker", "Rifai la caricatura", "Invio alla stampante…", "In stampa!"],
        ["de"] = ["Aufnahme läuft...", "Dein Foto ist fertig!", "Dein GIF ist fertig!", "Dein Boomerang ist fertig!",
            "Dein Video ist fertig!", "Deine Sticker sind fertig!", "Deine Karikatur ist fertig!", "Fotos wiederholen",
            "GIF wiederholen", "Boomerang wiederholen", "Video wiederholen", "Sticker wiederholen", "Karikatur wiederholen",
            "Wird an den Drucker gesendet…", "Wird gedruckt!"],
        ["fr"] = ["Capture en cours...", "Ta photo est prête !", "Ton GIF est prêt !", "Ton boomerang est prêt !",
            "Ta vidéo est prête !", "Tes stickers sont prêts !", "Ta caricature est prête !", "Refaire les photos", "Refaire le GIF",
            "Refaire le boomerang", "Refaire la vidéo", "Refaire les stickers", "Refaire la caricature",
            "Envoi à l’imprimante…", "Impression !"],
        ["pl"] = ["Robienie zdjęcia...", "Twoje zdjęcie jest gotowe!", "Twój GIF jest gotowy!", "Twój boomerang jest gotowy!",
            "Twój film jest gotowy!", "Twoje naklejki są gotowe!", "Twoja karykatura jest gotowa!", "Powtórz zdjęcia",
            "Powtórz GIF", "Powtórz boomerang", "Powtórz film", "Powtórz naklejki", "Powtórz karykaturę",
            "Wysyłanie do drukarki…", "Drukowanie!"],
        ["zh-Hans"] = ["正在拍摄...", "你的照片好了！", "你的 GIF 好了！", "你的回旋视频好了！", "你的视频好了！", "你的贴纸好了！",
            "你的漫画像好了！", "重拍照片", "重拍 GIF", "重拍回旋视频", "重拍视频", "重拍贴纸", "重画漫画像", "正在发送到打印机…", "正在打印！"],
        ["zh-Hant"] = ["正在拍攝...", "你的照片好了！", "你的 GIF 好了！", "你的回旋影片好了！", "你的影片好了！", "你的貼紙好了！",
            "你的漫畫像好了！", "重拍照片", "重拍 GIF", "重拍回旋影片", "重拍影片", "重拍貼紙", "重畫漫畫像", "正在傳送到印表機…", "正在列印！"],
    };

    /// <summary>Los textos de fábrica en ese idioma; en uno que no se trae, los de fábrica en español.</summary>
    public static TextosDeLaCabina Para(string idioma)
    {
        var textos = new TextosDeLaCabina { Idioma = idioma };
        if (!Traducciones.TryGetValue(idioma, out var t))
            return textos;
        textos.Capturando = t[0];
        (textos.TuFotoEstaLista, textos.TuGifEstaListo, textos.TuBoomerangEstaListo, textos.TuVideoEstaListo,
            textos.TuStickerEstaListo, textos.TuCaricaturaEstaLista) = (t[1], t[2], t[3], t[4], t[5], t[6]);
        (textos.RepetirFotos, textos.RepetirGif, textos.RepetirBoomerang, textos.RepetirVideo, textos.RepetirSticker,
            textos.RepetirCaricatura) = (t[7], t[8], t[9], t[10], t[11], t[12]);
        (textos.SendingToPrinter, textos.PrintStarted) = (t[13], t[14]);
        return textos;
    }

    /// <summary>Los textos del evento pasan al idioma de la interfaz: los que no se han cambiado se leen en él.</summary>
    public static void AlIdiomaDeLaInterfaz(TextosDeLaCabina textos, string idioma) => textos.Idioma = idioma;
}
