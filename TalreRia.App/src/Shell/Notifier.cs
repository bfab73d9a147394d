using TalreRia.App.Ui;
using TalreRia.Core;

namespace TalreRia.App.Shell;

/// <summary>
/// Notifications for the tray app: one toast window summarising
/// what happened to the documents.
/// </summary>
internal static class Notifier
{
    /// <summary>
    /// Shows one toast for a batch of sign results and waits until
    /// the toast window is done.
    /// </summary>
    public static void ShowResults(IReadOnlyList<(string File, SignResult Result)> results)
    {
        if (results.Count == 0) return;

        string title;
        string text;
        ToastKind icon;
        (string Label, Action Run)? primary = null, secondary = null;

        if (results.Count == 1)
        {
            var (file, result) = results[0];
            // A clean sign is green; a plain one that still came
            // back with notes is amber, so the queue doesn't read
            // as a wall of green when something was off.
            bool hasWarnings = result.Analysis?.Review?.HasWarnings == true;
            title = result.Status switch
            {
                SignStatus.Signed          => T.Signed,
                SignStatus.NeedsReview     => T.CheckPlace,
                SignStatus.RedFlags        => T.CheckDocument,
                SignStatus.AlreadySigned   => T.AlreadySigned,
                SignStatus.NoJalvivioPlace => T.NotSigned,
                SignStatus.OtherTeamMember => T.NotSigned,
                _                          => T.SignError
            };
            icon = result.Status switch
            {
                SignStatus.Signed => hasWarnings ? ToastKind.Warning : ToastKind.Success,
                SignStatus.NeedsReview => ToastKind.Warning,
                SignStatus.RedFlags => ToastKind.Error,
                SignStatus.AlreadySigned => ToastKind.Info,
                SignStatus.NoJalvivioPlace => ToastKind.Warning,
                SignStatus.OtherTeamMember => ToastKind.Warning,
                _ => ToastKind.Error
            };
            // The title already says what happened, so the text is the
            // file name followed by the reason with its first letter in
            // lower case and any status prefix removed.
            text = result.Status switch
            {
                SignStatus.Signed => System.IO.Path.GetFileName(result.OutputPath) + WarningLine(result),
                SignStatus.NeedsReview => System.IO.Path.GetFileName(file) + ": " + Lower(result.Message),
                _ => System.IO.Path.GetFileName(file) + ": " + Lower(StripPrefix(result.Message))
            };

            // Already-signed and failed results get no button.
            switch (result.Status)
            {
                case SignStatus.Signed:
                    primary = (T.OpenFolder, () => Reveal(result.OutputPath));
                    secondary = (T.OpenPdf, () => Open(result.OutputPath));
                    break;
                case SignStatus.NeedsReview:
                case SignStatus.RedFlags:
                    primary = (T.OpenPreview, () => PreviewLauncher.Start(file));
                    break;
                case SignStatus.NoJalvivioPlace:
                case SignStatus.OtherTeamMember:
                    // Both statuses open the preview as well, under a label that lets the user
                    // sign regardless.
                    primary = (T.SignAnyway, () => PreviewLauncher.Start(file));
                    break;
            }
        }
        else
        {
            var signed = results.Where(r => r.Result.Status == SignStatus.Signed).ToList();
            var review = results.Where(r => r.Result.Status
                is SignStatus.NeedsReview or SignStatus.RedFlags).ToList();
            // Anything not signed and not sent to review counts as skipped, including failures, so
            // a new status lands here and shows under the error list.
            var skipped = results.Where(r =>
                r.Result.Status != SignStatus.Signed
                && r.Result.Status != SignStatus.NeedsReview
                && r.Result.Status != SignStatus.RedFlags).ToList();

            title = T.SignedNofM(signed.Count, results.Count);
            // One list per kind, most urgent first. The window grows to fit.
            var lines = new List<string>();
            var flagged = review.Where(r => r.Result.Status == SignStatus.RedFlags).ToList();
            // Lines are added in a fixed order, red flags first, then previews, then notes; the
            // grouped skip lines below follow in first-seen order of their status.
            if (flagged.Count > 0) lines.Add(T.RedFlagsNotSigned + Names(flagged));
            var placed = review.Where(r => r.Result.Status == SignStatus.NeedsReview).ToList();
            if (placed.Count > 0) lines.Add(T.NeedPreview + Names(placed));
            // Signed files with warnings stay in the signed count; they only add a line and turn
            // the icon amber.
            var noted = signed.Where(r => r.Result.Analysis?.Review?.HasWarnings == true).ToList();
            if (noted.Count > 0) lines.Add(T.SignedWithNotes + Names(noted));
            foreach (var g in skipped.GroupBy(o => o.Result.Status))
                lines.Add((g.Key switch
                {
                    SignStatus.AlreadySigned => T.AlreadySignedList,
                    SignStatus.NoJalvivioPlace => T.NoPlaceList(Company),
                    SignStatus.OtherTeamMember => T.ColleagueSigns,
                    _ => T.ErrorList
                }) + Names(g.ToList()));
            // Reached only when every file signed without notes, since any other result adds a
            // line.
            if (lines.Count == 0)
                lines.Add(T.CopiesNextToOriginals);
            text = string.Join("\n", lines);

            // The most urgent thing decides the icon.
            icon = flagged.Count > 0 ? ToastKind.Error
                : skipped.Any(o => o.Result.Status == SignStatus.Failed) ? ToastKind.Error
                : review.Count + skipped.Count + noted.Count > 0 ? ToastKind.Warning
                : ToastKind.Success;

            // The preview button opens one preview per file in review, so five reviewed files
            // start five previews.
            if (review.Count > 0)
                primary = (T.OpenPreviewN(review.Count), () =>
                {
                    foreach (var it in review) PreviewLauncher.Start(it.File);
                });

            if (signed.Count > 0)
            {
                (string Label, Action Run) open = (T.OpenFolder, () => Reveal(signed[0].Result.OutputPath));
                // With no review button, the folder button moves up to primary so a button never
                // sits alone in the secondary slot.
                if (primary != null) secondary = open; else primary = open;
            }
        }

        ToastWindow.ShowAndWait(icon, title, text, primary, secondary);
    }

