/*
 * Drives SignEngine.Analyze and the PDF reading beneath it. Engine returns a profile with our own
 * tax number, and Agreement writes a page naming both parties with their tax numbers.
 * AssertOurLine is the shared check that the single stamp lies on page 1, on our line. Encrypted
 * copies are made with qpdf, one of them rebuilt from qpdf's JSON form. The remaining tests feed
 * fixed inputs with known answers to the vocabulary, the page geometry, the key derivation and the
 * glyph-name reader.
 */
using TalreRia.Core;
using TalreRia.Core.Pdf;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

/// <summary>Core, part 1: reading a PDF (pages, encodings, encryption) and finding our signature place.</summary>
public sealed class CoreAnalyzeTests : TempFolder
{
    private static SignEngine Engine()
    {
        var profile = TestProfile.Acme();
        // Our own tax number, in the same dashed form the agreement uses for us.
        profile.TaxIds = ["525-000-11-22"];
        return new(profile);
    }

    /// <summary>The agreement with both parties' tax numbers.</summary>
    private string Agreement() => TestPdf.Write(P("agreement.pdf"),
        TestPdf.Agreement("Beta Industries Ltd, VAT ID PL 9876543210", new TestPdf.Line(60, 725, "Acme Trading sp. z o.o., NIP 525-000-11-22")));

    private static void AssertOurLine(DocumentAnalysis a)
    {
        Assert.Equal(SignStatus.Signed, a.Status);
        Assert.Equal(PlaceOwner.Me, a.Chosen!.Owner);
        var stamp = Assert.Single(a.Stamps);
        Assert.Equal(1, stamp.Page);
        // resting on our line (y 540), inside its ends (x 60 to about 207)
        Assert.InRange(540, stamp.Rect.Bottom, stamp.Rect.Top);
        Assert.True(stamp.Rect.Left >= 60 && stamp.Rect.Right <= 210, stamp.Rect.ToString());
    }

    [Fact]
    public void Analyze_PlacesTheSignatureOnOurLineAndNotTheOtherParty()
    {
        var a = Engine().Analyze(Agreement());

        AssertOurLine(a);
        // 595 points is the width of an A4 page.
        Assert.Equal(595, Assert.Single(a.Pages).ViewWidth);
        // The other party's place, lower on the page than ours, is found as well but marked Other.
        Assert.Contains(a.Candidates, c => c.Owner == PlaceOwner.Other && c.SignatureRect.Top < 420);
        // The counterparty is the other side's whole line. Its key is "tax:" plus the VAT ID
        // lowercased with the space removed, so "PL 9876543210" becomes "pl9876543210".
        Assert.Equal("Beta Industries Ltd, VAT ID PL 9876543210", a.Counterparty);
        // the other side's tax number is a key; ours is left out
        Assert.Equal(["tax:pl9876543210"], a.CounterpartyKeys);
    }

    [Theory]
    [InlineData("256", "user", true)]                   // AES-256, revision 6, user password
    [InlineData("128 --use-aes=y", "owner", true)]      // AES-128, revision 4, owner password
    [InlineData("128 --use-aes=n", "user", true)]       // RC4-128, revision 3
    [InlineData("256", "wrong", false)]
    [InlineData("128 --use-aes=n", null, false)]
    public void Analyze_OpensAnEncryptedPdfOnlyWithItsPassword(string encryption, string? password, bool opens)
    {
        var encrypted = Path.Combine(_dir, "encrypted.pdf");
        // --allow-weak-crypto lets qpdf write the RC4 case, and --object-streams=generate puts
        // objects into compressed object streams inside the encrypted file.
        Tool.Run("qpdf", $"--allow-weak-crypto --object-streams=generate --encrypt user owner {encryption} -- \"{Agreement()}\" \"{encrypted}\"");

        var a = Engine().Analyze(encrypted, new SignOptions { Password = password });

        if (opens) AssertOurLine(a);
        else
        {
            Assert.True(a.PasswordProblem);
            Assert.Equal(SignStatus.Failed, a.Status);
            // No password and a wrong password both set PasswordProblem, but each gives its own
            // message.
            Assert.Equal(password == null ? Localizer.PdfNeedsPassword : Localizer.PdfWrongPassword, a.Message);
        }
    }

