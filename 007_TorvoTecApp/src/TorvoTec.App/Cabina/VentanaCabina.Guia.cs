namespace TorvoTec.App.Controles;

/// <summary>Qué lleva el QR.</summary>
public enum TipoDeQr { Sesion, Galeria, Mando, Wifi, Prueba }

/// <summary>Qué tipo de aviso es.</summary>
public enum TipoDeAviso { Informacion, Exito, Aviso, Error }

/// <summary>cómo está la imagen de la cámara.</summary>
public enum EstadoDeVista { Apagada, Arrancando, EnVivo }
