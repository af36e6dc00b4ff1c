namespace TorvoTec.Core.Modelo;

/// <summary>How an image is fitted into its frame.</summary>
public enum AjusteDeImagen
{
    /// <summary>
    /// Members take the values 0, 1 and 2 in declaration order, so reordering them changes those
    /// values.
    /// </summary>
    Rellenar,
    Estirar,
    Ajustar,
}