    [Fact]
    public void Analyze_OpensAnEncryptedPdfWhoseCatalogIsInAnObjectStream()
    {
        // qpdf keeps an encrypted file's catalog out of object streams, so the file gets a copy of
        // the catalog (6 0 R) that qpdf does compress, and its trailer is turned to the copy.
        Tool.Run("qpdf", $"--json-output \"{Agreement()}\" \"{P("agreement.json")}\"");
        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(P("agreement.json")))!;
        // The /Copy entry gives object 6 a reference from the catalog, so that it is written into
        // the file.
        json["qpdf"]![1]!["obj:1 0 R"]!["value"]!["/Copy"] = "6 0 R";
        json["qpdf"]![1]!["obj:6 0 R"] = System.Text.Json.Nodes.JsonNode.Parse("""{"value":{"/Type":"/Catalog","/Pages":"2 0 R"}}""");
        File.WriteAllText(P("copy.json"), json.ToJsonString());
        Tool.Run("qpdf", $"--json-input \"{P("copy.json")}\" --object-streams=generate --encrypt user owner 256 -- \"{P("encrypted.pdf")}\"");
        // Latin1 maps each byte to one character and back, so the binary streams come through the
        // string replace unchanged.
        var bytes = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(P("encrypted.pdf")));
        // "1 0 R" and "6 0 R" have the same length, so every byte offset in the cross-reference
        // data stays correct.
        File.WriteAllBytes(P("encrypted.pdf"), System.Text.Encoding.Latin1.GetBytes(bytes.Replace("/Root 1 0 R", "/Root 6 0 R")));

        AssertOurLine(Engine().Analyze(P("encrypted.pdf"), new SignOptions { Password = "user" }));
    }

    [Fact]
    public void Analyze_ALineWithTextWrittenAcrossItIsNoPlace()
    {
        // The 7-point "not applicable" sits at y 203, three points above the signature line at y
        // 200, so it runs across that line.
        var a = Engine().Analyze(TestPdf.Write(P("crossed.pdf"), TestPdf.Agreement("Beta Industries Ltd",
            new TestPdf.Line(60, 200, "Signature: ________________________"), new TestPdf.Line(150, 203, "not applicable", 7))));

        // No candidate may lie below y 300, so the crossed line at y 200 is not offered at all.
        Assert.DoesNotContain(a.Candidates, c => c.SignatureRect.Bottom < 300);
    }

    [Theory]
    [InlineData("Лицензиат:", "Customer", "Customer")]        // the licensor's stem does not take in the licensee
    [InlineData("Ліцензіар:", "Provider", "Provider")]
    [InlineData("Замовник зобов'язується", null, "Customer")] // a clause about the customer, not a label
    public void Vocabulary_TellsTheSideALabelNamesFromTheSidesATextMentions(string text, string? label, string mentioned)
    {
        // HeadingRole gives the side a label names, or null for text that is not a label; Roles
        // gives each side the text mentions.
        Assert.Equal(label, Core.Detection.Vocabulary.HeadingRole(text)?.Side.ToString());
        Assert.Equal([mentioned], Core.Detection.Vocabulary.Roles(text).Select(r => r.Side.ToString()));
    }

    [Theory]
    [InlineData(0, 10, 320)]   // the corner shown top-left: user (left, top) at no rotation
    [InlineData(90, 10, 20)]   // turned clockwise: (left, bottom)
    [InlineData(180, 210, 20)]
    [InlineData(270, 210, 320)]
    public void PageInfo_MapsUserSpaceToTheShownPageAndBack(int rotation, double cornerX, double cornerY)
    {
        var crop = new PdfRect(10, 20, 200, 300);
        // The crop box starts at (10, 20) and is 200 wide and 300 high, inside a US Letter media
        // box. At 0° the top-left corner shown is (10, 20 + 300) = (10, 320); at 180° it is (10 +
        // 200, 20) = (210, 20).
        var info = new PageInfo(1, new PdfRect(0, 0, 612, 792), crop, rotation);

        // A rotation of 90 or 270 swaps the shown width and height.
        Assert.Equal(rotation is 90 or 270 ? (300, 200) : (200, 300), (info.ViewWidth, info.ViewHeight));
        var (x, y) = info.ToView(cornerX, cornerY);
        Assert.Equal((0, 0), (Math.Round(x, 6), Math.Round(y, 6)));
        var r = new PdfRect(30, 50, 40, 25);
        // A rectangle mapped to the view and back must come out the same to six decimals.
        var back = info.FromView(info.ToView(r));
        Assert.Equal((r.Left, r.Bottom, r.Width, r.Height), (Math.Round(back.Left, 6), Math.Round(back.Bottom, 6), Math.Round(back.Width, 6), Math.Round(back.Height, 6)));
    }

    /// <summary>Encryption dictionaries and an encrypted /Title ("Jalvivio", object 2) written by qpdf 11.3 with user "user" and owner "owner".</summary>
    [Theory]
    [InlineData("/V 2 /R 3 /Length 128 /P -4 /O <0ba3835f88f90388e74e54584125ce142be0de24c6b0d37746e075b891756671> /U <d798239dd347dc3afe3dd10515bb58430122456a91bae5134273a6db134c87c4>",
        "7c83ca09bb203bef")]
    [InlineData("/V 5 /R 6 /Length 256 /P -4 /CF << /StdCF << /CFM /AESV3 /Length 32 >> >> /StmF /StdCF /StrF /StdCF " +
                "/O <8af81a1149eb955509655625455ff7925c82ad8272dac8a21ea1906a418c78a535b514c4a23c8a1028f59ec25124fed5> " +
                "/U <4a0ac4a593c7d617ed8280a023a94b1d48bedd8045ca157be6a6d0c468c652a001721ec4f9928c9ac2ba5c493625b857> " +
                "/OE <5fe368e50d10b122c917a1d321451a6b83d979591441ea374fc654bf9a4f35fb> /UE <6e1b56c9c23757aa80a2bd6602d4806aea0a1ea552e26743839501b5662ba496>",
        "baa35aa813a37bf0d7ca054e700ee8af02dda6c5b75c6b521fce097e4f367ba9")]
    public void PdfSecurity_DerivesTheFileKeyOfAKnownVector(string entries, string title)
    {
        var encrypt = (PdfDict)new PdfParser(System.Text.Encoding.ASCII.GetBytes($"<< /Filter /Standard {entries} >>")).ReadObject()!;
        byte[] id = [0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff];
        // Turns the hex text into bytes, two digits per byte.
        byte[] cipher = Enumerable.Range(0, title.Length / 2).Select(i => Convert.ToByte(title.Substring(2 * i, 2), 16)).ToArray();

        foreach (var password in new[] { "user", "owner" })
        {
            // The user and the owner password must each give a key that decrypts object 2's string
            // to "Jalvivio". Any other password throws PdfPasswordException.
            var security = PdfSecurity.Create(encrypt, id, password, o => o);
            Assert.Equal("Jalvivio", System.Text.Encoding.ASCII.GetString(security.DecryptString(cipher, 2, 0)));
        }
        Assert.Throws<PdfPasswordException>(() => PdfSecurity.Create(encrypt, id, "guess", o => o));
    }

    /// <summary>
    /// The cases cover a plain named glyph and an afii name, plus a uni name that gives two code
    /// points. They also cover a u name above the basic plane, a ligature split at "_" with its
    /// ".alt" suffix dropped, and an unknown name that gives null.
    /// </summary>
    [Theory]
    [InlineData("Eacute", "É")]
    [InlineData("afii10071", "ё")]
    [InlineData("uni00410308", "A\u0308")]
    [InlineData("u1F600", "\U0001F600")]
    [InlineData("f_i.alt", "fi")]
    [InlineData("g123", null)]
    public void PdfEncodings_ReadsGlyphNamesByTheAdobeGlyphListRules(string name, string? text) =>
        Assert.Equal(text, PdfEncodings.FromGlyphName(name));
}
