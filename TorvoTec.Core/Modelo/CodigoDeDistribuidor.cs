/*
 * Normalizes and checks distributor codes, which must be 4 to 20 ASCII letters or digits after
 * trimming and upper-casing, and reads such a code from a JSON preferences file. Validate
 * separates blank input from invalid input. DelInstalador gives null for a missing or unreadable
 * file, bad JSON or a non-string value.
 */
using System.Text.Json;

namespace TorvoTec.Core.Modelo;

public static class CodigoDeDistribuidor
{
    public const int MinimumLength = 4;

    public const int MaximumLength = 20;

    /// <summary>
    /// Length is checked after trimming, so " ab12 " gives "AB12". "abc" is too short, and "ab-12"
    /// fails on the hyphen.
    /// </summary>
    public static string? Normalizar(string? texto)
    {
        string? codigo = texto?.Trim().ToUpperInvariant();
        if (codigo is null || codigo.Length < MinimumLength || codigo.Length > MaximumLength)
            return null;
        return codigo.All(char.IsAsciiLetterOrDigit) ? codigo : null;
    }

    public static (DistributorCodeInput Estado, string? Codigo) Validate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (DistributorCodeInput.Empty, null);
        string? codigo = Normalizar(text);
        return codigo is null
            ? (DistributorCodeInput.Invalid, null)
            : (DistributorCodeInput.Valid, codigo);
    }

    public static string? DelInstalador(string rutaDePreferencias)
    {
        try
        {
            if (!File.Exists(rutaDePreferencias))
                return null;
            using var documento = JsonDocument.Parse(File.ReadAllText(rutaDePreferencias));
            // The object check comes first because TryGetProperty on a non-object root throws
            // InvalidOperationException, which the catch below does not handle.
            return documento.RootElement.ValueKind == JsonValueKind.Object
                   && documento.RootElement.TryGetProperty("DistributorCode", out var valor)
                   && valor.ValueKind == JsonValueKind.String
                ? Normalizar(valor.GetString())
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
