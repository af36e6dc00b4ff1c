using System;
using System.Text;

namespace TorvoTec.Core.Modelo;

public static class EntradaNumerica
{
    /// <summary>Pasa el texto a su forma de compatibilidad: los dígitos de ancho completo quedan como los ASCII.</summary>
    public static string Normalizar(string? texto)
        => string.IsNullOrEmpty(texto) ? string.Empty : texto.Normalize(NormalizationForm.FormKC);
}
