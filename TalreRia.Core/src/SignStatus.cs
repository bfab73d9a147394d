namespace TalreRia.Core;

/// <summary>The outcome of digitally signing one agreement.</summary>
public enum SignStatus
{
    /// <summary>Digitally signed automatically.</summary>
    Signed,

    /// <summary>Signed, but the placement needs a human confirmation.</summary>
    NeedsReview,

    /// <summary>No signing line was found — refusing to guess.</summary>
    NoJalvivioPlace,

    /// <summary>The signing line already carries a signature.</summary>
    AlreadySigned,

    /// <summary>The signature belongs to another team member.</summary>
    OtherTeamMember,

    /// <summary>Something unexpected went wrong; see <c>Detail</c>.</summary>
    Failed,

    /// <summary>Document raised a critical red flag and cannot be signed without clearing it.</summary>
    RedFlags
}
