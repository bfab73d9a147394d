namespace TalreRia.Core;

/// <summary>
/// A remembered signature place for one counterparty: the placement relative to the nearest line
/// of text above it (<see cref="AnchorText"/>), stored in view space (see <see cref="TemplateStore"/>).
/// </summary>
public sealed class SignTemplate
{
    /// <summary>Identifier given at construction.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>When the template was made; the newest matching template wins.</summary>
    public DateTimeOffset Created { get; init; } = DateTimeOffset.Now;
    /// <summary>The document keys (<c>tax:…</c>, <c>iban:…</c>, <c>name:…</c>, <c>producer:…</c>) that select this template.</summary>
    public List<string> Keys { get; set; } = new();
    /// <summary>The counterparty's name, for messages.</summary>
    public string? Counterparty { get; set; }
    /// <summary>The compacted text of the anchor line.</summary>
    public string AnchorText { get; set; } = "";
    /// <summary>One-based page number; 0 means the page is counted by <see cref="PageFromEnd"/>.</summary>
    public int PageNumber { get; set; }
    /// <summary>How many pages before the last one the place is (0 = the last page).</summary>
    public int PageFromEnd { get; set; }
    /// <summary>Offset of the placement from the anchor's top-left corner, in view units.</summary>
    public double Dx { get; set; }
    /// <inheritdoc cref="Dx"/>
    public double Dy { get; set; }
    /// <summary>Size of the placement, in view units.</summary>
    public double Width { get; set; }
    /// <inheritdoc cref="Width"/>
    public double Height { get; set; }
}
