/*
 * Models an AI photo edit as a closed set of nested record cases, each holding its own parameters.
 */
using System.Collections.Generic;

namespace TorvoTec.Cuenta.AiPhoto;

public abstract record AiEdit
{
    // Max characters for the optional user theme.
    public const int MaxThemeLength = 160;

    /// <summary>
    /// The private constructor limits derivation to the nested records, so these six cases are the
    /// whole set.
    /// </summary>
    private AiEdit() { }

    public sealed record Style(IReadOnlyList<string> PresetIds) : AiEdit;
    public sealed record Background(string PresetId) : AiEdit;
    public sealed record Stickers(
        string StyleId, int Faces, string Quality, string Theme) : AiEdit;
    public sealed record Caricature(
        string StyleId, string Engine, string Quality,
        string Orientation, string Theme) : AiEdit;
    public sealed record SavedCustom(string CustomStyleId) : AiEdit;
    public sealed record Prompt(string Text) : AiEdit;

    public bool IsLong => this is Stickers or Caricature;
}