    /// <summary>
    /// One toast for a conversion: the saved PDF's name, or why the
    /// save didn't happen.
    /// </summary>
    public static void ShowConversions(IReadOnlyList<(string File, string? Pdf, string? Error)> results)
    {
        if (results.Count == 0) return;

        var done = results.Where(r => r.Pdf != null).ToList();
        var failed = results.Where(r => r.Pdf == null).ToList();

        string title;
        string text;
        ToastKind icon;
        (string Label, Action Run)? primary = null, secondary = null;

        if (results.Count == 1)
        {
            var (_, pdf, error) = results[0];
            if (pdf != null)
            {
                title = T.SavedAsPdf;
                text = System.IO.Path.GetFileName(pdf);
                icon = ToastKind.Success;
                primary = (T.OpenPdf, () => Open(pdf));
                secondary = (T.OpenFolder, () => Reveal(pdf));
            }
            else
            {
                title = T.PdfNotSaved;
                // Falls back to the file name when no error text came back.
                text = error ?? System.IO.Path.GetFileName(results[0].File);
                icon = ToastKind.Error;
            }
        }
        else
        {
            title = T.SavedAsPdfNofM(done.Count, results.Count);
            // Only the first failure's error is shown; with three failures named and two more, the
            // line ends with the "and more" text for 2.
            text = failed.Count == 0
                ? T.PdfsNextToDocs
                : T.FailedList + string.Join(", ",
                      failed.Take(3).Select(f => System.IO.Path.GetFileName(f.File))) +
                  (failed.Count > 3 ? T.AndMore(failed.Count - 3) : "") +
                  (failed[0].Error != null ? "\n" + failed[0].Error : "");
            // Error only when nothing was saved; a mix of saved and failed is a warning.
            icon = failed.Count == 0 ? ToastKind.Success
                 : done.Count == 0 ? ToastKind.Error
                 : ToastKind.Warning;
            if (done.Count > 0)
                primary = (T.OpenFolder, () => Reveal(done[0].Pdf!));
        }

        ToastWindow.ShowAndWait(icon, title, text, primary, secondary);
    }

    private static string Names(List<(string File, SignResult Result)> items)
    {
        // At most three names are listed; with seven items the rest become the "and more" text for
        // 4.
        var names = items.Take(3).Select(i => System.IO.Path.GetFileName(i.File));
        return string.Join(", ", names) +
               (items.Count > 3 ? T.AndMore(items.Count - 3) : "");
    }

    /// <summary>
    /// The flag a signed document carried, as its plain line. The window
    /// already says "Signed, with notes", so this doesn't label itself.
    /// </summary>
    private static string WarningLine(SignResult r)
    {
        var flag = r.Analysis?.Review?.Flags
            .FirstOrDefault(f => f.Severity == FlagSeverity.Warning);
        if (flag == null) return "";
        return T.NoteLine(Lower(flag.Message));
    }

    /// <summary>
    /// Results arrive as full sentences with status prefixes. The
    /// window's title already states the status, so we keep the
    /// sentence and drop the prefix.
    /// </summary>
    private static string StripPrefix(string message)
    {
        // The longer check prefix is tried before the plain one, since the first match wins and a
        // shorter prefix matched first would leave part of the longer one in the text.
        foreach (var p in new[] { Localizer.NotSignedCheckPrefix,Localizer.NotSignedPrefix, Localizer.AlreadySignedPrefix })
            if (message.StartsWith(p))
                return message[p.Length..];
        return message;
    }

    /// <summary>
    /// A whole-sentence reason plugs straight in after the file name, but
    /// the sentences start with a capital. Drop that to lower case so
    /// the two read as one sentence; acronyms (two capitals up front) are
    /// left alone.
    /// </summary>
    private static string Lower(string s)
    {
        // Strings of length 0 or 1 come back unchanged, so an empty message never indexes past its
        // end.
        if (s.Length <= 1 || !char.IsUpper(s[0]) || char.IsUpper(s[1]))
            return s;
        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    public static void Reveal(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName        = "explorer.exe",
                Arguments       = $"/select,\"{path}\"",
                UseShellExecute = true
            });
        }
        catch { /* nothing sensible to do */ }
    }

    /// <summary>Open a file with its default application.</summary>
    private static void Open(string path)
    {
        try
        {
            // Shell execution is what lets a document path open in its registered application.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName        = path,
                UseShellExecute = true
            });
        }
        catch { }
    }

    private static string Company
    {
        get
        {
            // If the profile can't be loaded, the list still names a company instead of failing
            // the toast.
            try { return SignerProfile.LoadOrDefault().DisplayCompany; }
            catch { return "TalreRia"; }
        }
    }

    /// <summary>
    /// Warns that signing isn't set up yet and offers to open the settings.
    /// </summary>
    public static void ShowNotSetUp() =>
        ToastWindow.ShowAndWait(ToastKind.Warning, T.NotSetUpTitle, T.NotSetUpText,
            (T.OpenSettings, () => Installer.StartSettings()));

    /// <summary>One-off toast: "you're up to date", "couldn't check", ...</summary>
    public static void Message(ToastKind kind, string title, string text)
        => ToastWindow.ShowAndWait(kind, title, text);
}
