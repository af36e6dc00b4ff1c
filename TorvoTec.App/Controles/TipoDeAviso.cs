namespace TorvoTec.App.Controles;

/// <summary>Qué tipo de aviso es.</summary>
public enum TipoDeAviso { Informacion, Exito, Aviso, Error }
