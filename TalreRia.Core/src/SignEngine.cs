/*
 * Signs a PDF by placing a signature image on a copy of it. AnalyzeCore opens the file and builds
 * one PageModel per page. It collects AcroForm slots, runs the Analyzer, then calls Decide to
 * choose a place and build stamps, and can add a rules review on top. Sign and SignAsync reuse
 * that analysis, and SignAsync may also consult an advisor and a reviewer. Either one calls
 * WriteCopy only when ShouldWrite allows it, while Apply writes stamps the caller supplies without
 * any analysis. WriteCopy writes to a temp file, reads it back to verify the images, moves it to
 * the output path and appends history.
 */
namespace TalreRia.Core;

using TalreRia.Core.Detection;
using TalreRia.Core.Layout;
using TalreRia.Core.Pdf;
using TalreRia.Core.Review;
using TalreRia.Core.Writing;
using System.Text.RegularExpressions;

/// <summary>
/// The sign flow: find a place → stamp → check → save.
/// </summary>
public sealed class SignEngine
{
    /// <summary>
    /// Fallback width-to-height ratio for the signature, used when no signature image resolves or
    /// loading it throws. In fallback placement the width is the profile's signature height
    /// multiplied by this ratio.
    /// </summary>
    internal const double DefaultAspectRatio = 1.1682242990654206;

    /// <summary>
    /// Only Profile gets a default. A null Templates turns off template matching and makes
    /// RememberPlacement throw. A null History skips the history append and makes every
    /// counterparty count as new in SignAsync.
    /// </summary>
    public SignEngine(SignerProfile profile = null, TemplateStore templates = null, SigningHistory history = null)
    {
        Profile = profile ?? SignerProfile.LoadOrDefault();
        Templates = templates;
        History = history;
    }

    /// <summary>
    /// Unlike the bare constructor, this supplies a fresh TemplateStore and SigningHistory, so
    /// template matching and history are both active.
    /// </summary>
    public static SignEngine CreateDefault() =>
        new(SignerProfile.LoadOrDefault(), new TemplateStore(), new SigningHistory());

    public SignerProfile Profile { get; }
    public TemplateStore Templates { get; }
    public SigningHistory History { get; }

    // ---- analysis only: what would happen, without writing ----

    public DocumentAnalysis Analyze(string pdfPath, SignOptions options = null) =>
        AnalyzeCore(pdfPath, options ?? new SignOptions()).Analysis;

    /// <summary>
    /// Returns the analysis together with the page models and producer string, so RememberPlacement
    /// can build a template without reparsing the file. Every failure comes back as a Failed
    /// analysis with an empty page list instead of an exception.
    /// </summary>
    private Core AnalyzeCore(string pdfPath, SignOptions options)
    {
        Core Fail(string msg) =>
            new(new DocumentAnalysis { SourcePath = pdfPath, Status = SignStatus.Failed, Message = msg },
                Array.Empty<PageModel>(), null);

        // The Fail results carry no page models, so callers must check Status before indexing
        // Pages.
        if (!File.Exists(pdfPath))
            return Fail(Localizer.FileNotFound(pdfPath));

        PdfFile doc;
        try
        {
            // An empty password is passed as null, so an empty string behaves exactly like no
            // password at all.
            doc = PdfFile.Open(pdfPath, options.Password is { Length: > 0 } pw ? pw : null);
            if (doc.Pages.Count == 0) return Fail(Localizer.PdfNoPages);
        }
        catch (PdfPasswordException)
        {
            // PasswordProblem lets a caller prompt for a password. The message depends on whether
            // a non-empty password was already tried (wrong password) or none was given (password
            // needed).
            return new Core(new DocumentAnalysis
            {
                SourcePath = pdfPath,
                Status = SignStatus.Failed,
                PasswordProblem = true,
                Message = options.Password is { Length: > 0 } ? Localizer.PdfWrongPassword : Localizer.PdfNeedsPassword,
            }, Array.Empty<PageModel>(), null);
        }
        catch (Exception ex) { return Fail(Localizer.PdfUnreadable(ex.Message)); }

        // ---- build the page models ----
        var models = new List<PageModel>();
        var warnings = new List<string>();
        // One ContentReader is shared by every page of this document.
        var reader = new ContentReader(doc);
        foreach (var page in doc.Pages)
        {
            // Models are added in page order, one per page, even on failure. Later code relies on
            // this, for example when it indexes pages[f.PageNumber - 1].
            try { models.Add(PageModel.Build(page, reader.Read(page))); }
            catch (Exception ex)
            {
                // One bad page must not sink the document; the (rare) place on it is not found.
                warnings.Add(Localizer.PageNotParsed(page.Number, ex.Message));
                models.Add(EmptyPage(page.Number));
            }
        }

        string producer = null;
        // Producer falls back to Creator. Any error reading the info dictionary is swallowed and
        // producer stays null, which only weakens template keys.
        try { producer = doc.InfoText("Producer") ?? doc.InfoText("Creator"); } catch { }

        // A digitally signed field only adds a warning here; it never changes the status by
        // itself.
        var (formSlots, hasDigitalSignature) = FormSlots(doc, models);
        if (hasDigitalSignature) warnings.Add(Localizer.HasDigitalSignature);

        // A document with no text on any page is treated as a scan. The fallback branch in Decide
        // then picks a scan-specific message.
        var isScan = models.All(p => !p.HasText);
        if (isScan) warnings.Add(Localizer.ScanWithoutText);
        var aspect = AspectRatio(options);

        var analyzer = new Analyzer(Profile, options, aspect);
        var result = analyzer.Run(models, formSlots);

        // The hash of the source file is stored in the analysis, passed to the rules review, and
        // later reused by WriteCopy for the history entry.
        var sha = SigningHistory.Sha256Of(pdfPath);
        var analysis = Decide(pdfPath, models, result, analyzer, options, warnings, hasDigitalSignature, isScan,
            producer, aspect, sha);

        // The rules review runs only when the profile enables it and the caller did not set
        // NoReview. If it throws, a warning is added and the status from Decide stands.
        if (Profile.Review.Rules && !options.NoReview)
            try
            {
                // options.Today lets a caller pin the review date; otherwise the local date is
                // used.
                var today = options.Today ?? DateOnly.FromDateTime(DateTime.Now);
                ApplyReview(analysis, RulesReviewer.Run(doc, models, analysis, Profile, History, sha, today), options);
            }
            catch (Exception ex) { warnings.Add(Localizer.ReviewFailed(ex.Message)); }

        return new Core(analysis, models, producer);
    }


