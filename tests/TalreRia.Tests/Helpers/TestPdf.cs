using System.Globalization;
using System.Text;

namespace TalreRia.Tests.Helpers;

/// <summary>Writes small PDFs for tests: A4 pages of text lines in Helvetica (WinAnsi) at given places.</summary>
internal static class TestPdf
{
    /// <summary>One line of text: its start in PDF points (origin bottom-left) and its font size; <paramref name="Ops"/> are graphics/text state operators for this line alone (e.g. "1 1 1 rg", "3 Tr").</summary>
    public sealed record Line(double X, double Y, string Text, double Size = 11, string Ops = "");

    /// <summary>
    /// An agreement page: our block ("For the Provider:", Acme Trading sp. z o.o., a line at x 60,
    /// baseline 540, over "Jan Kowalski") above the customer's (<paramref name="customer"/>, a line,
    /// "Anna Nowak"), and <paramref name="extra"/> lines.
    /// </summary>
    public static Line[] Agreement(string customer = "Beta Industries Ltd", params Line[] extra) =>
    [
        new(200, 780, "SERVICE AGREEMENT", 14),
        new(60, 740, "This agreement is made between Acme Trading sp. z o.o. and Beta Industries Ltd."),
        new(60, 600, "For the Provider:"),
        new(60, 585, "Acme Trading sp. z o.o."),
        new(60, 540, "________________________"),
        new(60, 525, "Jan Kowalski"),
        new(60, 420, "For the Customer:"),
        new(60, 405, customer),
        new(60, 360, "________________________"),
        new(60, 345, "Anna Nowak"),
        .. extra,
    ];

    /// <summary>Writes a PDF with one page per array of lines; returns its path.</summary>
    public static string Write(string path, params Line[][] pages) => Write(path, "", pages);

    /// <summary>Writes a PDF with one page per array of lines and extra catalog entries (e.g. "/OpenAction ..."); returns its path.</summary>
    public static string Write(string path, string catalog, params Line[][] pages)
    {
        // objects: 1 catalog, 2 page tree, 3 font, then a page and its content per page
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R " + catalog + ">>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R")) + $"] /Count {pages.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        foreach (var (lines, i) in pages.Select((l, i) => (l, i)))
        {
            var content = new StringBuilder();
            foreach (var l in lines)
                content.Append(FormattableString.Invariant($"{(l.Ops == "" ? "" : "q " + l.Ops + " ")}BT /F1 {l.Size} Tf {l.X} {l.Y} Td ({Escape(l.Text)}) Tj ET{(l.Ops == "" ? "" : " Q")}\n"));
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {Latin1.GetByteCount(content.ToString())} >>\nstream\n{content}endstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int n = 0; n < objects.Count; n++)
        {
            offsets.Add(Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{n + 1} 0 obj\n{objects[n]}\nendobj\n");
        }
        int xref = Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(path, Latin1.GetBytes(pdf.ToString()));
        return path;
    }

    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
