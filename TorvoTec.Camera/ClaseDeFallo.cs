namespace TorvoTec.Camera;

/// <summary>
/// Qué clase de fallo tuvo la cámara al disparar.
/// </summary>
public enum ClaseDeFallo
{
    /// <summary>Cualquier otro fallo.</summary>
    Otro,

    /// <summary>La cámara estaba ocupada.</summary>
    Ocupada,

    /// <summary>La cámara no consiguió enfocar.</summary>
    NoEnfoca,

    /// <summary>El disparador no llegó a soltar.</summary>
    SoltarFallido
}