    /// <summary>Red flags stop the sign when they are certain; the rest remain as a warning in a completed result.</summary>
    private static void ApplyReview(DocumentAnalysis analysis, ReviewResult review, SignOptions options)
    {
        // The review is always attached, but only a Signed status can change. The first Critical
        // flag in list order turns it into RedFlags unless IgnoreRedFlags is set. With
        // IgnoreRedFlags set, the status stays Signed and only the first Warning-level flag is
        // appended to the message.
        analysis.Review = review;
        var critical = review.Flags.FirstOrDefault(f => f.Severity == FlagSeverity.Critical);
        if (analysis.Status == SignStatus.Signed && critical != null && !options.IgnoreRedFlags)
        {
            analysis.Status = SignStatus.RedFlags;
            analysis.Message = Localizer.NotSignedCheckPrefix + LowerFirst(critical.Message);
        }
        else if (analysis.Status == SignStatus.Signed)
        {
            var warning = review.Flags.FirstOrDefault(f => f.Severity == FlagSeverity.Warning);
            if (warning != null) analysis.Message += Localizer.WarningAppend(LowerFirst(warning.Message));
        }
    }

    /// <summary>
    /// Lowercases the first letter only when the second is not uppercase, so acronyms keep their
    /// case. "Total differs" becomes "total differs", "VAT missing" is unchanged, and strings of
    /// length 0 or 1 are returned as they are.
    /// </summary>
    private static string LowerFirst(string s) =>
        s.Length > 1 && char.IsUpper(s[0]) && !char.IsUpper(s[1])
            ? char.ToLowerInvariant(s[0]) + s[1..]
            : s;

    /// <summary>
    /// An optional model of the agreement signing. Without one, review is only checks by rules.
    /// </summary>
    public IDocumentReviewer Reviewer { get; set; }

    /// <summary>
    /// Placeholder for a page that failed to parse. It has fixed 595 by 842 boxes and empty
    /// collections, so later stages can still index it without null checks.
    /// </summary>
    private static PageModel EmptyPage(int n) => new()
    {
        Info = new PageInfo(n, new PdfRect(0, 0, 595, 842), new PdfRect(0, 0, 595, 842), 0),
        Segments = new List<Segment>(),
        Runs = new List<UnderscoreRun>(),
        Lines = new List<HLine>(),
        Images = new List<ViewRect>(),
        CurveBlobs = new List<ViewRect>(),
    };

    /// <summary>
    /// A failure to load the image only falls back to the default ratio. A missing image is
    /// reported later, in WriteCopy.
    /// </summary>
    private double AspectRatio(SignOptions options)
    {
        var path = Profile.ResolveSignatureImage(options.SignatureImagePath);
        if (path == null) return DefaultAspectRatio;
        try { return LoadImage(path).AspectRatio; }
        catch { return DefaultAspectRatio; }
    }

