namespace TorvoTec.App.Controles;

/// <summary>Qué lleva el QR.</summary>
public enum TipoDeQr { Sesion, Galeria, Mando, Wifi, Prueba }
