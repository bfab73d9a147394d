namespace TalreRia.Core;

/// <summary>
/// How the chosen signature spot was found — kept on the record for the audit trail.
/// </summary>
public enum PlacementMethod
{
    /// <summary>A known agreement matched by fingerprint.</summary>
    Template,
    /// <summary>A native PDF form field.</summary>
    FormField,
    /// <summary>A long underscore line.</summary>
    UnderscoreLine,
    /// <summary>A drawn horizontal segment.</summary>
    DrawnLine,
    /// <summary>A caption line such as "Signature:".</summary>
    Caption,
    /// <summary>No ideal spot — the safest available slot.</summary>
    Fallback,
    /// <summary>A location supplied directly on the command line.</summary>
    Manual,
    /// <summary>Chosen by the optional placement advisor.</summary>
    Advisor
}
