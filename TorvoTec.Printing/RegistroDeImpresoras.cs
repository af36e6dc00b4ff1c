namespace TorvoTec.Printing;

/// <summary>Por dónde informan las piezas de impresión de lo que ven. La biblioteca no sabe del programa que la usa: entrega
/// la frase y el programa elige el destino al arrancar.</summary>
public static class RegistroDeImpresoras
{
    /// <summary>A dónde van los avisos. Sin destino, los avisos se descartan.</summary>
    public static Action<string>? Destino { get; set; }

    /// <summary>Entrega un aviso al destino; un fallo del destino no afecta a la impresión.</summary>
    internal static void Anotar(string texto) { try { Destino?.Invoke(texto); } catch { } }
}
