using System.Text.Json;

namespace TorvoTec.Media.Stickers;

/// <summary>
/// Lo que devuelve el ayudante de stickers: si ha ido bien, las líneas JSON
/// que ha emitido, el error si lo hubo y el registro de su salida.
/// </summary>
public sealed record ResultadoDelAyudante(bool Correcto, IReadOnlyList<JsonElement> Lineas, string? Error = null, string Registro = "")
{
    /// <summary>
    /// Takes the last matching line. With no match, LastOrDefault gives an Undefined element, which
    /// becomes null.
    /// </summary>
    public JsonElement? Ultima(string tipo) =>
        Lineas.LastOrDefault(l => l.TryGetProperty("tipo", out var t) && t.GetString() == tipo) is { ValueKind: JsonValueKind.Object } ultima
            ? ultima
            : null;

    /// <summary>
    /// Null when there is no error line or its codigo is missing or not a string.
    /// </summary>
    public string? Code =>
        Ultima("error") is { } e && e.TryGetProperty("codigo", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
}
