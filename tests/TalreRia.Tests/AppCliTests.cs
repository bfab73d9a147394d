/*
 * Runs the built TalreRia.exe through AppRunner with a temp home and checks its exit codes: 0 on
 * success, 10 when one of several files fails, 12 without a profile, 23 for probe, and 1 for an
 * unknown command. Signed gives the path where a PDF's signed copy is expected, next to the
 * original. The last test checks what usage events keep and what they drop.
 */
using TalreRia.Core;
using TalreRia.Core.Telemetry;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

/// <summary>
/// "App, part 1": the built TalreRia.exe from the command line (sign, topdf, probe, an unknown
/// command) with a temp profile, and the usage events' redaction.
/// </summary>
[Collection("sign session")]   // one sign session per user: runs of `sign` must not meet
public sealed class AppCliTests : TempFolder, IClassFixture<ConversionEngines>
{
    private string Agreement(string name) => TestPdf.Write(P(name), TestPdf.Agreement());

    private string Signed(string name) => Path.Combine(_dir, Path.GetFileNameWithoutExtension(name) + " (signed with Jalvivio).pdf");

    [Fact]
    public void SignOfTwoPdfsWritesBothCopies()
    {
        TestProfile.SetUp(Home);
        // TestProfile.SetUp writes the profile under Home first; without it the run exits 12, as
        // SignWithoutAProfileExits12 shows.
        Assert.Equal(0, AppRunner.Run(Home, ["sign", Agreement("a.pdf"), Agreement("b.pdf"), "--no-notify"]));
        Assert.True(File.Exists(Signed("a.pdf")) && File.Exists(Signed("b.pdf")));
    }

    [Fact]
    public void SignWithAFileThatFailsExits10()
    {
        TestProfile.SetUp(Home);
        // The missing file makes the run exit 10, yet a.pdf is still signed: one failing file does
        // not stop the others.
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
        var docx = TestDocx.Write(P("contract.docx"));
        Assert.Equal(0, AppRunner.Run(Home, ["topdf", docx, "--no-notify"]));
        // A PDF file begins with "%PDF", so this checks that the output is a PDF and not merely
        // that some file exists.
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(_dir, "contract.pdf")));
    }

    [Fact]
    public void ProbeExits23() => Assert.Equal(23, AppRunner.Run(Home, ["probe"]));

    [Fact]
    public void AnUnknownCommandExits1() => Assert.Equal(1, AppRunner.Run(Home, ["nonsense"], pressEnterOn: "TalreRia"));

    [Fact]
    public void UsageEventsCarryNoFileOrCompanyName()
    {
        var sign = UsageEvent.ForSign(
            new SignResult { Status = SignStatus.NoJalvivioPlace, Message = Localizer.NoPlaceFor("Nova Fintech LLC", "Anna Nowak") },
            "/home/anna/Umowa Kowalski.pdf", TimeSpan.FromSeconds(1), "menu").ToJson();
        Exception problem;
        // The exception is thrown and then caught so that it carries a stack trace, as an error
        // raised in the program would.
        try { throw new IOException("\"Nova Fintech\" could not read Umowa.docx nor C:\\Users\\x\\Umowa Kowalski.pdf\nNIP 526-104-08-28 was refused"); }
        catch (Exception e) { problem = e; }
        var error = UsageEvent.ForError("sign", problem).ToJson();

        Assert.Contains("\"status\":\"NoJalvivioPlace\"", sign);
        Assert.Contains("\"kind\":\"pdf\"", sign);
        Assert.Contains("could not read", error);
        Assert.Contains("was refused", error);
        // The status, the file kind and the message's plain words must survive. The file names,
        // the person, the company, the user folder and the tax number must be gone from both
        // events.
        foreach (var secret in new[] { "Umowa", "Kowalski", "Nova", "Anna", "anna", "Users", "526-104" })
            Assert.DoesNotContain(secret, sign + error);
    }
}
