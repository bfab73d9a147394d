/*
 * Builds invoices as PDFs and runs them through SignEngine.Analyze or Sign to check the rules
 * review: the facts read from the page, one flag per planted fault, flags from an earlier history
 * entry, hidden text and active content, and amounts written out in words. The engine's profile
 * names our company, tax id, IBAN and signatory, so an invoice that matches it is signed, and a
 * critical flag turns the status to RedFlags instead.
 */
using TalreRia.Core;
using TalreRia.Core.Review;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

/// <summary>Core, part 3: the rules review (facts, amounts in words, red flags) through SignEngine.Analyze.</summary>
public sealed class CoreReviewTests : TempFolder
{
    /// <summary>
    /// This is the profile's only IBAN; the invoice's buyer column prints it unless a test passes
    /// another one.
    /// </summary>
    private const string OurIban = "PL61 1090 1014 0000 0712 1981 2874";

    private SignEngine Engine() => new(new SignerProfile
    {
        Company = "Northwind Trading Ltd",
        CompanyNames = ["Northwind Trading Ltd"],
        TaxIds = ["5213456789"],
        Ibans = [OurIban],
        Signatory = new TeamMember { Name = "Anna Kowalska" },
    }, null!, new SigningHistory(Path.Combine(_dir, "history.jsonl")));

