namespace TorvoTec.App.Controles;

/// <summary>cómo está la imagen de la cámara.</summary>
public enum EstadoDeVista { Apagada, Arrancando, EnVivo }
