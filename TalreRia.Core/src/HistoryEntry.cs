namespace TalreRia.Core;

/// <summary>One signing run, one line of <c>history.jsonl</c> (see <see cref="SigningHistory"/>).</summary>
public sealed class HistoryEntry
{
    /// <summary>When the copy was written.</summary>
    public DateTimeOffset Time { get; set; }
    /// <summary>Full path of the signed document.</summary>
    public string Source { get; set; } = "";
    /// <summary>Full path of the signed copy.</summary>
    public string? Output { get; set; }
    /// <summary>SHA-256 of the source, lower-case hex.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>The counterparty's name, when known.</summary>
    public string? Counterparty { get; set; }
    /// <summary>The document's keys for the other side (<c>tax:…</c>, <c>iban:…</c>).</summary>
    public List<string> CounterpartyKeys { get; set; } = new();
    /// <summary>How the place was found (a <see cref="PlacementMethod"/> name, or <c>Manual</c>).</summary>
    public string Method { get; set; } = "";
    /// <summary>Confidence of the place, 0 to 1.</summary>
    public double Confidence { get; set; }
    /// <summary>One-based page of the signature, 0 when none.</summary>
    public int Page { get; set; }
    /// <summary>Who signed.</summary>
    public string Signatory { get; set; } = "";
    /// <summary>The invoice number, when the review read one.</summary>
    public string? InvoiceNumber { get; set; }
    /// <summary>The invoice total, when the review read one.</summary>
    public decimal? Amount { get; set; }
    /// <summary>The currency of <see cref="Amount"/>.</summary>
    public string? Currency { get; set; }
    /// <summary>Our own IBANs found on the document.</summary>
    public List<string> OwnIbans { get; set; } = new();
    /// <summary>The other side's IBANs found on the document.</summary>
    public List<string> CounterpartyIbans { get; set; } = new();
    /// <summary>The review's flags (warnings and critical), as text.</summary>
    public List<string> Flags { get; set; } = new();
}
