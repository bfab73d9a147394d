namespace TalreRia.Core.Layout;

/// <summary>
/// One character as placed on the page, with its box, baseline, size and font.
/// </summary>
internal sealed class Glyph
{
    public required string Value { get; init; }
    public required ViewRect Box { get; init; }
    public required double X0 { get; init; }
    public required double X1 { get; init; }
    public required double Baseline { get; init; }
    public required double Size { get; init; }
    public required string FontName { get; init; }

    /// <summary>
    /// Only a glyph that is exactly one underscore counts, and a glyph holding several characters
    /// does not.
    /// </summary>
    public bool IsUnderscore => Value == "_";
}

/// <summary>
/// A run of glyphs together with its text, per-character glyph map and bounding box.
/// </summary>
internal sealed class Segment
{
    private readonly int _index;

    public required int Index { init { _index = value; } }
    public required List<Glyph> Glyphs { get; init; }
    public required string Text { get; init; }
    /// <summary>Character index → glyph index.</summary>
    public required int[] CharToGlyph { get; init; }
    public required ViewRect Box { get; init; }
    public required double Baseline { get; init; }
    public required double Size { get; init; }
    public required string FontName { get; init; }
    public bool Serif => FontHints.IsSerif(FontName);

    public override string ToString() => $"{Box} {Text}";
}

/// <summary>
/// A contiguous underscore run inside a segment.
/// </summary>
internal sealed class UnderscoreRun
{
    public required Segment Segment { get; init; }
    public required int First { get; init; }
    public required int Last { get; init; }
    public required ViewRect Box { get; init; }
    /// <summary>Vertical position of the rule.</summary>
    public required double LineY { get; init; }

    /// <summary>
    /// The edges come from Box, not from the glyphs' own X0 and X1.
    /// </summary>
    public double X0 => Box.X;
    public double X1 => Box.Right;

    public string TextBefore
    {
        get
        {
            // Several characters can map to one glyph, so the first one mapped to First marks the
            // cut. The result is empty if none maps to it or if it is the first character.
            var i = Array.IndexOf(Segment.CharToGlyph, First);
            return i > 0 ? Segment.Text[..i].Trim() : "";
        }
    }

    public string TextAfter
    {
        get
        {
            // The last character mapped to Last is used so that text sharing that glyph is left
            // out. The result is empty when none maps to it or nothing follows.
            var i = Array.LastIndexOf(Segment.CharToGlyph, Last);
            return i >= 0 && i + 1 < Segment.Text.Length ? Segment.Text[(i + 1)..].Trim() : "";
        }
    }
}
