namespace TalreRia.Core;

/// <summary>Outcome of an attempt to sign a PDF.</summary>
public sealed class SignResult
{
    /// <summary>The machine-readable status of the operation.</summary>
    public required SignStatus Status { get; init; }

    /// <summary>A human-readable explanation (success details or the reason for refusal).</summary>
    public required string Message { get; init; }

    /// <summary>Absolute path of the signed output, when a PDF was written.</summary>
    public string? OutputPath { get; init; }

    /// <summary>The analysis the decision was based on, when available (<c>analyze</c>).</summary>
    public DocumentAnalysis? Analysis { get; init; }

    /// <summary>Whether the signing was applied incrementally on top of pre-existing signatures.</summary>
    public bool Incremental { get; init; }
}

/// <summary>One mark the app adds to the document: a picture, or a text line when no picture is used.</summary>
public sealed record Stamp
{
    /// <summary>What is being added.</summary>
    public required StampKind Kind { get; init; }
    /// <summary>One-based page number.</summary>
    public required int Page { get; init; }
    /// <summary>Where the mark goes.</summary>
    public required PdfRect Rect { get; init; }

    /// <summary>The printed text for a text mark; <see langword="null"/> when <see cref="ImagePath"/> is set.</summary>
    public string? Text { get; init; }
    /// <summary>The font size, in points.</summary>
    public double FontSize { get; init; } = 10;
    /// <summary>Render in a serif face instead of the handwriting font.</summary>
    public bool Serif { get; init; }
    /// <summary>Path of a picture to draw instead of text.</summary>
    public string? ImagePath { get; init; }
    /// <summary>Fill an existing (unsigned) signature field instead of drawing.</summary>
    public string? FormFieldName { get; init; }
}

/// <summary>Where dates go; rendered in the same script as the signature.</summary>
public sealed class DateFill
{
    /// <summary>One-based page number.</summary>
    public required int Page { get; init; }
    /// <summary>The signature anchor whose script the date follows.</summary>
    public required PdfRect Anchor { get; init; }
    /// <summary>Text to print.</summary>
    public required string Text { get; init; }
    /// <summary>Short machine format label, e.g. <c>dd.MM.yyyy</c>.</summary>
    public required string Format { get; init; }
    /// <summary>Font size, in points.</summary>
    public required double FontSize { get; init; }
    /// <summary>Whether the date is in a serif script rather than the handwriting one.</summary>
    public bool Serif { get; init; }
    /// <summary>Fill this date field instead of drawing.</summary>
    public string? FormFieldName { get; init; }
}

/// <summary>What was found in a document, as detected by the analyser.</summary>
public sealed class DocumentAnalysis
{
    /// <summary>Path of the analysed file.</summary>
    public required string SourcePath { get; init; }

    /// <summary>The machine-readable status of the analysis.</summary>
    public required SignStatus Status { get; set; }

    /// <summary>Why the document cannot be signed, or a note about the analysis.</summary>
    public required string Message { get; set; }

    /// <summary>Whether the failure was specifically a wrong or missing password.</summary>
    public bool PasswordProblem { get; init; }

    /// <summary>Confidence of the chosen candidate, from 0 (guess) to 1 (explicit anchor).</summary>
    public double Confidence { get; set; }

    /// <summary><c>sender</c> or <c>recipient</c>, when determinable.</summary>
    public string? MyRole { get; init; }

    /// <summary>The counterparty's role label, in their own words.</summary>
    public string? Counterparty { get; init; }

    /// <summary>Non-blocking remarks.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
    /// <summary>Whether the PDF already carries a digital signature.</summary>
    public bool HasDigitalSignature { get; init; }
    /// <summary>Whether a page appears scanned (image, no text).</summary>
    public bool IsScan { get; init; }

    /// <summary>The candidate a signature would go on; <see langword="null"/> when there is none.</summary>
    public SignatureCandidate? Chosen { get; set; }

    /// <summary>The result of the review, when one was run.</summary>
    public ReviewResult? Review { get; set; }

    /// <summary>The document's SHA-256 fingerprint.</summary>
    public string? Sha256 { get; init; }

    /// <summary>Per-page information.</summary>
    public IReadOnlyList<PageInfo> Pages { get; init; } = [];

    /// <summary>All found signature candidates, best first.</summary>
    public IReadOnlyList<SignatureCandidate> Candidates { get; init; } = [];

    /// <summary>Every mark the app would add, in document order — see <see cref="Stamp"/>.</summary>
    public IReadOnlyList<Stamp> Stamps { get; set; } = [];

    /// <summary>Every date the app would write in.</summary>
    public IReadOnlyList<DateFill> DateFills { get; init; } = [];

