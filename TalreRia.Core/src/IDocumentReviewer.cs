namespace TalreRia.Core;

/// <summary>
/// Reviews a document for anything that should stop or side-track signing.
///
/// <para>Deliberately pluggable: a stronger reviewer — an LLM, a rule set, a firm's own
/// checklist — can be dropped in with no change to the rest of the pipeline.</para>
/// </summary>
public interface IDocumentReviewer
{
    /// <summary>Returns the flags for the document. An empty list means nothing to raise.</summary>
    Task<IReadOnlyList<RedFlag>> ReviewAsync(string pdfPath, DocumentAnalysis analysis,
        ReviewResult rules, CancellationToken cancellationToken = default);
}
