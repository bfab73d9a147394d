namespace TalreRia.Core;

/// <summary>
/// What a placeholder renders as when the signature is applied.
/// </summary>
public enum StampKind
{
    /// <summary>A signature.</summary>
    Signature,

    /// <summary>Plain text.</summary>
    Text,

    /// <summary>An image.</summary>
    Image
}
