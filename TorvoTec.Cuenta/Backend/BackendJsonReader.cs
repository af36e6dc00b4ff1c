/*
 * Pulls strings, numbers, booleans and string lists out of backend JSON without relying on a fixed
 * shape. GetString and GetInt32 try each candidate name on the current object in order, then
 * recurse depth-first into every property value and array item, returning the first usable match.
 * The GetDirect* and array helpers look only at the given object, matching a name exactly first
 * and then ignoring case through TryGetProperty. The Int64 and boolean readers reuse these probes,
 * so they follow the same name order and search rules, and no state is kept between calls.
 */
using System.Globalization;
using System.Text.Json;

namespace TorvoTec.Cuenta.Backend;

/// <summary>
/// Defensive JSON probing for backend responses whose inner shape can vary.
/// Value probes search nested objects and arrays; direct lookups fall back to
/// case-insensitive property matching.
/// </summary>
internal static class BackendJsonReader
{
    /// <summary>
    /// Names are matched with exact case at each level. A name whose value is null, an object, an
    /// array or a blank string is skipped and the next name is tried. Names on the current object
    /// are checked before any descent, so a shallow match beats a deeper one. For example, with
    /// name "id", {"data":{"id":7}} gives "7", because numbers come back as their raw text.
    /// </summary>
    public static string? GetString(JsonElement element, params string[] names)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (string name in names)
            {
                if (element.TryGetProperty(name, out JsonElement propertyElement))
                {
                    string? value = ToString(propertyElement);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }

            // Descends in document order and returns the first non-blank string found in any
            // property's subtree.
            foreach (JsonProperty property in element.EnumerateObject())
            {
                string? nested = GetString(property.Value, names);
                if (!string.IsNullOrWhiteSpace(nested))
                {
                    return nested;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                string? nested = GetString(item, names);
                if (!string.IsNullOrWhiteSpace(nested))
                {
                    return nested;
                }
            }
        }

        // Reached for scalar inputs, or when no name matches anywhere in the tree.
        return null;
    }

    /// <summary>
    /// Parses whatever GetString finds with invariant integer rules, so "12.0" or "True" give null.
    /// A non-numeric string under the first match also stops the search: {"id":"abc","x":{"id":5}}
    /// gives null here.
    /// </summary>
    public static long? GetInt64(JsonElement element, params string[] names)
        => long.TryParse(GetString(element, names), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? value
            : null;

    /// <summary>
    /// Unlike GetInt64, this keeps searching past values ToInt32 cannot convert, so
    /// {"id":"abc","x":{"id":5}} yields 5.
    /// </summary>
    public static int? GetInt32(JsonElement element, params string[] names)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (string name in names)
            {
                if (element.TryGetProperty(name, out JsonElement propertyElement))
                {
                    int? value = ToInt32(propertyElement);
                    if (value.HasValue)
                    {
                        return value;
                    }
                }
            }

            foreach (JsonProperty property in element.EnumerateObject())
            {
                int? nested = GetInt32(property.Value, names);
                if (nested.HasValue)
                {
                    return nested;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                int? nested = GetInt32(item, names);
                if (nested.HasValue)
                {
                    return nested;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The text and numeric probes can land on different elements. For {"ok":"yes","x":{"ok":1}},
    /// "yes" fails bool.TryParse, and GetInt32 then skips it and finds 1, giving true. Numbers
    /// other than 0 or 1 give null.
    /// </summary>
    public static bool? GetBoolean(JsonElement element, params string[] names)
    {
        string? text = GetString(element, names);
        if (bool.TryParse(text, out bool value))
        {
            return value;
        }

        int? numeric = GetInt32(element, names);
        return numeric is 0 ? false : numeric is 1 ? true : null;
    }

    /// <summary>
    /// Looks only at this object's own properties, trying each name exactly and then ignoring case.
    /// Null and blank values are skipped.
    /// </summary>
    public static string? GetDirectString(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (string name in names)
        {
            if (TryGetProperty(element, name, out JsonElement value))
            {
                string? text = ToString(value);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only "0" and "1" map to false and true; "2" or "1.0" give null.
    /// </summary>
    public static bool? GetDirectBoolean(JsonElement element, params string[] names)
    {
        string? text = GetDirectString(element, names);
        if (bool.TryParse(text, out bool value))
        {
            return value;
        }

        return int.TryParse(
            text,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int numeric)
            ? numeric switch { 0 => false, 1 => true, _ => null }
            : null;
    }

    /// <summary>
    /// When there is no exact match, the first property whose name equals the requested one
    /// ignoring case wins, in document order. For example, "Name" finds "name". A non-object input
    /// yields false with a default value.
    /// </summary>
    public static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty(name, out value))
            {
                return true;
            }

            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Checks only the object's own properties and never recurses.
    /// </summary>
    public static bool HasArray(JsonElement element, params string[] names)
        => element.ValueKind == JsonValueKind.Object
           && names.Any(name => TryGetProperty(element, name, out JsonElement value)
                                && value.ValueKind == JsonValueKind.Array);

    /// <summary>
    /// The first name that resolves to an array wins, even if it produces an empty list; later
    /// names are not tried. Object items contribute their name, title, description or text. Blank
    /// items are dropped and the rest are trimmed, so ["  a ",{"title":"b"},null,3] gives
    /// ["a","b","3"].
    /// </summary>
    public static IReadOnlyList<string> GetStringArray(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<string>();
        }

        foreach (string name in names)
        {
            if (TryGetProperty(element, name, out JsonElement value)
                && value.ValueKind == JsonValueKind.Array)
            {
                var result = new List<string>();
                foreach (JsonElement item in value.EnumerateArray())
                {
                    string? text = item.ValueKind == JsonValueKind.Object
                        ? GetDirectString(item, "name", "title", "description", "text")
                        : ToString(item);

                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        result.Add(text.Trim());
                    }
                }

                return result;
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Numbers keep their raw text, so 1.50 stays "1.50". Booleans become "True" or "False", which
    /// bool.TryParse accepts. Null, objects and arrays give null, which makes callers skip them.
    /// </summary>
    private static string? ToString(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            _ => null
        };

    private static int? ToInt32(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetInt32(out int intValue))
            {
                return intValue;
            }

            // Whole-valued decimals in range are accepted: 5.0 gives 5, while 5.5 or 3000000000
            // give null.
            if (value.TryGetDecimal(out decimal decimalValue)
                && decimalValue >= int.MinValue
                && decimalValue <= int.MaxValue
                && decimal.Truncate(decimalValue) == decimalValue)
            {
                return (int)decimalValue;
            }

            return null;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            // The text is trimmed, then parsed as an integer. Float style is the fallback, so
            // "7.0" gives 7 and "1e3" gives 1000 under invariant culture.
            string? text = value.GetString()?.Trim();
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
            {
                return intValue;
            }

            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal decimalValue)
                && decimalValue >= int.MinValue
                && decimalValue <= int.MaxValue
                && decimal.Truncate(decimalValue) == decimalValue)
            {
                return (int)decimalValue;
            }
        }

        return null;
    }
}
