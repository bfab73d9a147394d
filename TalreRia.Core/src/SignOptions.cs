namespace TalreRia.Core;

/// <summary>Inputs for signing and analysing a document.</summary>
public sealed record SignOptions
{
    /// <summary>Where to write the signed PDF; <see langword="null"/> for an automatic name next to the source.</summary>
    public string? OutputPath { get; init; }
    /// <summary>Path of the document to sign.</summary>
    public string? SourceDocument { get; init; }
    /// <summary>Use a lower candidate even though the contract does not clearly decide where the signature goes.</summary>
    public bool Force { get; init; }
    /// <summary>Minimum confidence overriding the built-in one; <see langword="null"/> for the built-in value.</summary>
    public double? ConfidenceThreshold { get; init; }
    /// <summary>Fill signature dates and writable date fields.</summary>
    public bool FillDates { get; init; } = true;
    /// <summary>Date the lawyer is signing on; <see langword="null"/> for today.</summary>
    public DateOnly? Date { get; init; }
    /// <summary>Signature picture; <see langword="null"/> to use the typed name instead.</summary>
    public string? SignatureImagePath { get; init; }
    /// <summary>Password for an encrypted source.</summary>
    public string? Password { get; init; }

    /// <summary>Sign even though the PDF already has digital signatures.</summary>
    public bool IgnoreExistingSignatures { get; init; }
    /// <summary>Treat template/example text as ordinary text (for tests and unusual documents).</summary>
    public bool IgnoreTemplates { get; init; }

    /// <summary>Do not update the local per-document signature history.</summary>
    public bool NoHistory { get; init; }
    /// <summary>Sign even though the review found critical flags.</summary>
    public bool IgnoreRedFlags { get; init; }
    /// <summary>Skip the review after writing.</summary>
    public bool NoReview { get; init; }
    /// <summary>Override for today's date.</summary>
    public DateOnly? Today { get; init; }
}