    /// <summary>
    /// AcroForm fields: «Sig»-type become strong places; text fields named like a signature or a
    /// date become bindings.
    /// </summary>
    private static (List<Slot> Slots, bool HasDigitalSignature) FormSlots(PdfFile doc, IReadOnlyList<PageModel> pages)
    {
        // Sig fields give signature slots and can set hasSigned. Empty text fields give either a
        // signature slot or a date slot, chosen from their name.
        var slots = new List<Slot>();
        var hasSigned = false;
        try
        {
            foreach (var f in PdfForm.Fields(doc))
            {
                // Fields that point to a page outside the parsed range are skipped, not reported.
                if (f.PageNumber < 1 || f.PageNumber > pages.Count) continue;
                var page = pages[f.PageNumber - 1];
                // Field rectangles come in PDF space and are converted to view space, which the
                // slot geometry uses throughout.
                var rect = page.Info.ToView(f.Rect);
                var name = f.Name;
                var signed = f.HasValue;

                if (f.Type == "Sig")
                {
                    // A signed Sig field marks the document as digitally signed even when it is
                    // too small to become a slot.
                    if (signed) hasSigned = true;
                    // Fields narrower or shorter than 5 view units are too small to hold a
                    // signature and are dropped.
                    if (rect.Width < 5 || rect.Height < 5) continue;
                    slots.Add(new Slot
                    {
                        Page = page,
                        Kind = SlotKind.FormField,
                        Anchor = rect,
                        LineY = rect.Bottom,
                        X0 = rect.X,
                        X1 = rect.Right,
                        FieldName = name,
                        FieldSigned = signed,
                        Labelled = true,
                        Span = rect,
                    });
                }
                else if (f.Type == "Tx" && string.IsNullOrEmpty(f.TextValue))
                {
                    // Keyword checks use the lowercased name, while Vocabulary.HasSignatureKeyword
                    // receives the original name. A name that matches both a signature and a date
                    // keyword becomes a signature slot, because that branch is tested first.
                    var low = name.ToLowerInvariant();
                    if (Vocabulary.HasSignatureKeyword(name) || low.Contains("sign") || low.Contains("podpis"))
                        slots.Add(new Slot
                        {
                            Page = page,
                            Kind = SlotKind.FormField,
                            Anchor = rect,
                            LineY = rect.Bottom,
                            X0 = rect.X,
                            X1 = rect.Right,
                            FieldName = name,
                            Labelled = true,
                            Span = rect,
                        });
                    else if (low.Contains("date") || low.Contains("data") || low.Contains("datum") ||
                             low.Contains("дата"))
                        slots.Add(new Slot
                        {
                            Page = page,
                            Kind = SlotKind.FormField,
                            Anchor = rect,
                            LineY = rect.Bottom - 3,
                            X0 = rect.X,
                            X1 = rect.Right,
                            FieldName = name,
                            IsDate = true,
                            Span = rect,
                        });
                }
            }
        }
        catch
        {
        }

        return (slots, hasSigned);
    }

