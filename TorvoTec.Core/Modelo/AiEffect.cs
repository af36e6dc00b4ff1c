/*
 * Holds an AI image style as a reference string, display name and preset id list, and works out
 * from them whether a fixed style is set or whether guests pick from a capped list. A reference
 * that starts with the custom prefix names a custom style by the text after the prefix. A
 * reference that starts with the background prefix must carry exactly one preset, and any other
 * reference one or two. AiStyleChoice has the same shape for each selectable entry, and AiEffect
 * copies one in through WithStyle or PickStyle. Derived properties are marked JsonIgnore, so only
 * the stored fields are serialized.
 */
using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

public sealed class AiEffect
{
    public const string ComboPrefix = "combo:";

    public const string CustomPrefix = "custom:";

    public const string BackgroundPrefix = "background:";

    public const int MaxGuestStyles = 8;

    public bool Enabled { get; set; }

    public string? StyleRef { get; set; }

    public string? StyleName { get; set; }

    public List<string> PresetIds { get; set; } = new();

    /// <summary>
    /// Returns the text after "custom:" only when something follows it, so "custom:abc" gives "abc"
    /// while a bare "custom:" gives null and does not count as a custom style.
    /// </summary>
    [JsonIgnore]
    public string? CustomStyleId =>
        StyleRef is { } text
        && text.StartsWith(CustomPrefix, StringComparison.Ordinal)
        && text.Length > CustomPrefix.Length
            ? text[CustomPrefix.Length..]
            : null;

    public List<string> SavedCombos { get; set; } = new();

    public bool GuestPicks { get; set; }

    public List<AiStyleChoice> GuestStyles { get; set; } = new();

    [JsonIgnore]
    public bool IsBackground => IsBackgroundRef(StyleRef);

    public static bool IsBackgroundRef(string? reference) =>
        reference?.StartsWith(BackgroundPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// A custom id is enough with any preset list. Otherwise a background reference needs exactly
    /// one preset and any other reference needs one or two, so zero or three presets fail.
    /// </summary>
    [JsonIgnore]
    public bool HasFixedStyle =>
        CustomStyleId is not null
        || (IsBackground ? PresetIds.Count == 1 : PresetIds.Count is 1 or 2);

    /// <summary>
    /// Empty when GuestPicks is off. Otherwise it keeps only sendable entries, in list order, cut
    /// to the first 8, and builds a new list on each read.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<AiStyleChoice> GuestChoices =>
        !GuestPicks
            ? new List<AiStyleChoice>()
            : GuestStyles.Where(c => c.CanSend).Take(MaxGuestStyles).ToList();

    [JsonIgnore]
    public bool CanApply => HasFixedStyle || GuestChoices.Count > 0;

    /// <summary>
    /// Builds a new effect that carries over only Enabled and the choice's style. Guest settings
    /// and SavedCombos start empty, and the preset ids go into a new list.
    /// </summary>
    public AiEffect WithStyle(AiStyleChoice choice) => new()
    {
        Enabled = Enabled,
        StyleRef = choice.Ref,
        StyleName = choice.Name,
        PresetIds = choice.PresetIds.ToList(),
    };

    /// <summary>
    /// Asks the lookup for the current name of each guest style's reference and of StyleRef. A name
    /// is replaced only when the lookup returns a non-empty, different name, so null or "" keeps
    /// the old one. Returns whether any name changed.
    /// </summary>
    public bool RefreshNames(Func<string, string?> currentName)
    {
        bool changed = false;
        foreach (var guess in GuestStyles)
        {
            var name = currentName(guess.Ref);
            if (name is { Length: > 0 } && name != guess.Name)
            {
                guess.Name = name;
                changed = true;
            }
        }
        if (StyleRef is { } reference)
        {
            var name = currentName(reference);
            if (name is { Length: > 0 } && name != StyleName)
            {
                StyleName = name;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// If entries with the same reference exist, all of them are removed. Otherwise the choice is
    /// added, but an add is silently ignored once 8 entries are held.
    /// </summary>
    public void ToggleGuestStyle(AiStyleChoice choice)
    {
        if (GuestStyles.RemoveAll(c => c.Ref == choice.Ref) > 0) return;
        if (GuestStyles.Count < MaxGuestStyles) GuestStyles.Add(choice);
    }

    public void PickStyle(string styleRef, string name, IReadOnlyList<string> presetIds)
    {
        StyleRef = styleRef;
        StyleName = name;
        PresetIds = presetIds.ToList();
    }

    /// <summary>
    /// Stores prefix plus id, so "x1" becomes "custom:x1". Presets are cleared because a custom id
    /// alone makes the style fixed.
    /// </summary>
    public void PickCustom(string customStyleId, string name)
    {
        StyleRef = CustomPrefix + customStyleId;
        StyleName = name;
        PresetIds = new List<string>();
    }

    /// <summary>
    /// After this, HasFixedStyle is false and CanApply depends only on guest choices.
    /// </summary>
    public void ClearStyle()
    {
        StyleRef = null;
        StyleName = null;
        PresetIds = new List<string>();
    }
}

public sealed class AiStyleChoice
{
    public string Ref { get; set; } = "";

    public string Name { get; set; } = "";

    public List<string> PresetIds { get; set; } = new();

    [JsonIgnore]
    public string? CustomStyleId =>
        Ref.StartsWith(AiEffect.CustomPrefix, StringComparison.Ordinal)
        && Ref.Length > AiEffect.CustomPrefix.Length
            ? Ref[AiEffect.CustomPrefix.Length..]
            : null;

    [JsonIgnore]
    public bool IsBackground => AiEffect.IsBackgroundRef(Ref);

    /// <summary>
    /// Uses the localized preset name when every preset resolves, and otherwise falls back to the
    /// stored Name.
    /// </summary>
    public string DisplayName(string language) =>
        AiPresetNames.NameFor(this, language) ?? Name;

    /// <summary>
    /// Same rule as HasFixedStyle, with the extra condition that the reference is not empty.
    /// </summary>
    [JsonIgnore]
    public bool CanSend =>
        Ref.Length > 0
        && (CustomStyleId is not null
            || (IsBackground ? PresetIds.Count == 1 : PresetIds.Count is 1 or 2));

    /// <summary>
    /// Joins the preset ids with "__", so ["a","b"] gives "a__b". It is null for custom styles or
    /// when the list has no presets.
    /// </summary>
    [JsonIgnore]
    public string? ThumbnailId =>
        CustomStyleId is null && PresetIds.Count > 0
            ? string.Join("__", PresetIds)
            : null;
}
