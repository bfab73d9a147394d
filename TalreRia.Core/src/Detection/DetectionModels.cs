namespace TalreRia.Core.Detection;

/// <summary>Which party signs.</summary>
internal enum Side { Unknown, Provider, Customer }

/// <summary>How a candidate signature line was found — in plain-English terms for the user.</summary>
internal enum SlotKind
{
    /// <summary>A printed underline " ___ " — the most common kind.</summary>
    Underscore,
    /// <summary>A drawn line segment.</summary>
    DrawnLine,
    /// <summary>A caption under a line (e.g. printed "Signature").</summary>
    Caption,
    /// <summary>An empty form-field text box.</summary>
    FormField,
}