    private DocumentAnalysis Decide(string path, IReadOnlyList<PageModel> pages, Analyzer.Result result, Analyzer analyzer,
        SignOptions options, List<string> warnings, bool hasDigitalSignature, bool isScan, string producer,
        double aspect, string sha256)
    {
        // A threshold in the options overrides the profile's threshold.
        var threshold = options.ConfidenceThreshold ?? Profile.ConfidenceThreshold;
        var infos = pages.Select(p => p.Info).ToList();
        var all = result.SignatureSlots;

        // Mine first, then unknown, colleagues and others; free places before occupied ones.
        var candidates = all.OrderBy(s => s.Owner switch
            {
                PlaceOwner.Me => 0, PlaceOwner.Unknown => 1,
                PlaceOwner.Teammate => 2, _ => 3
            })
            .ThenBy(s => s.Occupied)
            .ThenByDescending(s => s.Confidence)
            .Select(ToCandidate).ToList();

        Slot chosen = null;
        var status = SignStatus.Signed;
        string message;
        double confidence = 0;
        var extra = new List<Slot>();
        var signers = new List<string>();
        PlacementMethod? method = null;
        ViewRect? fallback = null;
        int fallbackPage = 0;

        // mine includes occupied own places, which is how AlreadySigned is detected. freeMine is
        // sorted by confidence, best first.
        var mine = all.Where(s => s.Owner == PlaceOwner.Me).ToList();
        var freeMine = mine.Where(s => !s.Occupied).OrderByDescending(s => s.Confidence).ToList();
        // A throwaway analysis is built only to compute document keys for template matching. Its
        // status and message are placeholders.
        var docKeys = TemplateStore.DocumentKeys(new DocumentAnalysis
        {
            SourcePath = path, Status = SignStatus.Failed, Message = "", CounterpartyKeys = result.CounterpartyKeys,
            Counterparty = result.Counterparty,
        }, producer);
        // Template matching is skipped when IgnoreTemplates is set or there is no template store.
        var template = options.IgnoreTemplates ? null : Templates?.Match(pages, docKeys);

        // A template wins only when there is no free own place or the best one is under 0.90. For
        // example, a best own place at 0.92 beats a matching template, while one at 0.88 does not.
        if (template != null && (freeMine.Count == 0 || freeMine[0].Confidence < 0.90))
        {
            status = SignStatus.Signed;
            fallback = template.Value.Rect;
            fallbackPage = template.Value.Page;
            // A match by document keys counts as 0.95 and one by producer alone as 0.85. Both leave
            // the status Signed regardless of the threshold.
            confidence = template.Value.ByDocument ? 0.95 : 0.85;
            method = PlacementMethod.Template;
            message = Localizer.ByTemplate(template.Value.Tmpl.Counterparty);
        }
        else if (freeMine.Count == 1 || (freeMine.Count > 1 && freeMine[0].Confidence - freeMine[1].Confidence >= 0.15))
        {
            // Reached with exactly one free own place, or when the best leads the runner-up by at
            // least 0.15 (0.80 against 0.64 qualifies). Below the threshold the place is still
            // stamped but the status is NeedsReview, so nothing is written without Force.
            chosen = freeMine[0];
            confidence = chosen.Confidence;
            status = confidence >= threshold ? SignStatus.Signed : SignStatus.NeedsReview;
            message = status == SignStatus.Signed
                ? Localizer.PlaceOf(Profile.DisplayCompany, chosen.Page.Number, Analyzer.Describe(chosen))
                : Localizer.NotSureOfPlace(chosen.Page.Number);
        }
        else
        {
            // Handles several agreement copies: every strong own place is stamped, the earliest
            // page is reported as chosen, and the overall confidence is that of the weakest one.
            var strong = StrongPerPage(freeMine, threshold);
            if (strong != null)
            {
                var ordered = strong.OrderBy(s => s.Page.Number).ToList();
                chosen = ordered[0];
                extra.AddRange(ordered.Skip(1));
                confidence = strong.Min(s => s.Confidence);
                status = SignStatus.Signed;
                message = Localizer.PlacesWithAppendices(Profile.DisplayCompany,
                    ordered.Select(s => s.Page.Number));
            }
            else if (freeMine.Count > 1)
            {
                // Several similar own places with no clear winner: the best is staged with
                // confidence capped at 0.6, and a person has to confirm it.
                chosen = freeMine[0];
                confidence = Math.Min(chosen.Confidence, 0.6);
                status = SignStatus.NeedsReview;
                message = Localizer.SimilarPlaces(Profile.DisplayCompany, freeMine.Count);
            }
            else if (mine.Count > 0)
            {
                // Here freeMine is empty but own places exist, so every own place is already
                // occupied.
                status = SignStatus.AlreadySigned;
                message = Localizer.AlreadySigned(Profile.DisplayCompany, mine[0].Page.Number);
            }
            else
            {
                // The first teammate slot is taken whether it is occupied or not.
                var mateslot = all.FirstOrDefault(s => s.Owner == PlaceOwner.Teammate);
                if (mateslot != null)
                {
                    status = SignStatus.OtherTeamMember;
                    signers.Add(mateslot.Teammate.Name);
                    message = Localizer.SignedByColleague(mateslot.Teammate.Name);
                }
                else if (all.Any(s => s.Owner == PlaceOwner.Unknown && !s.Occupied))
                {
                    // Among free places with an unknown owner, the highest confidence wins. Ties
                    // go to the later page, then to the larger RefY.
                    chosen = all.Where(s => s.Owner == PlaceOwner.Unknown && !s.Occupied)
                        .OrderByDescending(s => s.Confidence)
                        .ThenByDescending(s => s.Page.Number)
                        .ThenByDescending(s => s.RefY)
                        .First();
                    confidence = chosen.Confidence;
                    status = SignStatus.NeedsReview;
                    message = Localizer.WhosePlaceUnknown;
                }
                else if (all.Any(s => s.Owner == PlaceOwner.Other))
                {
                    // Only other parties' places exist. Their names are taken from the first
                    // available hint and deduplicated, and the result stages no stamp.
                    status = SignStatus.NoJalvivioPlace;
                    signers.AddRange(all.Where(s => s.Owner == PlaceOwner.Other)
                        .Select(s => s.SignerHint ?? s.OtherCompany ?? s.OtherName ?? Localizer.OtherParty).Distinct());
                    message = Localizer.NoPlaceFor(Profile.DisplayCompany, string.Join("; ", signers));
                }
                else
                {
                    status = SignStatus.NeedsReview;
                    method = PlacementMethod.Fallback;
                    message = isScan ? Localizer.ScanPlaceByHand : Localizer.NoPlaceFound;
                    confidence = 0.15;
                    // pages cannot be empty here because AnalyzeCore fails on zero pages, so
                    // pages.Last() is safe as the final fallback.
                    var pageToUse = pages.LastOrDefault(p => p.HasText || p.Images.Count > 0) ?? pages.Last();
                    var h = Profile.SignatureHeightPt;
                    var w = h * aspect;
                    fallbackPage = pageToUse.Number;
                    // y is the bottom edge of the stamp. With text it sits 20 plus the stamp
                    // height below the lowest text, capped at ViewHeight - 40. For ViewHeight 842,
                    // lowest text bottom 700 and h 40, that is min(802, 760) = 760, so the rect
                    // spans 720 to 760. Its right edge is 60 in from the page's right side.
                    var y = pageToUse.HasText
                        ? Math.Min(pageToUse.Info.ViewHeight - 40, pageToUse.Segments.Max(s => s.Box.Bottom) + 20 + h)
                        : pageToUse.Info.ViewHeight - 60;
                    fallback = new ViewRect(pageToUse.Info.ViewWidth - 60 - w, y - h, w, h);
                }
            }
        }

        // ---- stamps ----
        var stamps = new List<Stamp>();
        var dateFills = new List<DateFill>();
        SignatureCandidate chosenCandidate = null;
        if (chosen != null)
        {
            // The candidate is looked up by Id, which assumes slot Ids are unique within the
            // document.
            chosenCandidate = candidates.First(c => c.Id == chosen.Id);
            // The chosen place comes first and the extra copies follow. Each placement is
            // converted from view space back to PDF space for writing.
            foreach (var s in extra.Prepend(chosen))
                stamps.Add(new Stamp
                {
                    Kind = StampKind.Signature,
                    Page = s.Page.Number,
                    Rect = s.Page.Info.FromView(s.Placement),
                });

            // Dates are filled only when both the call options and the profile allow it.
            if (options.FillDates && Profile.FillDates)
            {
                var date = options.Date ?? DateOnly.FromDateTime(DateTime.Now);
                // A date slot matched by several signature places appears once, because of
                // DistinctBy on the date slot.
                foreach (var (place, format) in extra.Prepend(chosen)
                             .SelectMany(place => analyzer.MatchDates(place, result.DateSlots, pages))
                             .DistinctBy(x => x.Date))
                {
                    var dtext = Analyzer.FormatDate(date, format);
                    // Font size and serif style follow the text segment belonging to the date
                    // slot, defaulting to 10 point sans-serif.
                    var size = place.OwnSegment?.Size ?? 10;
                    var serif = place.OwnSegment?.Serif ?? false;
                    var rect = place.Page.Info.FromView(place.Anchor);
                    dateFills.Add(new DateFill
                    {
                        Page = place.Page.Number,
                        Anchor = rect,
                        Text = dtext,
                        Format = format,
                        FontSize = size,
                        Serif = serif,
                        FormFieldName = place.FieldName,
                    });
                    // The text box keeps 3 units clear on each side and is at least 10 wide. With
                    // X0 100 and X1 180 it starts at 103 and is 74 wide. Its top is size + 1.6
                    // above the line: LineY 500 and size 10 give 488.4.
                    var w = Math.Max(10, place.X1 - place.X0 - 6);
                    var top = place.LineY - 1.6 - size;
                    var datePos = new ViewRect(place.X0 + 3, top, w, size);
                    stamps.Add(new Stamp
                    {
                        Kind = StampKind.Text,
                        Page = place.Page.Number,
                        Rect = place.Page.Info.FromView(datePos),
                        Text = dtext,
                        FontSize = size,
                        Serif = serif,
                        FormFieldName = place.Kind == SlotKind.FormField ? place.FieldName : null,
                    });
                }
            }
        }
        else if (fallback != null)
        {
            // A template or fallback placement gets a synthetic candidate so callers always see
            // what was chosen. No date fills are produced in this branch. fallbackPage is 1-based.
            var fb = fallback.Value;
            var fbInfo = pages[fallbackPage - 1].Info;
            stamps.Add(new Stamp { Kind = StampKind.Signature, Page = fallbackPage, Rect = fbInfo.FromView(fb) });
            chosenCandidate = new SignatureCandidate
            {
                Id = method == PlacementMethod.Template ? "template" : "fallback",
                Page = fallbackPage,
                Anchor = fbInfo.FromView(fb),
                SignatureRect = fbInfo.FromView(fb),
                Method = method ?? PlacementMethod.Fallback,
                Owner = method == PlacementMethod.Template ? PlaceOwner.Me : PlaceOwner.Unknown,
                Confidence = confidence,
                Reasons = [message],
            };
        }

        return new DocumentAnalysis
        {
            SourcePath = path,
            Status = status,
            Message = message,
            Pages = infos,
            Candidates = candidates,
            Stamps = stamps,
            DateFills = dateFills,
            Confidence = confidence,
            ExpectedSigners = signers,
            MyRole = result.MyRole,
            Counterparty = result.Counterparty,
            CounterpartyKeys = result.CounterpartyKeys,
            Warnings = warnings,
            HasDigitalSignature = hasDigitalSignature,
            IsScan = isScan,
            Chosen = chosenCandidate,
            Sha256 = sha256,
        };
    }

