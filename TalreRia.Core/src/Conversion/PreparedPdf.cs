namespace TalreRia.Core.Conversion;

/// <summary>
/// The result of getting a document to the point where the pipeline can read
/// it: either it already was a PDF, or a converted one was written to a scratch
/// directory that <see cref="Dispose"/> removes again.
/// </summary>
public sealed class PreparedPdf : IDisposable
{
    /// <summary>
    /// This is null when the input was already a PDF; only a non-null directory is deleted.
    /// </summary>
    private readonly string? _tempDir;
    private readonly ConversionEngine? _engine;

    internal PreparedPdf(string pdfPath, string? sourceDocument, ConversionEngine? engine, string? tempDir)
    {
        PdfPath = pdfPath;
        SourceDocument = sourceDocument;
        _engine = engine;
        _tempDir = tempDir;
    }

    /// <summary>A PDF input that needs no conversion and no scratch directory.</summary>
    public static PreparedPdf ForPdf(string pdfPath) =>
        new(Path.GetFullPath(pdfPath), null, null, null);

    /// <summary>The file the pipeline runs on.</summary>
    public string PdfPath { get; }

    /// <summary>
    /// The document that was converted, or null when the input was already a PDF.
    /// </summary>
    public string? SourceDocument { get; }

    /// <summary>
    /// Calling this more than once is harmless, because the directory is checked for existence
    /// before it is deleted.
    /// </summary>
    public void Dispose()
    {
        if (_tempDir == null)
        {
            return;
        }
        try
        {
            if (Directory.Exists(_tempDir))
            {
                // Deleting recursively also removes the PDF at PdfPath, so the path is invalid
                // after disposal.
                Directory.Delete(_tempDir, recursive: true);
            }
        }
        catch
        {
            // Scratch cleanup is best-effort.
        }
    }
}
