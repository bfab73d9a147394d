/*
 * Signs or stamps generated PDFs with a SignEngine whose profile, templates and history all sit in
 * the temp folder, then reads the written file back with Core's parser to check where images and
 * text landed. Helpers append raw incremental updates that add form fields or a signed signature
 * field, and qpdf and ImageMagick's convert make cross-reference-stream, encrypted and PNG inputs.
 * The tests cover the signed copy's name and history entry, placement in two columns and by a
 * remembered template, form-field filling, updates that keep the source bytes unchanged, encrypted
 * input, and PNG decoding and rejection.
 */
using System.Text;
using TalreRia.Core;
using TalreRia.Core.Pdf;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

public sealed class CoreSignTests : TempFolder
{
    /// <summary>An engine whose profile, templates and history live in the temp folder.</summary>
    private SignEngine Engine() =>
        new(TestProfile.Acme(P("sig.png")), new TemplateStore(P("templates.json")), new SigningHistory(P("history.jsonl")));

    /// <summary>The agreement with a date line under our signatory.</summary>
    private string Agreement(string name = "agreement.pdf") =>
        TestPdf.Write(P(name), TestPdf.Agreement("Beta Industries Ltd", new TestPdf.Line(60, 505, "Date: ______________")));

    /// <summary>
    /// NoReview skips the rules review, and the fixed date makes the stamped text the predictable
    /// "12.03.2025".
    /// </summary>
    private static readonly SignOptions Options = new() { NoReview = true, Date = new DateOnly(2025, 3, 12) };

    /// <summary>The first page of a written file, read back by Core's own parser.</summary>
    private static (PdfFile Doc, PageContent Page, PageInfo Info) Read(string path, string? password = null)
    {
        var doc = PdfFile.Open(path, password);
        // Info carries the page's mapping from PDF coordinates to the view coordinates the parsed
        // content uses.
        return (doc, new ContentReader(doc).Read(doc.Pages[0]), doc.Pages[0].Info);
    }

    private static bool HasImageAt(PageContent page, PageInfo info, PdfRect rect) =>
        page.Images.Any(v => v.IntersectionArea(info.ToView(rect)) > 0.5 * v.Area);

    /// <summary>The first glyph of <paramref name="text"/> as drawn (one glyph a character in these files).</summary>
    private static TextGlyph? FirstGlyphOf(PageContent page, string text)
    {
        // Because each character is one glyph, the index in the joined string is also the glyph's
        // index.
        int at = string.Concat(page.Glyphs.Select(g => g.Value)).IndexOf(text, StringComparison.Ordinal);
        return at < 0 ? null : page.Glyphs[at];
    }

    [Fact]
    public void Sign_WritesTheCopyWithSignatureAndDate_AndRecordsHistory()
    {
        var pdf = Agreement();
        var r = Engine().Sign(pdf, Options);

        Assert.Equal(SignStatus.Signed, r.Status);
        // The copy is written beside the source, named after it with the suffix shown.
        Assert.Equal(P("agreement (signed with Jalvivio).pdf"), r.OutputPath);
        // The source carries no digital signature, so the copy is rewritten in full rather than as
        // an incremental update.
        Assert.False(r.Incremental);
        var (_, page, info) = Read(r.OutputPath!);
        var sig = r.Analysis!.Stamps.Single(s => s.Kind == StampKind.Signature);
        Assert.True(HasImageAt(page, info, sig.Rect));
        // the date goes on the date line under the signature
        var date = FirstGlyphOf(page, "12.03.2025");
        Assert.NotNull(date);
        // The date's baseline must lie within 3 units of the date line drawn at (60, 505).
        Assert.InRange(date.StartY, info.ToView(60, 505).Y - 3, info.ToView(60, 505).Y + 3);
        var entry = Assert.Single(new SigningHistory(P("history.jsonl")).Read());
        Assert.Equal(r.OutputPath, entry.Output);
        // History records the hash of the source file, not of the signed copy.
        Assert.Equal(SigningHistory.Sha256Of(pdf), entry.Sha256);
    }

    [Fact]
    public void Sign_InATwoColumnBlock_StampsOnOurOwnLine()
    {
        // one signature line a party on one baseline, ours on the left: 24 underscores of 11-pt Helvetica are 146.8 pt
        TestPdf.Line[] block = [
            new(60, 600, "For the Provider:"), new(280, 600, "For the Customer:"),
            new(60, 585, "Acme Trading sp. z o.o."), new(280, 585, "Beta Industries Ltd"),
            new(60, 570, "Jan Kowalski"), new(280, 570, "Anna Nowak"),
            new(60, 540, new string('_', 24)), new(280, 540, new string('_', 24))];
        var r = Engine().Sign(TestPdf.Write(P("columns.pdf"), block), Options);

        Assert.Equal(SignStatus.Signed, r.Status);
        var sig = r.Analysis!.Stamps.Single(s => s.Kind == StampKind.Signature).Rect;
        // The left line runs from x = 60 to 60 + 146.8 = 206.8, so the signature must not reach
        // the Customer's line at x = 280.
        Assert.True(sig.Left >= 60 && sig.Right <= 206.8, $"{sig.Left}–{sig.Right}");
    }

