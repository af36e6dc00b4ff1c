/*
 * Guest template choice: an on switch, a list of template ids, and a Max constant of 4.
 */
using System.Collections.Generic;

namespace TorvoTec.Core.Modelo;

public sealed class GuestTemplatePick
{
    public const int Max = 4;

    public bool Enabled { get; set; } = false;
    public List<string> TemplateIds { get; set; } = new List<string>();
}