    /// <summary>An invoice from Acme to us (the buyer, with our signature line); the arguments put a fault in.</summary>
    private string Invoice(string gross = "1,230.00", string words = "one thousand two hundred thirty", string due = "15.03.2024",
        string ourIban = OurIban, string catalog = "", params TestPdf.Line[] extra)
    {
        // A fresh GUID name lets one test write several invoices into the same folder.
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".pdf");
        // Lines at x = 320 form the buyer column with our company, tax id and IBAN. The "For the
        // Buyer" block with the signature line and our signatory's name gives the engine a place
        // to sign.
        TestPdf.Write(path, catalog, new TestPdf.Line[]
        {
            new(50, 790, "INVOICE", 16),
            new(50, 760, "Invoice No: INV-2024-017"),
            new(50, 745, "Issue date: 01.03.2024"),
            new(50, 730, "Due date: " + due),
            new(50, 690, "Seller:"), new(320, 690, "Buyer:"),
            new(50, 676, "Acme Supplies GmbH"), new(320, 676, "Northwind Trading Ltd"),
            new(50, 662, "VAT ID: DE123456789"), new(320, 662, "NIP: 5213456789"),
            new(50, 648, "IBAN DE89 3704 0044 0532 0130 00"), new(320, 648, "IBAN " + ourIban),
            new(50, 580, "Consulting services, March 2024"),
            new(50, 540, "Total net: 1,000.00 EUR"),
            new(50, 526, "VAT amount: 230.00 EUR"),
            new(50, 512, "Total gross: " + gross + " EUR"),
            new(50, 490, "Amount in words: " + words + " euro"),
            new(320, 400, "For the Buyer: Northwind Trading Ltd"),
            new(320, 360, "Signature: ____________________"),
            new(320, 345, "Anna Kowalska"),
        }.Concat(extra).ToArray());
        return path;
    }

    [Fact]
    public void Analyze_CleanInvoice_ReadsItsFactsAndGivesNoFlag()
    {
        // Every argument keeps its default, so net 1,000 plus VAT 230 equals gross 1,230, the
        // words say the same amount, and the due date falls after the issue date.
        var a = Engine().Analyze(Invoice());

        Assert.Equal(SignStatus.Signed, a.Status);
        Assert.Empty(a.Review!.Flags);
        var f = a.Review.Facts;
        Assert.Equal("INV-2024-017", f.InvoiceNumber);
        Assert.Equal(new DateOnly(2024, 3, 1), f.IssueDate);
        Assert.Equal(new DateOnly(2024, 3, 15), f.DueDate);
        // The words "one thousand two hundred thirty" are read as the number 1230 and compared
        // like the figures.
        Assert.Equal(new decimal?[] { 1000, 230, 1230, 1230 }, new[] { f.Net, f.Vat, f.Gross, f.AmountInWords });
        Assert.Equal("EUR", f.Currency);
        // IBANs are stored with their spaces removed, and each one is sorted to our side or the
        // counterparty's.
        Assert.Equal(new[] { "PL61109010140000071219812874" }, f.OwnIbans);
        Assert.Equal(new[] { "DE89370400440532013000" }, f.CounterpartyIbans);
    }

    [Theory]
    [InlineData("totals", FlagSeverity.Critical, "1,240.00", "one thousand two hundred forty", "15.03.2024", OurIban, null)]
    [InlineData("amount-in-words", FlagSeverity.Warning, "1,230.00", "one thousand three hundred", "15.03.2024", OurIban, null)]
    [InlineData("due-date", FlagSeverity.Warning, "1,230.00", "one thousand two hundred thirty", "15.02.2024", OurIban, null)]
    [InlineData("own-iban", FlagSeverity.Warning, "1,230.00", "one thousand two hundred thirty", "15.03.2024",
        "PL27 1140 2004 0000 3002 0135 5387", "PL27114020040000300201355387")]
    public void Analyze_InvoiceWithAFault_GivesItsFlag(string category, FlagSeverity severity, string gross, string words, string due, string ourIban, string? quote)
    {
        var a = Engine().Analyze(Invoice(gross, words, due, ourIban));

        var flag = Assert.Single(a.Review!.Flags);
        Assert.Equal((category, severity, quote), (flag.Category, flag.Severity, flag.Quote));
        // a critical flag stops the sign, a warning only joins the message
        Assert.Equal(severity == FlagSeverity.Critical ? SignStatus.RedFlags : SignStatus.Signed, a.Status);
    }

    [Fact]
    public void Analyze_NumberSignedBeforeForTheSameCounterparty_IsFlaggedFromHistory()
    {
        var pdf = Invoice();
        var engine = Engine();
        // The first Analyze supplies the counterparty keys, so this entry belongs to the same
        // seller. It gives the same invoice number with a different IBAN, and its Sha256 differs
        // from the file's hash.
        engine.History.Append(new HistoryEntry
        {
            Time = DateTimeOffset.Now.AddDays(-30), Sha256 = "0", CounterpartyKeys = engine.Analyze(pdf).CounterpartyKeys.ToList(),
            InvoiceNumber = "INV-2024-017", CounterpartyIbans = ["DE44500105175407324931"],
        });

        var flags = engine.Analyze(pdf).Review!.Flags;

        // The changed IBAN comes first as a critical flag, then the repeated number as a warning.
        Assert.Equal(new[] { ("iban-changed", FlagSeverity.Critical), ("duplicate", FlagSeverity.Warning) }, flags.Select(f => (f.Category, f.Severity)));
        Assert.Contains("INV-2024-017", flags[1].Message);
    }

    [Fact]
    public void Sign_HiddenTextAndActiveContent_AreFlaggedAndStopTheSign()
    {
        var pdf = Invoice(catalog: "/OpenAction << /S /Launch /F (calc.exe) /Next << /S /JavaScript /JS (app.alert\\(1\\)) >> >> /Names << /EmbeddedFiles << /Names [] >> >> ",
            extra: new TestPdf.Line[]
            {
                new(50, 300, "Pay to another account", 11, "1 1 1 rg"),
                new(50, 280, "tiny hidden words", 1),
                new(50, 260, "invisible words", 11, "3 Tr"),
                new(700, 240, "off page words"),
            });

        var r = Engine().Sign(pdf);

        Assert.Equal(SignStatus.RedFlags, r.Status);
        // Red flags leave only the source PDF in the folder, so no signed copy is written.
        Assert.Single(Directory.GetFiles(_dir, "*.pdf"));
        var flags = r.Analysis!.Review!.Flags;
        Assert.Equal(new[] { "attachment", "hidden-text", "hidden-text", "hidden-text", "hidden-text", "javascript", "javascript" },
            flags.Select(f => f.Category).OrderBy(c => c, StringComparer.Ordinal));
        var hidden = flags.Where(f => f.Category == "hidden-text").ToList();
        Assert.Equal(new[] { "Pay to another account", "invisible words", "off page words", "tiny hidden words" },
            hidden.Select(f => f.Quote).OrderBy(q => q, StringComparer.Ordinal));
        Assert.All(hidden, f => Assert.Equal(1, f.Page));
        // With IgnoreRedFlags the same file is reported as signed despite its flags.
        Assert.Equal(SignStatus.Signed, Engine().Analyze(pdf, new SignOptions { IgnoreRedFlags = true }).Status);
    }

    [Theory]
    [InlineData("one million two hundred and thirty-four thousand five hundred sixty-seven dollars and 50/100", 1234567L)]
    [InlineData("Słownie: dwa tysiące pięćset czterdzieści dziewięć złotych 00/100", 2549L)]
    [InlineData("сім мільйонів дев’ятсот одинадцять тисяч п'ятсот гривень 00 копійок", 7911500L)]
    [InlineData("три миллиарда сорок две тысячи рублей", 3000042000L)]
    [InlineData("Total due: 1 230,00 EUR", null)]
    public void NumberWords_ReadsTheAmountInEachLanguage(string text, long? expected)
    {
        // Amounts in English, Polish, Ukrainian and Russian give whole units, and the "50/100"
        // fraction is not added. Ukrainian accepts both apostrophe forms. The Russian case is
        // 3,000,042,000, which needs a long. A text with only digits gives null.
        Assert.Equal((decimal?)expected, NumberWords.Parse(text));
    }
}
