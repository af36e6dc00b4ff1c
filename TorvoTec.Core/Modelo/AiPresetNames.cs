/*
 * Looks up localized display names for preset style ids from a JSON resource embedded in this
 * assembly, read once on first use. The table maps each preset id to names keyed by language code.
 * NameFor joins the names of a choice's presets, and LanguageCode turns a culture into the key
 * form the table uses.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace TorvoTec.Core.Modelo;

public static class AiPresetNames
{
    private const string Resource = "TorvoTec.Core.AiPresetNames.json";
    private const string Fallback = "es";

    /// <summary>
    /// The Lazy runs Load only on first access, and in its default thread-safe mode concurrent
    /// first readers share one load.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Table = new(Load);

    /// <summary>
    /// A missing resource, malformed JSON, a missing "names" property (GetProperty throws
    /// KeyNotFoundException) or a non-object value (EnumerateObject throws
    /// InvalidOperationException) all give an empty table, after which every lookup returns null.
    /// Language keys match ignoring case, and non-string or empty names are skipped.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        try
        {
            using var stream = typeof(AiPresetNames).Assembly.GetManifestResourceStream(Resource);
            if (stream == null)
                return new Dictionary<string, Dictionary<string, string>>();
            using var document = JsonDocument.Parse(stream);
            var names =
                new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (var entry in document.RootElement.GetProperty("names").EnumerateObject())
            {
                var languages =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var language in entry.Value.EnumerateObject())
                    if (language.Value.ValueKind == JsonValueKind.String)
                    {
                        string? name = language.Value.GetString();
                        if (name is { Length: > 0 })
                            languages[language.Name] = name;
                    }
                names[entry.Name] = languages;
            }
            return names;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return new Dictionary<string, Dictionary<string, string>>();
        }
    }

    /// <summary>
    /// Chinese cultures are split by script: a name containing "Hant" or ending in "TW", such as
    /// "zh-TW", maps to "zh-Hant", and others such as "zh-CN" map to "zh-Hans". Any other culture
    /// uses its two-letter code, so "de-AT" gives "de".
    /// </summary>
    public static string LanguageCode(CultureInfo culture)
    {
        if (culture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return culture.Name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                   || culture.Name.EndsWith("TW", StringComparison.OrdinalIgnoreCase)
                ? "zh-Hant"
                : "zh-Hans";
        return culture.TwoLetterISOLanguageName;
    }

    /// <summary>
    /// All-or-nothing: returns null for custom styles, for an empty preset list, or if any preset
    /// id is unknown or has neither the requested language nor "es". Two presets named "Oil" and
    /// "Neon" give "Oil + Neon".
    /// </summary>
    public static string? NameFor(AiStyleChoice choice, string language)
    {
        if (choice.CustomStyleId is not null || choice.PresetIds.Count == 0)
            return null;

        var parts = new List<string>(choice.PresetIds.Count);
        foreach (var id in choice.PresetIds)
        {
            if (!Table.Value.TryGetValue(id, out var languages)) return null;
            if (!languages.TryGetValue(language, out var part)
                && !languages.TryGetValue(Fallback, out part))
                return null;
            parts.Add(part);
        }
        return string.Join(" + ", parts);
    }

    internal static IReadOnlyCollection<string> KnownIds => Table.Value.Keys;
}
