/*
 * Converts the sample Word document to PDF or HTML through Core and checks the result: the first
 * page's text as Core's PDF parser reads it, run formatting in the HTML, the messages for files
 * that are not Word documents, and the name picked for a new PDF. The .doc case uses LibreOffice
 * both to make its input and to convert it.
 */
namespace TalreRia.Tests;

using TalreRia.Core;
using TalreRia.Core.Conversion;
using TalreRia.Core.Pdf;
using TalreRia.Tests.Helpers;
using Xunit;

/// <summary>
/// _dir and P are inherited from TempFolder, and the ConversionEngines fixture is shared by every
/// test in the class.
/// </summary>
public sealed class CoreConversionTests : TempFolder, IClassFixture<ConversionEngines>
{
    // A title in bold 18pt, a red run, an "auto" coloured run, a hidden run, a table and a running header.
    private string Docx() => TestDocx.Write(P("contract.docx"));

    // The first page's text as Core's own parser reads it, without spaces.
    private static string PageText(string pdf)
    {
        var file = PdfFile.Open(pdf);
        // Spaces are removed so words are compared joined: the runs "Red terms " and "plain" are
        // checked as "Redtermsplain".
        return string.Concat(new ContentReader(file).Read(file.Pages[0]).Glyphs.Select(g => g.Value)).Replace(" ", "");
    }

    [Theory]
    [InlineData(ConversionEngine.BuiltIn)]
    [InlineData(ConversionEngine.LibreOffice)]
    public void DocxBecomesAPdfWithItsText(ConversionEngine engine)
    {
        var pdf = Path.Combine(_dir, "out", "contract.pdf");
        // Passing a list of one engine makes the converter use only that engine, and the result's
        // Engine says which one ran.
        Assert.Equal(engine, DocumentConverter.ToPdf(Docx(), pdf, [engine]).Engine);
        var text = PageText(pdf);
        Assert.Contains("SupplyAgreement", text);
        Assert.Contains("Redtermsplain", text);
        Assert.Contains("Supplier", text);
        Assert.Contains("Buyer", text);
        // The hidden run must not reach the PDF.
        Assert.DoesNotContain("Hidden", text);
    }

    [Fact]
    public void OldWordFileIsPreparedThroughLibreOfficeInAFolderOfItsOwn()
    {
        // The .doc is made from the .docx by LibreOffice itself, with a throw-away profile.
        Tool.Run("soffice", $"-env:UserInstallation={new Uri(Path.Combine(_dir, "lo") + "/").AbsoluteUri} --headless --convert-to doc --outdir \"{_dir}\" \"{Docx()}\"");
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

        // Both failures throw InvalidOperationException, and the message names only the file's
        // name, not its full path.
        Assert.Equal(Localizer.NotAWordFile("notes.docx"), Assert.Throws<InvalidOperationException>(() => DocumentConverter.ToPdf(notes, output)).Message);
        Assert.Equal(Localizer.WordPasswordProtected("sealed.docx"), Assert.Throws<InvalidOperationException>(() => DocumentConverter.ToPdf(sealedDocx, output)).Message);
    }

    [Fact]
    public void HtmlKeepsTheRunFormatting()
    {
        var html = DocxToHtml.Convert(Docx());
        // Each span's style lists the size, then the weight, then the colour, so the whole string
        // can be matched.
        Assert.Contains("font-size:18pt;font-weight:bold;\">Supply Agreement</span>", html);
        Assert.Contains("font-size:11pt;color:#C00000;\">Red terms </span>", html);
        Assert.Contains("font-size:11pt;\">plain</span>", html); // "auto" is no colour
        Assert.DoesNotContain("Hidden note", html);
        // The running header becomes the content of the page's top-left margin box.
        Assert.Contains("@top-left{content:\"Running header\"", html);
    }

    [Fact]
    public void PdfPathForNeverReusesAnExistingFile()
    {
        var doc = Path.Combine(_dir, "report.docx");
        Assert.Equal(Path.Combine(_dir, "report.pdf"), DocumentConverter.PdfPathFor(doc));
        File.WriteAllText(Path.Combine(_dir, "report.pdf"), "");
        // Once report.pdf exists, the next free name gets " (2)" before the extension.
        Assert.Equal(Path.Combine(_dir, "report (2).pdf"), DocumentConverter.PdfPathFor(doc));
    }
}