    [Fact]
    public void Apply_WritesExactlyTheGivenTextStamp()
    {
        var pdf = Agreement();
        var engine = Engine();
        var stamp = new Stamp { Kind = StampKind.Text, Page = 1, Rect = new PdfRect(300, 200, 150, 12), Text = "Approved (12.03.2025)", FontSize = 12, Serif = true };
        // Apply writes the given stamps as they are, using an analysis made beforehand. The with
        // expression copies Options with an output path added.
        var r = engine.Apply(pdf, [stamp], engine.Analyze(pdf, Options), Options with { OutputPath = P("out.pdf") });

        Assert.Equal(SignStatus.Signed, r.Status);
        var (_, page, info) = Read(P("out.pdf"));
        // A text stamp draws glyphs only and adds no image.
        Assert.Empty(page.Images);
        var text = FirstGlyphOf(page, "Approved (12.03.2025)");
        Assert.NotNull(text);
        // The drawn text has to overlap the stamp's rectangle once it is mapped into view
        // coordinates.
        Assert.True(text.Box.IntersectionArea(info.ToView(stamp.Rect)) > 0);
    }

    [Fact]
    public void RememberPlacement_ThenTheSameCounterpartyIsPlacedByTemplate()
    {
        // Both invoices differ only in their number, so what is remembered for the first one
        // should apply to the second.
        TestPdf.Line[] Invoice(string no) => [new(72, 760, "Invoice " + no, 14), new(72, 730, "Seller: Other Corp Ltd, NIP 526-104-08-28"), new(72, 715, "Buyer: Acme Trading sp. z o.o."), new(350, 300, "Received by")];
        TestPdf.Write(P("inv1.pdf"), Invoice("1/2025"));
        TestPdf.Write(P("inv2.pdf"), Invoice("2/2025"));
        var engine = Engine();
        // Before anything is remembered, the second invoice is placed by some method other than a
        // template.
        Assert.NotEqual(PlacementMethod.Template, engine.Analyze(P("inv2.pdf"), Options).Chosen?.Method);

        // Remembers page 1 and this rectangle for the first invoice's counterparty.
        engine.RememberPlacement(P("inv1.pdf"), 1, new PdfRect(350, 240, 120, 45));
        var a = engine.Analyze(P("inv2.pdf"), Options);

        Assert.Equal(PlacementMethod.Template, a.Chosen?.Method);
        var rect = a.Stamps.Single().Rect;
        // Values are rounded so that small floating-point differences from the coordinate mapping
        // do not fail the comparison.
        Assert.Equal((350, 240, 120, 45), (Math.Round(rect.Left), Math.Round(rect.Bottom), Math.Round(rect.Width), Math.Round(rect.Height)));
    }

