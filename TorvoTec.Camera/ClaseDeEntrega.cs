namespace TorvoTec.Camera;

/// <summary>
/// Qué es una foto que acaba de llegar de la cámara, según la ruta que traía.
/// </summary>
public enum ClaseDeEntrega
{
    /// <summary>La foto de este mismo disparo.</summary>
    AEsteDisparo,

    /// <summary>De un disparo que llega a destiempo.</summary>
    ADestiempo,

    /// <summary>La de una foto de prueba.</summary>
    Prueba,

    /// <summary>De un disparo que ya nadie espera.</summary>
    Huerfana
}
