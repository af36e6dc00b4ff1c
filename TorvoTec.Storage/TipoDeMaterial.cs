namespace TorvoTec.Storage;

/// <summary>Qué es cada fichero que la cabina entrega al exportador en tiempo real.</summary>
public enum TipoDeMaterial
{
    Impresion,
    Original,
    Individual,
    Gif,
    Video,

    // Los nombres con los que la cabina entrega cada material.
    Tira = Impresion,
    ParaElCliente = Original,
    Tratada = Individual,
    Animation = Gif,
}