    /// <summary>
    /// Several copies of the agreement may each carry a «me» place: they are all stamped
    /// when at least two are strong, each on its own page, and every other «me» is clearly weaker.
    /// </summary>
    private static List<Slot> StrongPerPage(List<Slot> freeMine, double threshold)
    {
        // The bar never drops below 0.85, even when the threshold is lower.
        var bar = Math.Max(threshold, 0.85);
        var strong = freeMine.Where(s => s.Confidence >= bar).ToList();
        if (strong.Count < 2) return null;
        // Two strong places on the same page disqualify the whole set, since each copy is expected
        // on its own page.
        if (strong.Select(s => s.Page.Number).Distinct().Count() != strong.Count) return null;
        var weakest = strong.Min(s => s.Confidence);
        // With a bar of 0.85, places at 0.95 on page 1 and 0.90 on page 5 plus one at 0.70 on page
        // 3 qualify, because 0.70 is at most 0.90 - 0.15. A third place at 0.80 would make this
        // return null.
        if (!freeMine.Except(strong).All(s => s.Confidence <= weakest - 0.15)) return null;
        return strong;
    }

    /// <summary>
    /// Rectangles are converted to PDF space and confidence is rounded to 3 decimals. Context joins
    /// the four neighbours, then block segments that are not Up (by descending Rank), then Up ones
    /// (by ascending Rank). Underscores are stripped, and empty or repeated texts are dropped.
    /// </summary>
    private static SignatureCandidate ToCandidate(Slot s) => new()
    {
        Id = s.Id,
        Page = s.Page.Number,
        Anchor = s.Page.Info.FromView(s.Anchor),
        SignatureRect = s.Page.Info.FromView(s.Placement),
        Method = s.Kind switch
        {
            SlotKind.Underscore => PlacementMethod.UnderscoreLine,
            SlotKind.DrawnLine => PlacementMethod.DrawnLine,
            SlotKind.Caption => PlacementMethod.Caption,
            _ => PlacementMethod.FormField,
        },
        Owner = s.Owner,
        Confidence = Math.Round(s.Confidence, 3),
        Occupied = s.Occupied,
        SignerHint = s.SignerHint,
        Context = string.Join(" | ",
            new[] { s.Above, s.Left, s.Right, s.Below }
                .Concat(s.Block.OrderBy(b => b.Up).ThenBy(b => b.Up ? b.Rank : -b.Rank)
                    .Select(b => b.Seg.Text.Trim()))
                .Select(t => t.Replace("_", "").Trim())
                .Where(t => t.Length > 0)
                .Distinct()),
        Reasons = s.Reasons.ToList(),
    };

