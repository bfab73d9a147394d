/*
 * Runs the review parser, the Claude reviewer and the placement advisor, with each test instance
 * owning its own ClaudeApiServer. The constructor points ANTHROPIC_BASE_URL at that server and
 * clears ANTHROPIC_API_KEY, so a reviewer given "test-key" gets the server's answers, while one
 * given no key gets the API's refusal. SignEngine.SignAsync is driven either with a Reviewer
 * attached or with a ClaudePlacementAdvisor passed in, and Profile switches between those two
 * uses.
 */
using TalreRia.Ai;
using TalreRia.Core;
using TalreRia.Stubs;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

/// <summary>The Claude review and placement advisor, against the Claude API stand-in.</summary>
public sealed class AiTests : TempFolder
{
    private readonly ClaudeApiServer _claude = new();

    public AiTests()
    {
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", _claude.BaseUrl);
        // Cleared so that a ClaudeReviewer made without a key finds none in the environment;
        // SignAsync_WithoutKey depends on this.
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
    }

    public override void Dispose()
    {
        _claude.Dispose();
        base.Dispose();
    }

    [Fact]
    public void Parse_ReadsEveryField()
    {
        var flags = ReviewJson.Parse("""
            {"flags":[
              {"severity":"critical","category":"iban","message":" The IBAN differs. ","quote":"PL61 1090","page":2},
              {"severity":"warning","category":"x","message":"Due before issue.","quote":"","page":1},
              {"severity":"other","category":"x","message":"Odd.","quote":"q","page":0}]}
            """);

        // Any severity that is not known becomes Info, as "other" does here.
        Assert.Equal([FlagSeverity.Critical, FlagSeverity.Warning, FlagSeverity.Info], flags.Select(f => f.Severity));
        // The message is trimmed, and the entry's own category "iban" is not kept: Category and
        // Source both come out as "ai".
        Assert.Equal(("The IBAN differs.", "PL61 1090", 2, "ai", "ai"), (flags[0].Message, flags[0].Quote, flags[0].Page, flags[0].Category, flags[0].Source));
        // An empty quote is read as no quote at all.
        Assert.Null(flags[1].Quote);
    }

    [Fact]
    public void Parse_KeepsWhatCameBeforeABrokenEntry()
    {
        var flags = ReviewJson.Parse("""
            {"flags":[{"message":"Only a message."},{"severity":"warning","quote":"no message"},"broken",{"severity":"critical","message":"Not reached."}]}
            """);

        // Only the first entry survives, with Info, no quote and page 0 filled in for what it
        // lacks. The message-less second entry, the plain string and the object after it give
        // nothing.
        var flag = Assert.Single(flags);
        Assert.Equal((FlagSeverity.Info, "Only a message.", null, 0), (flag.Severity, flag.Message, flag.Quote, flag.Page));
    }

    /// <summary>
    /// A top-level array, or "flags" holding an object instead of a list, yields an empty list
    /// rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("""["not an object"]""")]
    [InlineData("""{"flags":{"message":"not a list"}}""")]
    public void Parse_MalformedGivesNoFlags(string json) => Assert.Empty(ReviewJson.Parse(json));

    [Fact]
    public async Task SignAsync_AddsTheModelsFlagWithItsQuote()
    {
        var engine = new SignEngine(Profile(ai: true)) { Reviewer = new ClaudeReviewer(new ClaudeApi("test-key")) };

        // No placement advisor is passed, because Profile(ai: true) turns AI placement off and the
        // agreement already has our place.
        var result = await engine.SignAsync(Agreement("Payment is URGENT."), null!, Options());

        Assert.Equal(SignStatus.Signed, result.Status);
        // The server is expected to answer the "URGENT" line with a warning quoting that word on
        // page 1; Source "ai" separates it from any other flags.
        var flag = Assert.Single(result.Analysis!.Review!.Flags, f => f.Source == "ai");
        Assert.Equal((FlagSeverity.Warning, "URGENT", 1), (flag.Severity, flag.Quote, flag.Page));
    }

    [Fact]
    public async Task ReviewAsync_CleanDocumentGivesNoFlags()
    {
        var pdf = Agreement("Payment within 30 days.");
        var analysis = new DocumentAnalysis { SourcePath = pdf, Status = SignStatus.Signed, Message = "" };

        var flags = await new ClaudeReviewer(new ClaudeApi("test-key"))
            .ReviewAsync(pdf, analysis, new ReviewResult { Flags = [], Facts = new DocumentFacts() }, default);

        Assert.Empty(flags);
    }

    [Fact]
    public async Task SignAsync_WithoutKey_TheApiErrorBecomesAnInfoFlag()
    {
        // With no key given and none in the environment, the API's error text is expected back
        // inside an Info flag, and SignAsync still returns a result.
        var engine = new SignEngine(Profile(ai: true)) { Reviewer = new ClaudeReviewer() };

        var result = await engine.SignAsync(Agreement("Payment within 30 days."), null!, Options());

        var flag = Assert.Single(result.Analysis!.Review!.Flags, f => f.Source == "ai");
        Assert.Equal(FlagSeverity.Info, flag.Severity);
        Assert.Contains("x-api-key header is required", flag.Message);
    }

    [Fact]
    public async Task SignAsync_SignsWhereTheAdvisorChose()
    {
        // Two equal blank lines side by side at y 600, with no party named near them, so Analyze
        // cannot tell whose each one is and returns NeedsReview.
        var pdf = TestPdf.Write(P("unclear.pdf"), new TestPdf.Line[] {
            new(60, 740, "The parties sign below."),
            new(60, 600, "________________________"),
            new(320, 600, "________________________"),
        });
        var profile = Profile(ai: false);
        var engine = new SignEngine(profile);
        Assert.Equal(SignStatus.NeedsReview, engine.Analyze(pdf).Status);

        var result = await engine.SignAsync(pdf, new ClaudePlacementAdvisor(profile, new ClaudeApi("test-key")), Options());

        // The advisor is expected to pick the first free place that is ours or has an unknown
        // owner; Chosen must be that same candidate object.
        var pick = result.Analysis!.Candidates.First(c => c.Owner is PlaceOwner.Me or PlaceOwner.Unknown && !c.Occupied);
        Assert.Equal(SignStatus.Signed, result.Status);
        Assert.Same(pick, result.Analysis.Chosen);
        Assert.Equal(Localizer.PlaceChosenByAi(pick.Page), result.Analysis.Message);
        Assert.True(File.Exists(result.OutputPath));
    }

    private SignerProfile Profile(bool ai)
    {
        var profile = TestProfile.Acme(P("signature.png"));
        profile.Review = new ReviewSettings { Ai = ai, AiPlacement = !ai };
        return profile;
    }

    /// <summary>
    /// A fresh Guid in "N" form (32 hex digits) gives each call its own output file.
    /// </summary>
    private SignOptions Options() => new() { OutputPath = Path.Combine(_dir, "signed-" + Guid.NewGuid().ToString("N") + ".pdf") };

    /// <summary>An agreement with our company's place, and one more line of text.</summary>
    private string Agreement(string line) => TestPdf.Write(P(Guid.NewGuid().ToString("N") + ".pdf"), TestPdf.Agreement(extra: new TestPdf.Line(60, 720, line)));
}
