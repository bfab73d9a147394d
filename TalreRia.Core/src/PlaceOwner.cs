namespace TalreRia.Core;

/// <summary>Whose side a candidate line is on.</summary>
public enum PlaceOwner
{
    /// <summary>Not enough context to tell.</summary>
    Unknown,

    /// <summary>The user's own signature position.</summary>
    Me,

    /// <summary>A teammate on the same agreement — not the person being signed for.</summary>
    Teammate,

    /// <summary>Another counterparty entirely.</summary>
    Other
}
