using TorvoTec.Core.Modelo;

namespace TorvoTec.App.Cabina;

/// <summary>A dónde lleva el QR de la pantalla de compartir.</summary>
public static class ReglasDelQr
{
    /// <summary>Al enlace de la red local si la sesión tiene uno; si no, no hay QR.</summary>
    public static OrigenDelQr Elegir(bool hayEnlaceLocal) => hayEnlaceLocal ? OrigenDelQr.Local : OrigenDelQr.Ninguno;
}
