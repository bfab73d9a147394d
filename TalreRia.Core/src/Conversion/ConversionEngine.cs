namespace TalreRia.Core.Conversion;

/// <summary>Which converter rendered the PDF.</summary>
public enum ConversionEngine
{
    /// <summary>Microsoft Word via COM — full photo fidelity.</summary>
    Word,

    /// <summary>LibreOffice — headless, preserves DOCX form fields.</summary>
    LibreOffice,

    /// <summary>Built-in — the DOCX as HTML, printed to PDF by Edge or Chrome.</summary>
    BuiltIn
}
