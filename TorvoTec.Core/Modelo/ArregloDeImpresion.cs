namespace TorvoTec.Core.Modelo;

public enum ArregloDeImpresion
{
    /// <summary>Sin modificar: la imagen se imprime como sale de la cámara.</summary>
    Ninguno,
    /// <summary>
    /// Tira doble: duplica el diseño de tu plantilla en mitades espejadas del mismo
    /// papel (transformación geométrica desde el arte final compuesto — nunca la
    /// foto cruda). Disponible sólo con tira digital (Windows). Es un arreglo de
    /// armado, independiente de PhotoStrip: ambos pueden estar activos (la tira
    /// doble de copias PhotoStrip).
    /// </summary>
    ActivarTiraDoble,
    /// <summary>
    /// Rota el papel del WCM 5x7 (proporción 1.400) para que coincida con una
    /// plantilla multifoto 7x5 (1.400): un 7x5 se imprime entero en lugar de
    /// orillarse a 6x8. Sólo se usa automáticamente para las copias extra sobre
    /// papel oficial, cuando el diseño es multifoto — no es un control del
    /// facilitador.
    /// </summary>
    PapelDelWcmAlDelDiseno,
    /// <summary>El papel del diseño pasa a ser el que se le pide al WCM: lo elige el facilitador.</summary>
    ElegirPapelDelWcm
}