    // ---- signing ----

    /// <summary>
    /// Analysis, stamping, and a check on the result.
    /// Writing happens only if the status is good enough, or when forced.
    /// The original file is never overwritten.
    /// </summary>
    public SignResult Sign(string pdfPath, SignOptions options = null)
    {
        options ??= new SignOptions();
        var core = AnalyzeCore(pdfPath, options);
        var analysis = core.Analysis;

        // When nothing is written, the caller still gets the full analysis and no OutputPath.
        if (!ShouldWrite(analysis, options)) return new SignResult { Status = analysis.Status, Message = analysis.Message, Analysis = analysis };
        return WriteCopy(pdfPath, analysis.Stamps, options, analysis, core.Producer);
    }

    /// <summary>
    /// Stamps are required. Signed always writes, NeedsReview writes only with Force, and RedFlags
    /// only with IgnoreRedFlags. Every other status never writes.
    /// </summary>
    private static bool ShouldWrite(DocumentAnalysis a, SignOptions o) =>
        a.Stamps.Count > 0 && (a.Status == SignStatus.Signed ||
                               (o.Force && a.Status == SignStatus.NeedsReview) ||
                               (o.IgnoreRedFlags && a.Status == SignStatus.RedFlags));

    /// <summary>
    /// As <see cref="Sign"/>, but where the rules are not sure of the place they ask the advisor,
    /// and an attached reviewer may add its own red flags.
    /// </summary>
    public async Task<SignResult> SignAsync(string pdfPath, IPlacementAdvisor advisor, SignOptions options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new SignOptions();
        var core = AnalyzeCore(pdfPath, options);
        var analysis = core.Analysis;

        // ---- where the rules could not tell: ask the model, once ----
        if (analysis.Status == SignStatus.NeedsReview && advisor != null &&
            analysis.Candidates.Any(c => c.Owner is PlaceOwner.Me or PlaceOwner.Unknown && !c.Occupied))
        {
            string id = null;
            // Any advisor error other than cancellation is appended to the message. id stays null,
            // so no candidate is picked.
            try { id = await advisor.ChooseAsync(analysis, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                analysis.Message += Localizer.AiPlacementFailed(ex.Message);
            }

            // The advisor's answer is accepted only if it names a free candidate owned by me or by
            // nobody known. Any other id leaves the analysis unchanged.
            var pick = analysis.Candidates.FirstOrDefault(c => c.Id == id && !c.Occupied &&
                                                               c.Owner is PlaceOwner.Me or PlaceOwner.Unknown);
            if (pick != null)
            {
                var stamps = new List<Stamp>
                {
                    new() { Kind = StampKind.Signature, Page = pick.Page, Rect = pick.SignatureRect },
                };
                // Keep the date lines on the picked page; the earlier signature marks go.
                stamps.AddRange(analysis.Stamps.Where(s => s.Kind == StampKind.Text && s.Page == pick.Page));
                analysis.Stamps = stamps;
                pick.Method = PlacementMethod.Advisor;
                analysis.Chosen = pick;
                analysis.Status = SignStatus.Signed;
                analysis.Message = Localizer.PlaceChosenByAi(pick.Page);
                // The stored rules review is applied again now that the status is Signed, so a
                // critical flag can still block the advisor's pick.
                if (analysis.Review != null) ApplyReview(analysis, analysis.Review, options);
            }
        }

        // ---- a model may see things rules do not ----
        var ask = Reviewer != null && Profile.Review.Ai && !options.NoReview && analysis.Review != null &&
                  analysis.Status is SignStatus.Signed or SignStatus.RedFlags;
        // The AI review runs only with a reviewer attached, AI review enabled, NoReview unset and
        // a rules review present, and only after a Signed or RedFlags outcome.
        if (ask)
        {
            // A counterparty is new when there is no history, or no entry shares one of its keys
            // or its exact counterparty name.
            var newCounterparty = History == null || !History.Read().Any(e =>
                e.CounterpartyKeys.Any(k => analysis.CounterpartyKeys.Contains(k)) ||
                (analysis.Counterparty != null && e.Counterparty == analysis.Counterparty));

            // With AiOnlyWhenNeeded, the model is called only for a new counterparty or when rules
            // already raised flags.
            if (!Profile.Review.AiOnlyWhenNeeded || newCounterparty || analysis.Review.Flags.Count > 0)
            {
                IReadOnlyList<RedFlag> flags;
                try
                {
                    flags = await Reviewer.ReviewAsync(pdfPath, analysis, analysis.Review, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed AI review becomes an Info flag, which never blocks signing.
                    flags = new[]
                    {
                        new RedFlag
                        {
                            Severity = FlagSeverity.Info, Category = "ai",
                            Message = Localizer.AiReviewFailed(ex.Message), Source = "ai",
                        },
                    };
                }

                if (flags.Count > 0)
                {
                    // Rule and AI flags are merged and sorted by descending severity value.
                    var reviewed = new ReviewResult
                    {
                        Flags = analysis.Review.Flags.Concat(flags).OrderByDescending(f => f.Severity).ToList(),
                        Facts = analysis.Review.Facts,
                    };
                    // A RedFlags status is not re-evaluated; it only receives the merged review.
                    if (analysis.Status == SignStatus.Signed) ApplyReview(analysis, reviewed, options);
                    else analysis.Review = reviewed;
                }
            }
        }

        if (!ShouldWrite(analysis, options)) return new SignResult { Status = analysis.Status, Message = analysis.Message, Analysis = analysis };
        return WriteCopy(pdfPath, analysis.Stamps, options, analysis, core.Producer);
    }

    /// <summary>
    /// Writes a ready stamp layout (including manual corrections from the UI) without any new analysis:
    /// what the user has already seen.
    /// </summary>
    public SignResult Apply(string pdfPath, IReadOnlyList<Stamp> stamps, DocumentAnalysis analysis, SignOptions options = null)
    {
        options ??= new SignOptions();
        // Manual layouts skip analysis entirely, so an empty list is rejected here rather than by
        // ShouldWrite.
        if (stamps.Count == 0) return new SignResult { Status = SignStatus.Failed, Message = Localizer.NothingToPlace };
        return WriteCopy(pdfPath, stamps, options, analysis, null);
    }

    private SignResult WriteCopy(string pdfPath, IReadOnlyList<Stamp> stamps, SignOptions options, DocumentAnalysis analysis, string producer)
    {
        // Without an explicit OutputPath, the name is derived from SourceDocument when it is set,
        // otherwise from the input path.
        var output = options.OutputPath ?? OutputNaming.GetSignedPath(options.SourceDocument ?? pdfPath);
        var imagePath = Profile.ResolveSignatureImage(options.SignatureImagePath);
        // This fails before any writing, but only when some signature stamp has no image of its
        // own and the profile resolves none either.
        if (stamps.Any(s => s.Kind == StampKind.Signature && s.ImagePath == null) && imagePath == null)
            return new SignResult { Status = SignStatus.Failed, Message = Localizer.NoSignatureImage, Analysis = analysis };

        var dir = Path.GetDirectoryName(Path.GetFullPath(output));
        Directory.CreateDirectory(dir);
        // The temp file sits in the output directory, so the final File.Move stays within one
        // directory.
        var temp = Path.Combine(dir, "~" + Guid.NewGuid().ToString("N")[..8] + ".tmp.pdf");

        var incremental = false;
        try
        {
            // The writer reports whether it wrote incrementally. Verify then reopens the file with
            // the password only in that case.
            incremental = IncrementalWriter.Write(pdfPath, temp, stamps, s => LoadImage(s.ImagePath ?? imagePath), options.Password);
            Verify(temp, stamps, incremental ? options.Password : null);

            if (File.Exists(output)) File.Delete(output); // overwriting one's own copy, like SaveAs
            File.Move(temp, output);
        }
        catch (Exception ex)
        {
            // Any failure, including a failed verification, removes the temp file. An existing
            // output survives unless the failure came after its deletion.
            TryDelete(temp);
            return new SignResult { Status = SignStatus.Failed, Message = Localizer.SaveCopyFailed(ex.Message), Analysis = analysis };
        }

        // History errors are swallowed, so a file that was saved is still reported as Signed.
        // Without an analysis (Apply with null), Method is "Manual" and Confidence 1.
        if (!options.NoHistory && History != null)
            try
            {
                // The recorded page is that of the first signature stamp, or 0 if there is none.
                var sig = stamps.FirstOrDefault(s => s.Kind == StampKind.Signature);
                var facts = analysis?.Review?.Facts;
                History.Append(new HistoryEntry
                {
                    Time = DateTimeOffset.Now,
                    Source = Path.GetFullPath(options.SourceDocument ?? pdfPath),
                    Output = output,
                    Sha256 = analysis?.Sha256 ?? SigningHistory.Sha256Of(pdfPath),
                    Counterparty = analysis?.Counterparty,
                    CounterpartyKeys = analysis?.CounterpartyKeys.ToList() ?? new(),
                    Method = analysis?.Chosen?.Method.ToString() ?? "Manual",
                    Confidence = analysis?.Confidence ?? 1,
                    Page = sig?.Page ?? 0,
                    Signatory = Profile.Signatory.Name,
                    InvoiceNumber = facts?.InvoiceNumber,
                    Amount = facts?.Total,
                    Currency = facts?.Currency,
                    OwnIbans = facts?.OwnIbans.ToList() ?? new(),
                    CounterpartyIbans = facts?.CounterpartyIbans.ToList() ?? new(),
                    Flags = analysis?.Review?.Flags.Where(f => f.Severity != FlagSeverity.Info)
                        .Select(f => f.ToString()).ToList() ?? new(),
                });
            }
            catch
            {
            }

        return new SignResult
        {
            Status = SignStatus.Signed,
            Message = Localizer.SignedFile(Path.GetFileName(output)),
            OutputPath = output,
            Analysis = analysis,
            Incremental = incremental,
        };
    }

    /// <summary>
    /// Reads the written file back: each signature or image stamp is where it was asked for.
    /// </summary>
    private static void Verify(string path, IReadOnlyList<Stamp> stamps, string password)
    {
        // The written file is parsed afresh and every page is read once before any stamp is
        // checked.
        var doc = PdfFile.Open(path, password);
        var reader = new ContentReader(doc);
        var pages = doc.Pages.Select(reader.Read).ToList();

        foreach (var s in stamps.Where(s => s.Kind is StampKind.Signature or StampKind.Image))
        {
            if (s.Page < 1 || s.Page > doc.Pages.Count)
                throw new InvalidOperationException($"page {s.Page} is missing after writing");
            var target = doc.Pages[s.Page - 1].Info.ToView(s.Rect);
            // A stamp counts as found when some image overlaps it by more than half the smaller of
            // the two areas. For a 100 by 40 target (area 4000) and an equal image, 2500
            // overlapping beats 2000 and passes.
            var found = pages[s.Page - 1].Images.Any(v =>
                v.IntersectionArea(target) > 0.5 * Math.Min(v.Area, target.Area));
            if (!found)
                throw new InvalidOperationException($"the check did not find the signature on page {s.Page} after writing");
        }
    }

    private static void TryDelete(string path)
    {
        // Cleanup is best effort; a failure to delete never hides the original error.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    // ---- teaching: memorise the placement actually used ----

    public SignTemplate RememberPlacement(string pdfPath, int page, PdfRect signatureRect, SignOptions options = null)
    {
        // Learning a placement needs both a template store and keys that can identify similar
        // documents later.
        if (Templates == null) throw new InvalidOperationException("No template store.");
        // By default templates are ignored, so an existing template cannot shape the keys.
        // Caller-supplied options are used exactly as given.
        var core = AnalyzeCore(pdfPath, options ?? new SignOptions { IgnoreTemplates = true });
        if (core.Analysis.Status == SignStatus.Failed)
            throw new InvalidOperationException(core.Analysis.Message);
        var keys = TemplateStore.DocumentKeys(core.Analysis, core.Producer);
        if (keys.Count == 0) throw new InvalidOperationException(Localizer.NoTemplateKeys);

        // signatureRect comes in PDF space; templates store view space.
        var rect = core.Pages[page - 1].Info.ToView(signatureRect);
        // The template stores the rectangle in view space, together with the page models and
        // counterparty.
        var tmpl = TemplateStore.Create(core.Pages, page, rect, keys, core.Analysis.Counterparty);
        Templates.Add(tmpl);
        return tmpl;
    }

    // ---- helpers ----

    private static readonly Dictionary<string, (DateTime Mtime, SignatureImage Image)> ImageCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Images are cached by full path, case-insensitively, and reused while the file's last write
    /// time is unchanged. Loading happens inside the lock, so concurrent callers for one path load
    /// it only once.
    /// </summary>
    private static SignatureImage LoadImage(string path)
    {
        var full = Path.GetFullPath(path);
        var mtime = File.GetLastWriteTimeUtc(full);
        lock (ImageCache)
        {
            if (ImageCache.TryGetValue(full, out var hit) && hit.Mtime == mtime) return hit.Image;
            var img = SignatureImage.Load(full);
            ImageCache[full] = (mtime, img);
            return img;
        }
    }

    /// <summary>
    /// Bundles what AnalyzeCore found so callers can reuse the page models and producer without
    /// reopening the PDF.
    /// </summary>
    private sealed record Core(DocumentAnalysis Analysis, IReadOnlyList<PageModel> Pages, string Producer);
}
