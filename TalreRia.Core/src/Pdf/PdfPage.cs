namespace TalreRia.Core.Pdf;

/// <summary>A page of the document with the attributes it inherits from the page tree.</summary>
internal sealed class PdfPage
{
    /// <summary>1-based page number.</summary>
    public required int Number { get; init; }
    /// <summary>The page object's reference; null for a page written inline.</summary>
    public PdfRef? Ref { get; init; }
    public required PdfDict Dict { get; init; }
    public required PdfDict Resources { get; init; }
    public required PageInfo Info { get; init; }
}
