namespace TalreRia.Core;

/// <summary>
/// Fallback intelligence for documents where the rules come up short.
///
/// <para>When the local analysis isn't confident, a <see cref="IPlacementAdvisor"/> — typically
/// a language model — reads the document and suggests where the signature belongs.
///
/// WHY THIS IS A SUGGESTION AND NOT THE LAW:
/// A model is a statistical guess — right a large share of the time on real agreements, but
/// occasionally confident and wrong. Putting it in the primary path would silently misplace
/// signatures on exactly the documents where the models struggle.</para>
///
/// <para>So: rules first, this only when the rules say so.</para>
/// </summary>
public interface IPlacementAdvisor
{
    /// <summary>
    /// Asks for a suggested placement.
    /// Returns <c>null</c> when there's no signature spot to suggest.
    /// </summary>
    Task<string?> ChooseAsync(DocumentAnalysis analysis,
        CancellationToken cancellationToken = default);
}
