namespace TalreRia.Core.Conversion;

/// <summary>
/// PdfPath points into a scratch directory that is owned by a PreparedPdf.
/// </summary>
public sealed class ConversionResult
{
    private readonly TimeSpan _elapsed;

    /// <summary>
    /// The converted PDF. It lives in a scratch directory that
    /// <see cref="PreparedPdf.Dispose"/> removes again, so anything needed
    /// from it has to be read before then.
    /// </summary>
    public required string PdfPath { get; init; }

    /// <summary>The engine that produced the PDF.</summary>
    public required ConversionEngine Engine { get; init; }

    /// <summary>How long the conversion took.</summary>
    public TimeSpan Elapsed { get => _elapsed; init => _elapsed = value; }
}
