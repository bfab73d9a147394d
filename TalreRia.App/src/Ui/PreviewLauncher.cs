using System.Diagnostics;
using TalreRia.App.Shell;
using TalreRia.Core;

namespace TalreRia.App.Ui;

internal sealed class PasswordNeededException : Exception
{
    public PasswordNeededException() { }
}

internal static class PreviewLauncher
{
    /// <summary>Spawn the signing-preview process. The caller keeps its own message loop — this never
    /// shows a modal window, so re-launching is safe even while the launcher itself is on screen.</summary>
    public static void Start(string pdf)
    {
        try
        {
            // The preview runs as a separate copy of this executable, so it gets its own message
            // loop instead of sharing the caller's.
            var psi = new ProcessStartInfo(Installer.CurrentExe) { UseShellExecute = false };
            psi.ArgumentList.Add("preview");
            psi.ArgumentList.Add(pdf);
            Process.Start(psi);
        }
        catch { }
    }

    /// <summary>
    /// Run the signing preview for a document, in a modal window on the calling thread — used by the
    /// file association, `talreria://sign?file=`, and the launcher window, so the same behaviour comes
    /// from every door into the app. Returns the exit code.
    /// </summary>
    public static int Open(string pdf, string? screenshot = null, bool accept = false, bool notify = true)
    {
        if (!File.Exists(pdf)) { MessageBox.Show(T.FileNotFoundShort, T.AppName); return 1; }
        if (SignerProfile.LoadOrDefault() is not { IsSetUp: true })
        {
            // Appropriate from the taskbar icon, the tray menu and a file association — anywhere the user
            // can mean to check something; the launcher window turns it off (it has its own notice).
            if (notify) Notifier.ShowNotSetUp();
            // Exit code 12 marks a signer with no completed setup, apart from the general failure
            // code 1.
            return 12;
        }
        Core.Conversion.PreparedPdf prepared;
        try
        {
            // A Word document is converted once, before the retry loop.
            Cursor.Current = Cursors.WaitCursor;
            // A conversion failure arrives as InvalidOperationException; its message is shown to
            // the user and the open ends with code 1.
            prepared = Core.Conversion.DocumentConverter.Prepare(pdf);
        }
        catch (InvalidOperationException ex)
        {
            if (notify) Notifier.Message(ToastKind.Error, T.CouldNotOpenDocument, ex.Message);
            return 1;
        }
        finally { Cursor.Current = Cursors.Default; }
        // Disposing the prepared document happens on every way out of the loop, including a
        // cancelled password prompt.
        using (prepared)
        {
            string? password = null;
            // The clock starts before the first window, so the recorded time includes every
            // password retry.
            var clock = Stopwatch.StartNew();
            string kind = Core.Telemetry.UsageEvent.DocumentKind(pdf);
            // Each pass builds a fresh preview from the same prepared file, with the latest
            // password; the loop ends only on a signature, a cancel, or a declined prompt.
            while (true)
            {
                using var form = new PreviewForm(prepared.PdfPath, password)
                    { ScreenshotPath = screenshot, AcceptOnLoad = accept, SourceDocument = prepared.SourceDocument };
                Application.Run(form);
                if (form.Result is { } result)
                {
                    Telemetry.Track("preview", ("result", "signed"), ("kind", kind), ("ms", clock.Elapsed), ("password", password is not null));
                    // The telemetry record is one per document signing in either mode.
                    Telemetry.Track(Core.Telemetry.UsageEvent.ForSign(result, pdf, clock.Elapsed, "preview"));
                    if (notify) Notifier.ShowResults([(pdf, result)]);
                    return 0;
                }
                // No result and no password request means the user closed the preview, which is
                // recorded as a cancel.
                if (!form.NeedsPassword) { Telemetry.Track("preview", ("result", "cancelled"), ("kind", kind), ("ms", clock.Elapsed)); return 1; }
                password = PasswordPrompt.Ask(Path.GetFileName(pdf));
                if (password is null) return 1;
            }
        }
    }
}
