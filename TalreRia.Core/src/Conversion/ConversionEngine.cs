namespace TalreRia.Core.Conversion;

/// <summary>Which converter rendered the PDF.</summary>
public enum ConversionEngine
{
    /// <summary>Microsoft Word via COM — full photo fidelity.</summary>
    Word,

    /// <summary>LibreOffice — headless, preserves DOCX form fields.</summary>
    LibreOffice,

    /// <summary>Built-in writer — text-only Base 14 output.</summary>
    BuiltIn
}
