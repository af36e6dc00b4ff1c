namespace TorvoTec.Core.Modelo;

/// <summary>Lo que se le manda a la cámara de la orden del flash, y cuándo destella la pantalla.</summary>
public static class ReglasDelFlash
{
    /// <summary>Sin cámara conectada o sin flash controlable, <see langword="null"/>.</summary>
    public static bool? OrdenParaLaCamara(bool pedido, bool camaraConectada, bool flashControlable) =>
        camaraConectada && flashControlable ? pedido : null;

    /// <summary>
    /// Only Foto and Boomerang can flash the screen; every other mode returns false whatever the
    /// settings.
    /// </summary>
    public static bool DebeDestellarLaPantalla(ModoCaptura modo, bool destelloDeFotos, bool destelloDeBoomerang) =>
        modo switch
        {
            ModoCaptura.Foto => destelloDeFotos,
            ModoCaptura.Boomerang => destelloDeBoomerang,
            _ => false,
        };
}