    /// <summary>Appends an update that adds objects 6, 7, … and makes those with /FT the form's fields.</summary>
    private static void AddFields(string path, params string[] objects)
    {
        var old = File.ReadAllBytes(path);
        var text = Encoding.ASCII.GetString(old);
        // 9 is the length of "startxref"; the number after the last one is the old cross-reference
        // offset, which the update's trailer chains back to with /Prev.
        var prev = text.Substring(text.LastIndexOf("startxref") + 9).Trim().Split('\n')[0];
        // Only the objects with /FT are listed in /Fields. For the digital signature helper,
        // object 6 is the field and object 7 the signature dictionary it points to, so Fields is
        // [6 0 R].
        var fields = string.Join(" ", objects.Select((o, i) => o.Contains("/FT") ? $"{6 + i} 0 R" : null).Where(f => f != null));
        var update = new StringBuilder();
        var offsets = new List<int>();
        // A new version of object 1 replaces the catalog and adds the AcroForm. It keeps /Pages 2
        // 0 R, and the widgets point to page object 4, so the source file must number its objects
        // that way.
        foreach (var (obj, num) in objects.Select((o, i) => (o, 6 + i)).Prepend(($"<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [{fields}] /SigFlags 3 >> >>", 1)))
        {
            // The text is ASCII, so the builder's length in chars equals its length in bytes, and
            // old.Length plus that gives each object's byte offset in the final file.
            offsets.Add(old.Length + update.Length);
            update.Append($"{num} 0 obj\n{obj}\nendobj\n");
        }
        int xref = old.Length + update.Length;
        // There are two subsections, object 1 alone and then objects 6 onward. Each entry is a
        // ten-digit offset, a five-digit generation and "n", padded to the 20 bytes the xref table
        // format needs.
        update.Append($"xref\n1 1\n{offsets[0]:D10} 00000 n \n6 {objects.Length}\n");
        foreach (var o in offsets.Skip(1)) update.Append($"{o:D10} 00000 n \n");
        // /Size is one past the highest object number: with two added objects (6 and 7) it is 8.
        update.Append($"trailer\n<< /Size {6 + objects.Length} /Root 1 0 R /Prev {prev} >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(path, [.. old, .. Encoding.ASCII.GetBytes(update.ToString())]);
    }

    /// <summary>Gives the PDF a signed signature field, as a digitally signed file has.</summary>
    private static void AddDigitalSignature(string path) => AddFields(path,
        "<< /FT /Sig /T (Signature1) /Type /Annot /Subtype /Widget /Rect [0 0 0 0] /P 4 0 R /V 7 0 R >>",
        "<< /Type /Sig /Filter /Adobe.PPKLite /ByteRange [0 10 20 30] /Contents <0000> >>");

    [Fact]
    public void TextStampForAFormField_FillsTheFieldInsteadOfDrawing()
    {
        var pdf = Agreement();
        // Adds a single text field named "date" whose widget lies on page object 4.
        AddFields(pdf, "<< /FT /Tx /T (date) /Type /Annot /Subtype /Widget /Rect [100 500 200 515] /P 4 0 R >>");
        var engine = Engine();
        var stamp = new Stamp { Kind = StampKind.Text, Page = 1, Rect = new PdfRect(100, 500, 100, 12), Text = "12.03.2025", FormFieldName = "date" };
        var r = engine.Apply(pdf, [stamp], engine.Analyze(pdf, Options), Options with { OutputPath = P("out.pdf") });

        Assert.Equal(SignStatus.Signed, r.Status);
        var (doc, page, _) = Read(P("out.pdf"));
        // The value is stored in the field, not drawn into the page's content.
        Assert.Null(FirstGlyphOf(page, "12.03.2025"));
        Assert.Equal("12.03.2025", PdfForm.Fields(doc).Single(f => f.Name == "date").TextValue);
        // the widget's appearance shows the value
        var widget = doc.Resolve(doc.Get<PdfArray>(doc.Get<PdfDict>(doc.Catalog, "AcroForm"), "Fields")![0]) as PdfDict;
        var look = doc.Get<PdfStream>(doc.Get<PdfDict>(widget, "AP"), "N");
        // The widget's normal appearance stream must show the value as text.
        Assert.Contains("(12.03.2025) Tj", Encoding.ASCII.GetString(doc.DecodeStream(look!)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DigitallySignedInput_GetsAnIncrementalUpdate(bool xrefStream)
    {
        var pdf = Agreement();
        AddDigitalSignature(pdf);
        // qpdf rewrites the file with object streams, so its last cross-reference section becomes
        // a stream.
        if (xrefStream) Tool.Run("qpdf", $"--object-streams=generate --replace-input \"{pdf}\"");
        var r = Engine().Sign(pdf, Options);

        Assert.Equal(SignStatus.Signed, r.Status);
        Assert.True(r.Incremental);
        var source = File.ReadAllBytes(pdf);
        var output = File.ReadAllBytes(r.OutputPath!);
        // An incremental update leaves every source byte in place and only appends.
        Assert.True(output.Length > source.Length && output.AsSpan(0, source.Length).SequenceEqual(source));
        // the update's cross-reference section is of the same kind as the source's last one
        Assert.Equal(xrefStream, !Encoding.ASCII.GetString(output, source.Length, output.Length - source.Length).Contains("trailer"));
        var (doc, page, info) = Read(r.OutputPath!);
        // The source's signature field keeps its value after the update.
        Assert.Contains(PdfForm.Fields(doc), f => f.Type == "Sig" && f.HasValue);
        Assert.True(HasImageAt(page, info, r.Analysis!.Stamps.First().Rect));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EncryptedSource_IsSignedWithItsPassword(bool digitallySigned)
    {
        var pdf = Agreement("plain.pdf");
        if (digitallySigned) AddDigitalSignature(pdf);
        // qpdf encrypts with user password "user", owner password "owner" and 128-bit AES.
        Tool.Run("qpdf", $"--encrypt user owner 128 --use-aes=y -- \"{pdf}\" \"{P("locked.pdf")}\"");
        var r = Engine().Sign(P("locked.pdf"), Options with { Password = "user" });

        Assert.Equal(SignStatus.Signed, r.Status);
        // Only the digitally signed source gets an incremental update; the other source is
        // rewritten.
        Assert.Equal(digitallySigned, r.Incremental);
        // A rewritten copy is decrypted; an update keeps the source's encryption, and what it adds opens with the password.
        Assert.Equal(digitallySigned, PdfFile.Open(File.ReadAllBytes(r.OutputPath!), digitallySigned ? "user" : null).IsEncrypted);
        // The updated file stays encrypted, so opening it without the password throws.
        if (digitallySigned) Assert.Throws<PdfPasswordException>(() => PdfFile.Open(r.OutputPath!));
        var (_, page, info) = Read(r.OutputPath!, digitallySigned ? "user" : null);
        Assert.True(HasImageAt(page, info, r.Analysis!.Stamps.First().Rect));
        Assert.NotNull(FirstGlyphOf(page, "12.03.2025"));
    }

    [Fact]
    public void SignatureImage_RejectsNonPngBrokenAndEmpty()
    {
        // These bytes lack the PNG signature, so loading fails with the not-PNG message.
        File.WriteAllBytes(P("x.jpg"), [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 74, 70, 73, 70, 0]);
        Assert.Equal(Localizer.ImageNotPng, Assert.Throws<InvalidDataException>(() => SignatureImage.Load(P("x.jpg"))).Message);
        var png = new SignatureImage(1, 1, [0, 0, 0, 255]).ToPng();
        // Cutting 20 bytes off the end of a valid 1×1 PNG makes a file that starts as a PNG but is
        // broken.
        File.WriteAllBytes(P("cut.png"), png.AsSpan(0, png.Length - 20).ToArray());
        Assert.Equal(Localizer.ImageBroken, Assert.Throws<InvalidDataException>(() => SignatureImage.Load(P("cut.png"))).Message);
        // white and transparent pixels are no signature
        Assert.Equal(Localizer.ImageEmpty, Assert.Throws<InvalidDataException>(() => new SignatureImage(2, 1, [255, 255, 255, 255, 0, 0, 0, 0])).Message);
    }

    /// <summary>PNG colour types, depths and row filters, made by ImageMagick, decode to the pixels ImageMagick reads.</summary>
    [Theory]
    [InlineData("PNG8:")]                                                                   // palette with tRNS
    [InlineData("-colorspace Gray -depth 2 -define png:color-type=0 -define png:bit-depth=2 PNG:")]
    [InlineData("-colorspace Gray -define png:color-type=4 -define png:bit-depth=16 PNG:")] // 16-bit grey + alpha
    [InlineData("-background white -flatten -transparent white -define png:color-type=2 PNG:")] // RGB with tRNS
    [InlineData("-define png:color-type=6 PNG:")]
    [InlineData("-interlace PNG PNG:")]
    public void SignatureImage_DecodesPngVariants(string how)
    {
        // a 32×12 plasma whose left quarter is transparent; filter 5 lets each row pick its own filter
        Tool.Run("convert", $"-size 32x12 -seed 7 plasma:fractal -alpha set -region 8x12+0+0 -alpha transparent +region PNG32:\"{P("src.png")}\"");
        // Each option string ends with a format prefix such as "PNG:", which joins directly onto
        // the output path.
        Tool.Run("convert", $"\"{P("src.png")}\" -define png:compression-filter=5 {how}\"{P("v.png")}\"");
        // Interlaced PNGs are rejected with their own message instead of being decoded.
        if (how.StartsWith("-interlace"))
        {
            Assert.Equal(Localizer.ImageInterlaced, Assert.Throws<InvalidDataException>(() => SignatureImage.Load(P("v.png"))).Message);
            return;
        }
        // ImageMagick's own decoding to raw 8-bit RGBA is the reference the loader's pixels are
        // compared with.
        Tool.Run("convert", $"\"{P("v.png")}\" -depth 8 \"rgba:{P("v.rgba")}\"");
        var expected = File.ReadAllBytes(P("v.rgba"));
        var image = SignatureImage.Load(P("v.png"));

        Assert.Equal((32, 12), (image.Width, image.Height));
        Assert.Equal(expected.Length, image.Rgba.Length);
        // colour under a fully transparent pixel does not matter; 16-bit samples may round either way
        for (int i = 0; i < expected.Length; i += 4)
            for (int k = expected[i + 3] == 0 ? 3 : 0; k < 4; k++)
                Assert.InRange(image.Rgba[i + k] - expected[i + k], -1, 1);
    }
}
