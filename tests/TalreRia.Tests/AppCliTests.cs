using System.IO.Compression;
using TalreRia.Core;
using TalreRia.Core.Detection;
using TalreRia.Core.Telemetry;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

/// <summary>
/// "App, part 1": the built TalreRia.exe from the command line (sign, topdf, probe, an unknown
/// command) with a temp profile, and the usage events' redaction.
/// </summary>
public sealed class AppCliTests : IClassFixture<ConversionEngines>, IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tr-app1-" + Guid.NewGuid().ToString("N"))).FullName;

    private string Home => Path.Combine(_dir, "home");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A set-up profile: a signatory, a company and signature.png (a dark stroke) beside it.</summary>
    private void SetUp()
    {
        new SignerProfile
        {
            Company = "Acme Trading sp. z o.o.",
            CompanyNames = CompanyNames.Expand("Acme Trading sp. z o.o."),
            Signatory = new TeamMember { Name = "Jan Kowalski" },
        }.Save(Path.Combine(Home, "profile.json"));
        var rgba = new byte[60 * 20 * 4];
        for (int i = 0; i < rgba.Length; i += 4) rgba[i + 3] = (byte)(i / 4 / 60 == 10 ? 255 : 0);
        File.WriteAllBytes(Path.Combine(Home, "signature.png"), new SignatureImage(60, 20, rgba).ToPng());
    }

    private string Agreement(string name)
    {
        var path = Path.Combine(_dir, name);
        TestPdf.Write(path, new TestPdf.Line[] {
            new(200, 780, "SERVICE AGREEMENT", 14),
            new(60, 740, "This agreement is made between Acme Trading sp. z o.o. and Beta Industries Ltd."),
            new(60, 600, "For the Provider:"),
            new(60, 585, "Acme Trading sp. z o.o."),
            new(60, 540, "________________________"),
            new(60, 525, "Jan Kowalski"),
            new(60, 420, "For the Customer:"),
            new(60, 405, "Beta Industries Ltd"),
            new(60, 360, "________________________"),
            new(60, 345, "Anna Nowak"),
        });
        return path;
    }

    private string Signed(string name) => Path.Combine(_dir, Path.GetFileNameWithoutExtension(name) + " (signed with Jalvivio).pdf");

    [Fact]
    public void SignOfTwoPdfsWritesBothCopies()
    {
        SetUp();
        Assert.Equal(0, AppRunner.Run(Home, ["sign", Agreement("a.pdf"), Agreement("b.pdf"), "--no-notify"]));
        Assert.True(File.Exists(Signed("a.pdf")) && File.Exists(Signed("b.pdf")));
    }

    [Fact]
    public void SignWithAFileThatFailsExits10()
    {
        SetUp();
        Assert.Equal(10, AppRunner.Run(Home, ["sign", Agreement("a.pdf"), Path.Combine(_dir, "missing.pdf"), "--no-notify"]));
        Assert.True(File.Exists(Signed("a.pdf")));
    }

    [Fact]
    public void SignWithoutAProfileExits12()
    {
        Assert.Equal(12, AppRunner.Run(Home, ["sign", Agreement("a.pdf"), "--no-notify"]));
        Assert.False(File.Exists(Signed("a.pdf")));
    }

    [Fact]
    public void TopdfWritesThePdfBesideTheDocument()
    {
        var docx = Path.Combine(_dir, "contract.docx");
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        {
            void Put(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
            Put("[Content_Types].xml", """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>""");
            Put("_rels/.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>""");
            Put("word/document.xml", """<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>Supply Agreement</w:t></w:r></w:p></w:body></w:document>""");
        }
        Assert.Equal(0, AppRunner.Run(Home, ["topdf", docx, "--no-notify"]));
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(_dir, "contract.pdf")));
    }

    [Fact]
    public void ProbeExits23() => Assert.Equal(23, AppRunner.Run(Home, ["probe"]));

    [Fact]
    public void AnUnknownCommandExits1() => Assert.Equal(1, AppRunner.Run(Home, ["nonsense"], pressEnter: true));

    [Fact]
    public void UsageEventsCarryNoFileOrCompanyName()
    {
        var sign = UsageEvent.ForSign(
            new SignResult { Status = SignStatus.NoJalvivioPlace, Message = Localizer.NoPlaceFor("Nova Fintech LLC", "Anna Nowak") },
            "/home/anna/Umowa Kowalski.pdf", TimeSpan.FromSeconds(1), "menu").ToJson();
        Exception problem;
        try { throw new IOException("\"Nova Fintech\" could not read Umowa.docx nor C:\\Users\\x\\Umowa Kowalski.pdf\nNIP 526-104-08-28"); }
        catch (Exception e) { problem = e; }
        var error = UsageEvent.ForError("sign", problem).ToJson();

        Assert.Contains("\"status\":\"NoJalvivioPlace\"", sign);
        Assert.Contains("\"kind\":\"pdf\"", sign);
        Assert.Contains("could not read", error);
        foreach (var secret in new[] { "Umowa", "Kowalski", "Nova", "Anna", "anna", "Users", "526-104" })
            Assert.DoesNotContain(secret, sign + error);
    }
}
