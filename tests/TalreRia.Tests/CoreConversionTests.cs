namespace TalreRia.Tests;

using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using TalreRia.Core;
using TalreRia.Core.Conversion;
using TalreRia.Core.Pdf;
using Xunit;

/// <summary>
/// DocumentConverter finds LibreOffice and the browser only through the registry: runs the one step
/// that registers them (stubs/engines/register-engines.sh, which .ci/run runs first) when it has not run.
/// </summary>
public sealed class ConversionEngines
{
    public ConversionEngines()
    {
        if (DocumentConverter.FindBrowser() is not null) return;
        using var step = Process.Start(new ProcessStartInfo("sh", $"\"{Path.Combine(RepoDir(), "stubs", "engines", "register-engines.sh")}\"") { UseShellExecute = false })!;
        step.WaitForExit();
        Assert.NotNull(DocumentConverter.FindBrowser());
    }

    private static string RepoDir([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));
}

public sealed class CoreConversionTests : IClassFixture<ConversionEngines>, IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tr-conv-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // A title in bold 18pt, a red run, an "auto" coloured run, a hidden run and a table.
    private string Docx()
    {
        var path = Path.Combine(_dir, "contract.docx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Put(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
        Put("[Content_Types].xml", """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>""");
        Put("_rels/.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>""");
        Put("word/document.xml", """
            <w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>
            <w:p><w:r><w:rPr><w:b/><w:sz w:val="36"/></w:rPr><w:t>Supply Agreement</w:t></w:r></w:p>
            <w:p><w:r><w:rPr><w:color w:val="c00000"/></w:rPr><w:t xml:space="preserve">Red terms </w:t></w:r><w:r><w:rPr><w:color w:val="auto"/></w:rPr><w:t>plain</w:t></w:r><w:r><w:rPr><w:vanish/></w:rPr><w:t>Hidden note</w:t></w:r></w:p>
            <w:tbl><w:tr><w:tc><w:p><w:r><w:t>Supplier</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>Buyer</w:t></w:r></w:p></w:tc></w:tr></w:tbl>
            </w:body></w:document>
            """);
        return path;
    }

    // The first page's text as Core's own parser reads it, without spaces.
    private static string PageText(string pdf)
    {
        var file = PdfFile.Open(pdf);
        return string.Concat(new ContentReader(file).Read(file.Pages[0]).Glyphs.Select(g => g.Value)).Replace(" ", "");
    }

    [Theory]
    [InlineData(ConversionEngine.BuiltIn)]
    [InlineData(ConversionEngine.LibreOffice)]
    public void DocxBecomesAPdfWithItsText(ConversionEngine engine)
    {
        var pdf = Path.Combine(_dir, "out", "contract.pdf");
        Assert.Equal(engine, DocumentConverter.ToPdf(Docx(), pdf, [engine]).Engine);
        var text = PageText(pdf);
        Assert.Contains("SupplyAgreement", text);
        Assert.Contains("Redtermsplain", text);
        Assert.Contains("Supplier", text);
        Assert.Contains("Buyer", text);
        Assert.DoesNotContain("Hidden", text);
    }

    [Fact]
    public void OldWordFileIsPreparedThroughLibreOfficeInAFolderOfItsOwn()
    {
        // The .doc is made from the .docx by LibreOffice itself, with a throw-away profile.
        using (var lo = Process.Start(new ProcessStartInfo("soffice",
            $"-env:UserInstallation={new Uri(Path.Combine(_dir, "lo") + "/").AbsoluteUri} --headless --convert-to doc --outdir \"{_dir}\" \"{Docx()}\"") { UseShellExecute = false })!)
            lo.WaitForExit();
        string pdf;
        using (var prepared = DocumentConverter.Prepare(Path.Combine(_dir, "contract.doc")))
        {
            pdf = prepared.PdfPath;
            Assert.Contains("SupplyAgreement", PageText(pdf));
        }
        Assert.False(File.Exists(pdf));
    }

    [Fact]
    public void NonWordAndPasswordSealedFilesAreReportedAsSuch()
    {
        var notes = Path.Combine(_dir, "notes.docx");
        File.WriteAllText(notes, "only some text");
        // A password-sealed .docx is an OLE compound file, not a zip.
        var sealedDocx = Path.Combine(_dir, "sealed.docx");
        File.WriteAllBytes(sealedDocx, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, .. new byte[504]]);
        var output = Path.Combine(_dir, "out.pdf");

        Assert.Equal(Localizer.NotAWordFile("notes.docx"), Assert.Throws<InvalidOperationException>(() => DocumentConverter.ToPdf(notes, output)).Message);
        Assert.Equal(Localizer.WordPasswordProtected("sealed.docx"), Assert.Throws<InvalidOperationException>(() => DocumentConverter.ToPdf(sealedDocx, output)).Message);
    }

    [Fact]
    public void HtmlKeepsTheRunFormatting()
    {
        var html = DocxToHtml.Convert(Docx());
        Assert.Contains("font-size:18pt;font-weight:bold;\">Supply Agreement</span>", html);
        Assert.Contains("font-size:11pt;color:#C00000;\">Red terms </span>", html);
        Assert.Contains("font-size:11pt;\">plain</span>", html); // "auto" is no colour
        Assert.DoesNotContain("Hidden note", html);
    }

    [Fact]
    public void PdfPathForNeverReusesAnExistingFile()
    {
        var doc = Path.Combine(_dir, "report.docx");
        Assert.Equal(Path.Combine(_dir, "report.pdf"), DocumentConverter.PdfPathFor(doc));
        File.WriteAllText(Path.Combine(_dir, "report.pdf"), "");
        Assert.Equal(Path.Combine(_dir, "report (2).pdf"), DocumentConverter.PdfPathFor(doc));
    }
}