    /// <summary>The people this document is supposed to be signed by, read from its own body.</summary>
    public IReadOnlyList<string> ExpectedSigners { get; init; } = [];

    /// <summary>The document's own designations for the other side.</summary>
    public IReadOnlyList<string> CounterpartyKeys { get; init; } = [];
}

/// <summary>One warning sign found by the review, shown in the lawyer's language.</summary>
public sealed class RedFlag
{
    /// <summary><c>rules</c> (in-app patterns) or <c>ai</c> (language model).</summary>
    public string Source { get; init; } = "rules";
    /// <summary>Severity of the finding.</summary>
    public required FlagSeverity Severity { get; init; }
    /// <summary>Stable category id, e.g. <c>auto-renewal</c>.</summary>
    public required string Category { get; init; }
    /// <summary>One sentence in the lawyer's language saying what is wrong and why it matters.</summary>
    public required string Message { get; init; }
    /// <summary>A short verbatim excerpt from the document that triggered the finding, when there is one.</summary>
    public string? Quote { get; init; }
    /// <summary>Page number of the trigger, or <c>0</c> when not page-bound.</summary>
    public int Page { get; init; }

    /// <summary>
    /// This format is the single-line form of a flag for text output. Callers that need the fields
    /// separately should read the properties instead of parsing this string.
    /// </summary>
    public override string ToString()
    {
        // Each part is optional. The quote is wrapped in guillemets only when present, and the
        // page suffix is added only for a positive page, so a flag that is not bound to a page
        // (page 0) prints just "[Severity] Message". Severity prints by its enum name, such as
        // "[Critical]", not in the lawyer's language. Only the page label goes through the
        // localizer.
        return string.Concat($"[{this.Severity}] {this.Message}", this.Quote != null ? " «" + this.Quote + "»" : "", this.Page > 0 ? " (" + Localizer.Page(this.Page) + ")" : "");
    }
}

/// <summary>
/// Document facts read by the review.
/// </summary>
public sealed class DocumentFacts
{
    /// <summary>The invoice number as printed.</summary>
    public string? InvoiceNumber { get; set; }
    /// <summary>Invoice date.</summary>
    public DateOnly? IssueDate { get; set; }
    /// <summary>Due date.</summary>
    public DateOnly? DueDate { get; set; }
    /// <summary>Net amounts (without tax).</summary>
    public decimal? Net { get; set; }
    /// <summary>Tax amounts.</summary>
    public decimal? Vat { get; set; }
    /// <summary>Gross amounts.</summary>
    public decimal? Gross { get; set; }
    /// <summary>Amount in words, when the document has one.</summary>
    public decimal? AmountInWords { get; set; }
    /// <summary>The currency of the amounts.</summary>
    public string? Currency { get; set; }
    /// <summary>Our own IBANs found on the document.</summary>
    public List<string> OwnIbans { get; } = [];
    /// <summary>IBANs on the document that are not our own.</summary>
    public List<string> CounterpartyIbans { get; } = [];

    /// <summary>The invoice total, whether the form names the gross or spells the amount in words.</summary>
    public decimal? Total => this.Gross ?? this.AmountInWords;
}

/// <summary>
/// Result of the review. Never a gate.
/// </summary>
public sealed class ReviewResult
{
    /// <summary>Everything the review found.</summary>
    public required IReadOnlyList<RedFlag> Flags { get; init; }
    /// <summary>Facts read from the document (may be empty).</summary>
    public required DocumentFacts Facts { get; init; }
    /// <summary>Whether there is at least one <see cref="FlagSeverity.Warning"/>.</summary>
    public bool HasWarnings => this.Flags.Any(f => f.Severity == FlagSeverity.Warning);
    /// <summary>
    /// This is true when at least one flag is Critical. It is independent of HasWarnings: a result
    /// with only Critical flags has HasCritical true and HasWarnings false, because each property
    /// checks for exactly one severity. An empty flag list makes both false.
    /// </summary>
    public bool HasCritical => this.Flags.Any(f => f.Severity == FlagSeverity.Critical);
}

/// <summary>
/// The review's switches.
/// </summary>
public sealed class ReviewSettings
{
    /// <summary>Assistance by the language engine; off by default.</summary>
    public bool Ai { get; set; }
    /// <summary>Placement assistance by the language engine.</summary>
    public bool AiPlacement { get; set; }
    /// <summary>Rules-based review; on by default.</summary>
    public bool Rules { get; set; } = true;
    /// <summary>Only meaningful when <see cref="Ai"/> is on.</summary>
    public bool AiOnlyWhenNeeded { get; set; } = true;
}
