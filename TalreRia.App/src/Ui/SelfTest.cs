/*
 * Runs a fixed sequence of named checks on the real machine and reports the outcome as text plus
 * an exit code. Each check is a lambda passed to the local Step helper, which runs it at once,
 * records an "ok" line with the detail string it returns or a "FAIL" line with the exception, and
 * counts failures. Checks signal failure by throwing, mostly through Expect, so one failing check
 * never stops the later ones. The report buffer and the failure counter are shared by all steps,
 * and the report file is written only after the last step. The nested Com class does late-bound
 * IDispatch calls through reflection, and the user32 imports let the two interactive steps find
 * and drive their own windows.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using TalreRia.App.Interop;
using TalreRia.App.Shell;
using TalreRia.Core;
using TalreRia.Core.Conversion;
using TalreRia.Core.Telemetry;
using TalreRia.Update;
using WinForms = System.Windows.Forms;

namespace TalreRia.App.Ui;

/// <summary>
/// `TalreRia.exe selftest [folder]` — a real run on the real PC: the files we own are written,
/// read back and compared (the profile must survive a round trip and be written out a second time
/// identically), usage statistics are checked for redaction, and shortcuts, DPAPI, the version,
/// embedded resources, the update answer, Authenticode, the autostart state and late-bound COM are
/// exercised. With <c>interactive</c> the file dialog and drag and drop are tried as well. There is
/// no console (WinExe), so the only trace is `&lt;folder&gt;\selftest.txt` plus the exit code
/// (0 when every check passed).
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Returns 0 when no step failed and 1 otherwise; setup before the first step (resolving and
    /// creating the folder) is not guarded by Step, so an exception there leaves Run without a
    /// report.
    /// </summary>
    public static int Run(string folder, bool interactive = false)
    {
        // A null folder falls back to TalreRia\selftest under the temp directory; GetFullPath
        // resolves a relative argument against the current directory, so the report path is
        // absolute.
        folder = Path.GetFullPath(folder ?? Path.Combine(Path.GetTempPath(), "TalreRia", "selftest"));
        // Must exist before any step writes into it; CreateDirectory does nothing if the folder is
        // already there.
        Directory.CreateDirectory(folder);
        var report = new StringBuilder();
        // Captured by the Step closure and incremented there; the exit code is derived from it.
        var failed = 0;
        // Saves the current (or default) profile, reloads it and saves the reload, so comparing
        // the two files shows that serialization is deterministic and that loading loses nothing
        // that Save writes.
        Step("profile JSON", () =>
        {
            var profile = SignerProfile.LoadOrDefault();
            var first = Path.Combine(folder, "profile.json");
            profile.Save(first);
            var loaded = SignerProfile.LoadOrDefault(first);
            var second = Path.Combine(folder, "profile-2.json");
            loaded.Save(second);
            var text = File.ReadAllText(first);
            Expect(text == File.ReadAllText(second), "the second save differs from the first");
            // Teammates are compared only by count, so a change inside a teammate entry would not
            // be caught here.
            Expect(loaded.Signatory.Name == profile.Signatory.Name
                && loaded.Signatory.Aliases.SequenceEqual(profile.Signatory.Aliases)
                && loaded.CompanyNames.SequenceEqual(profile.CompanyNames)
                && loaded.Teammates.Count == profile.Teammates.Count
                && loaded.SignatureImagePath == profile.SignatureImagePath
                && loaded.SignatureHeightMm == profile.SignatureHeightMm
                && loaded.Review.Rules == profile.Review.Rules
                && loaded.Review.Ai == profile.Review.Ai,
                "values lost in the round trip");
            // Matches literal text: the property name in camelCase followed by a space and the
            // opening brace, which is how indented output with nested objects looks.
            Expect(text.Contains("\"signatory\": {") && text.Contains("\"review\": {"),
                "not indented camelCase JSON");
            Expect(!text.Contains("\\u04"), "Cyrillic is escaped");
            // Informational only: the result goes into the report but never fails the step.
            var sameAsCurrent = File.Exists(SignerProfile.DefaultPath) && File.ReadAllText(SignerProfile.DefaultPath) == text;
            return $"{loaded.Signatory.Name}, {loaded.CompanyNames.Count} company names; " +
                $"same text as the current profile.json: {(sameAsCurrent ? "yes" : "no")}";
        });
        Step("templates JSON", () =>
        {
            var path = Path.Combine(folder, "templates.json");
            // Starts from an empty store so that Single below sees exactly the one template;
            // File.Delete does not throw when the file is absent.
            File.Delete(path);
            var template = new SignTemplate
            {
                Keys = ["iban:pl00test", "producer:selftest"],
                Counterparty = "ТОВ «Тест»", AnchorText = "podpis", PageFromEnd = 1,
                Dx = 1.5, Dy = -2.25, Width = 120.5, Height = 45,
            };
            new TemplateStore(path).Add(template);
            var back = new TemplateStore(path).All.Single();   // a fresh store: read from disk, not cached
            Expect(back.Id == template.Id && back.Created == template.Created
                && back.Keys.SequenceEqual(template.Keys)
                && back.Counterparty == template.Counterparty && back.AnchorText == template.AnchorText
                && back.PageFromEnd == 1 && back.Dx == template.Dx && back.Dy == template.Dy
                && back.Width == template.Width && back.Height == template.Height,
                "values lost in the round trip");
            // Short-circuits: Remove must report success, and only then is a second fresh store
            // read to confirm the file now holds nothing.
            Expect(new TemplateStore(path).Remove(template.Id) && new TemplateStore(path).All.Count == 0,
                "remove did not work");
            return "saved, read back, removed";
        });
        Step("history JSON lines", () =>
        {
            var path = Path.Combine(folder, "history.jsonl");
            // Cleared first, otherwise lines from an earlier run would be read back and the count
            // of two would fail.
            File.Delete(path);
            var entry = new HistoryEntry
            {
                Time = DateTimeOffset.Now, Source = Path.Combine(folder, "invoice.pdf"), Sha256 = "00ff",
                Counterparty = "Acme", CounterpartyKeys = ["tax:123"], Method = "Rules", Confidence = 0.93,
                Page = 2, InvoiceNumber = "FV 1/2026", Amount = 1234.56m, Currency = "PLN",
                CounterpartyIbans = ["PL00"], Flags = ["Сумма не сходится"],
            };
            var history = new SigningHistory(path);
            // The same entry is appended twice so the count check proves Append adds a line
            // instead of overwriting the file.
            history.Append(entry);
            history.Append(entry);
            var back = history.Read().ToList();
            Expect(back.Count == 2, $"{back.Count} entries read");
            var first = back[0];
            // Output is never set on the entry, so this also checks that an unset property comes
            // back as null.
            Expect(first.Time == entry.Time && first.Source == entry.Source && first.Amount == entry.Amount
                && first.Currency == entry.Currency && first.Confidence == entry.Confidence
                && first.Flags.SequenceEqual(entry.Flags) && first.CounterpartyKeys.SequenceEqual(entry.CounterpartyKeys)
                && first.Output == null,
                "values lost in the round trip");
            // ReadAllLines returning 2 confirms one JSON object per line with no line breaks
            // inside an entry.
            Expect(File.ReadAllLines(path).Length == 2 && File.ReadAllText(path).Contains("Сумма"),
                "not one line per entry / Cyrillic escaped");
            return "2 lines written and read back";
        });
        Step("statistics events (JSON, redaction, stack frames)", () =>
        {
            // What would go out as statistics: the result of a sign with a company name in its
            // message (it must not travel), and an error whose message holds a path and a name
            // (not into the batch either).
            var sign = UsageEvent.ForSign(
                new SignResult { Status = SignStatus.NeedsReview, Message = "Nova Fintech LLC" },
                Path.Combine(folder, "Umowa.pdf"), TimeSpan.FromMilliseconds(512), "menu", 1, false, false);
            // The exception is really thrown and caught, not just constructed, so it carries a
            // stack trace and the error event can contain frames.
            Exception problem;
            try { throw new IOException("Could not open C:\\Users\\x\\Umowa Kowalski.pdf"); }
            catch (Exception caught) { problem = caught; }
            var error = UsageEvent.ForError("selftest", problem);
            // The batch is built exactly as for sending, so the checks below see the bytes that
            // would leave the machine.
            var batch = TelemetryQueue.BuildBatch(
                new InstallInfo { InstallId = Guid.NewGuid().ToString("D"), Version = "0.0.1" },
                new[] { sign.ToJson(), error.ToJson() }, null);
            using var document = JsonDocument.Parse(batch);
            var events = document.RootElement.GetProperty("events");
            var text = Encoding.UTF8.GetString(batch);
            Expect(events.GetArrayLength() == 2 && events[0].GetProperty("status").GetString() == "NeedsReview",
                "sign event lost");
            // Searches the raw UTF-8 text instead of single fields, so a name or path anywhere in
            // the batch, nested or not, fails the step.
            Expect(!text.Contains("Nova") && !text.Contains("Umowa") && !text.Contains("C:\\"),
                "a name or a path got into the batch: " + text);
            // Frames are optional in an error event; their absence reports 0 rather than failing.
            var frames = events[1].TryGetProperty("frames", out var value) ? value.GetArrayLength() : 0;
            return $"{batch.Length} bytes, error message «{events[1].GetProperty("message").GetString()}», " +
                $"{frames} stack frame(s)";
        });
        Step("shortcut (.lnk, IShellLinkW + IPersistFile)", () =>
        {
            var path = Path.Combine(folder, "TalreRia (selftest).lnk");
            // Created outside the try, so if creation throws there is nothing for the finally to
            // delete; once it exists, the shortcut is removed whether or not the read-back
            // matches.
            Native.CreateShortcut(path, Installer.CurrentExe, "sign", "Подписать: self-test");
            try
            {
                var (target, arguments, description) = Native.ReadShortcut(path);
                // Target paths are compared case-insensitively, as Windows paths are; arguments
                // and description must match exactly.
                Expect(string.Equals(target, Installer.CurrentExe, StringComparison.OrdinalIgnoreCase)
                    && arguments == "sign" && description == "Подписать: self-test",
                    $"read back: {target} | {arguments} | {description}");
                return $"{new FileInfo(path).Length} bytes, target/arguments/description read back";
            }
            finally { File.Delete(path); }
        });
        Step("DPAPI (claude.key)", () =>
        {
            var secret = Encoding.UTF8.GetBytes("selftest: не ключ");
            var blob = KeyStore.Protect(secret);
            // The blob must differ from the plaintext and Unprotect must return the original
            // bytes, so an identity "protection" would fail.
            Expect(!blob.AsSpan().SequenceEqual(secret) && KeyStore.Unprotect(blob).AsSpan().SequenceEqual(secret),
                "round trip failed");
            return $"{secret.Length} → {blob.Length} bytes and back";
        });
        Step("version (Settings → Apps)", () =>
        {
            var version = WinForms.Application.ProductVersion;
            // Rejects an empty version and one beginning with 0.0.0, which is what an assembly
            // without a set version reports.
            Expect(version.Length > 0 && !version.StartsWith("0.0.0"), "no version: " + version);
            // Drops anything after '+', so "1.2.3+abc" is reported as "1.2.3".
            return version.Split('+')[0];
        });
        Step("embedded icon", () =>
        {
            // The pattern { Length: > 0 } fails for a null stream as well, so a missing resource
            // and an empty one both end up here.
            foreach (var name in new[] { "app.ico", "app.png" })
                using (var stream = typeof(SelfTest).Assembly.GetManifestResourceStream(name))
                    Expect(stream is { Length: > 0 }, name + " is missing");
            using var bitmap = AppIcon.GetBitmap(36);
            return $"app.ico {AppIcon.Get().Width}px, app.png → {bitmap.Width}px";
        });
        Step("licence and privacy texts (embedded)", () =>
        {
            foreach (var name in new[] { "EULA.en.md", "EULA.ru.md", "PRIVACY.en.md", "PRIVACY.ru.md" })
                using (var stream = typeof(SelfTest).Assembly.GetManifestResourceStream(name))
                    Expect(stream is { Length: > 1000 }, name + " is missing");
            return "EULA and privacy policy, EN and RU";
        });
        Step("update answer JSON", () =>
        {
            // 64 characters is the length of a SHA-256 digest written in hex.
            var digest = new string('a', 64);
            var info = UpdateInfo.Parse("{\"version\":\"0.2.0\",\"url\":\"https://sign-api.jalvivio.example/v1/download/0.2.0\"," +
                "\"sha256\":\"" + digest + "\",\"size\":23456789,\"notes\":\"Исправления\",\"mandatory\":false}");
            Expect(Versions.Display(info.Version) == "0.2.0" && info.Size == 23456789 && info.Notes == "Исправления",
                "values lost");
            return $"{Versions.Display(info.Version)}, {info.Size} bytes, {info.Url.Host}";
        });
        Step("Authenticode (WinVerifyTrust)", () =>
        {
            var self = Authenticode.Check(Installer.CurrentExe);
            // An unsigned build passes, but a signature that is present and not trusted fails the
            // step.
            Expect(self.Trusted || self.Code == -2146762496, "this exe: " + self.Describe());   // TRUST_E_NOSIGNATURE
            // msedge.exe, where present, must come out signed by Microsoft.
            var edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Microsoft", "Edge", "Application", "msedge.exe");
            var edgeText = "";
            // Where Edge is not installed at this path the step passes on this exe alone.
            if (File.Exists(edge))
            {
                var check = Authenticode.Check(edge);
                Expect(check.Trusted && check.Subject.Contains("Microsoft"), "msedge.exe: " + check.Describe());
                edgeText = "; msedge.exe " + check.Describe();
            }
            return "this exe " + self.Describe() + edgeText;
        });
        Step("autostart and updates (state only, nothing changed)", () =>
        {
            var state = Background.NotificationState();
            // SHQueryUserNotificationState reports values 1 to 7; anything else means the call or
            // its wrapper returned garbage.
            Expect(state is >= 1 and <= 7, $"SHQueryUserNotificationState: {state}");
            return $"autostart wanted {(AppState.Autostart ? "yes" : "no")}, Run entry " +
                $"{(Autostart.IsRegistered ? "yes" : "no")}, Task Manager " +
                $"{(Autostart.DisabledInTaskManager ? "disabled" : "enabled")}, agent running " +
                $"{(Agent.IsRunning ? "yes" : "no")}, user state {state}{ (Background.UserIsBusy() ? " (busy)" : "") }; " +
                Updater.StatusLine();
        });
        Step("late-bound COM (as for Word)", () =>
        {
            object dictionary = Com.Create("Scripting.Dictionary");
            object fso = Com.Create("Scripting.FileSystemObject");
            object? drives = null;
            try
            {
                // CompareMode 1 is text comparison, which makes keys case-insensitive; that is why
                // Exists("KEY") after Add("Key") shows the property set took effect.
                Com.Set(dictionary, "CompareMode", 1);
                Com.Call(dictionary, "Add", "Key", 42);
                Expect(Com.Call(dictionary, "Exists", "KEY") is true, "property set had no effect");
                // Item is a parameterized property, which Call can read because it passes both
                // InvokeMethod and GetProperty.
                Expect(Com.Get(dictionary, "Count") is 1 && Com.Call(dictionary, "Item", "key") is 42,
                    "values do not come back");
                Expect(Com.Call(fso, "GetTempName") is string temp && temp.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase),
                    "string result");
                // Kept in the outer variable so the finally block can release it even if a later
                // check throws.
                drives = Com.Get(fso, "Drives");
                Expect(drives != null && Marshal.IsComObject(drives) && Com.Get(drives, "Count") is int count && count > 0,
                    "COM object result");
                var threw = false;
                try { Com.Call(dictionary, "NoSuchMethod"); }
                catch { threw = true; }
                Expect(threw, "an unknown member did not throw");
            }
            finally
            {
                // Releases the nested Drives collection first, then the objects that produced it;
                // null entries are skipped when the step failed before Drives was read.
                foreach (var releaseTarget in new object?[] { drives, fso, dictionary })
                    if (releaseTarget != null && Marshal.IsComObject(releaseTarget))
                        Marshal.FinalReleaseComObject(releaseTarget);
            }
            return "Scripting.Dictionary / FileSystemObject: set, get, call, nested object; Word installed: " +
                (DocumentConverter.HasWord ? "yes" : "no");
        });
        Step("file dialog (IFileOpenDialog, as «Выбрать картинку…»)", () =>
        {
            // A skipped step returns normally and is reported as ok, not as a failure.
            if (!interactive)
                return "skipped (selftest --interactive, while nobody works at the PC)";
            // A real file is written so the dialog has something to select and the returned path
            // can be compared with it.
            var picture = Path.Combine(folder, "pick.png");
            using (var icon = AppIcon.GetBitmap(16))
                icon.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
            using var dialog = new WinForms.OpenFileDialog
            {
                Title = "TalreRia self-test",
                Filter = "Картинки (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                InitialDirectory = folder,
                FileName = "pick.png",
            };
            // Shown modally, while a timer on the same thread finds its window and clicks Open on
            // it through the API, which works however many windows are on top. A second click
            // follows in case the first was missed; if the window is still there later, it is closed.
            var seen = 0;
            // A WinForms timer ticks on the UI thread, and the modal dialog's message loop keeps
            // delivering its ticks while ShowDialog blocks.
            using var watchdog = new WinForms.Timer { Interval = 250 };
            watchdog.Tick += (_, _) =>
            {
                // #32770 is the standard dialog window class; matching the title as well finds
                // only this test's dialog.
                var hwnd = FindWindow("#32770", "TalreRia self-test");
                if (hwnd == 0)
                    return;
                // seen counts only ticks on which the window was found: clicks go out on the 3rd
                // and 6th sighting (about 0.75 s and 1.5 s), and from the 15th (about 3.75 s)
                // WM_CLOSE is posted each tick.
                if (++seen is 3 or 6)
                {
                    var open = GetDlgItem(hwnd, 1);   // IDOK
                    if (open != 0)
                        PostMessage(open, 0x00F5, 0, 0);   // BM_CLICK
                }
                else if (seen > 14)
                    PostMessage(hwnd, 0x0010, 0, 0);        // WM_CLOSE
            };
            watchdog.Start();
            // Returns Cancel if the watchdog had to close the window, which then fails the Expect
            // below.
            var result = dialog.ShowDialog();
            watchdog.Stop();
            Expect(result == WinForms.DialogResult.OK
                && string.Equals(dialog.FileName, picture, StringComparison.OrdinalIgnoreCase),
                $"{result}: {dialog.FileName}");
            return "shown, Open pressed, the chosen path came back";
        });
        Step("drag and drop (signature onto the page, OLE)", () =>
        {
            if (!interactive)
                return "skipped (selftest --interactive, while nobody works at the PC)";
            using var form = new WinForms.Form
            {
                Text = "TalreRia self-test", FormBorderStyle = WinForms.FormBorderStyle.None,
                ShowInTaskbar = false, TopMost = true, StartPosition = WinForms.FormStartPosition.Manual,
                Size = new System.Drawing.Size(480, 360),
                Location = WinForms.Cursor.Position - new System.Drawing.Size(240, 180),
            };
            var canvas = new PageCanvas { Dock = WinForms.DockStyle.Fill };
            form.Controls.Add(canvas);
            string? dropped = null;
            // Only the dragged data is kept; the drop coordinates are not checked.
            canvas.DroppedAt += (what, _, _) => dropped = what;
            // Give up after five seconds rather than hang in the drag loop.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // QueryContinueDrag is raised repeatedly on the drag source during the drag loop, so
            // cancelling there ends DoDragDrop once the deadline passes.
            canvas.QueryContinueDrag += (_, e) =>
            {
                if (DateTime.UtcNow > deadline)
                    e.Action = WinForms.DragAction.Cancel;
            };
            using var pump = new WinForms.Timer { Interval = 100 };
            string? outcome = null;
            using var start = new WinForms.Timer { Interval = 300 };
            // Fires once, 300 ms after the form is shown, giving the window time to appear under
            // the cursor before the drag starts.
            start.Tick += (_, _) =>
            {
                start.Stop();
                var hwnd = WindowFromPoint(WinForms.Cursor.Position);
                // The drag only lands if the canvas itself is the window under the cursor;
                // otherwise the step is reported as skipped with the covering window's class.
                if (hwnd != canvas.Handle)   // another window is over the point - the test cannot run now
                {
                    var name = new StringBuilder(256);
                    GetClassName(hwnd, name, name.Capacity);
                    outcome = $"skipped: the mouse ({WinForms.Cursor.Position}) is over «{name}», not the test window ({form.Bounds})";
                }
                else
                {
                    pump.Start();
                    // DoDragDrop blocks until the data is dropped or the drag is cancelled and
                    // returns the resulting effect; the cursor already over the canvas makes it
                    // the drop target.
                    outcome = "effect " + canvas.DoDragDrop("signature", WinForms.DragDropEffects.Copy);
                    pump.Stop();
                }
                // Closing the form ends ShowDialog below in both branches.
                form.Close();
            };
            form.Shown += (_, _) => start.Start();
            form.ShowDialog();
            // A skip here, like the non-interactive skip, leaves the step reported as ok.
            if (outcome?.StartsWith("skipped", StringComparison.Ordinal) == true)
                return outcome;
            Expect(dropped == "signature", "nothing dropped (" + outcome + ")");
            return "\"signature\" dropped on the page canvas, " + outcome;
        });
        // Written once, after every step has run; a step's own failure is caught by Step, so it
        // cannot prevent this write.
        File.WriteAllText(Path.Combine(folder, "selftest.txt"), report.ToString());
        return failed == 0 ? 0 : 1;

        // Runs the test immediately; its return value becomes the detail of the ok line.
        void Step(string name, Func<string> test)
        {
            try
            {
                report.AppendLine($"ok    {name}: {test()}");
            }
            catch (Exception exception)
            {
                failed++;
                // The exception's ToString puts the type, message and stack trace into the report.
                report.AppendLine($"FAIL  {name}: {exception}");
            }
        }
    }

    /// <summary>
    /// Turns a false condition into an exception carrying the description, which Step then reports
    /// as FAIL.
    /// </summary>
    private static void Expect(bool condition, string what)
    {
        if (!condition)
            throw new InvalidOperationException(what);
    }

    // FindWindow/GetDlgItem/PostMessage/ WindowFromPoint/GetClassName — the file-dialog and drag-and-drop steps.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string className, string windowName);
    /// <summary>
    /// Returns 0 when the dialog has no child with that id.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetDlgItem(nint dialog, int id);
    /// <summary>
    /// Returns the deepest window at the screen point, which is why it is compared with the canvas
    /// handle rather than the form.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(System.Drawing.Point point);
    /// <summary>
    /// Fills the buffer with at most capacity characters, including the terminator.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int capacity);
    /// <summary>
    /// Posts the message to the window's queue and returns without waiting for it to be handled.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);

    // Late binding through IDispatch, the way Word is driven.
    private static class Com
    {
        // CreateInstance of an open type is linker-safe here: the types are COM classes resolved
        // by ProgID (Scripting.Dictionary...), and COM types are never trimmed away.
        [UnconditionalSuppressMessage(
            "Trimming", "IL2072", Justification = "COM class from a ProgID, created by CoCreateInstance.")]
        public static object Create(string progId) =>
            Activator.CreateInstance(Type.GetTypeFromProgID(progId)
                ?? throw new InvalidOperationException(progId + " is not registered"))!;
        /// <summary>
        /// Reads a property by name.
        /// </summary>
        public static object Get(object o, string name) => Invoke(o, name, BindingFlags.GetProperty);
        public static void Set(object o, string name, object value) =>
            Invoke(o, name, BindingFlags.SetProperty, value);
        /// <summary>
        /// Passes both flags so the same call works for methods and for parameterized properties
        /// such as Item.
        /// </summary>
        public static object Call(object o, string name, params object[] args) =>
            Invoke(o, name, BindingFlags.InvokeMethod | BindingFlags.GetProperty, args);
        /// <summary>
        /// InvokeMember on a COM object's runtime type dispatches by name through IDispatch; an
        /// unknown name throws, which the COM step relies on, and a member with no return value
        /// yields null despite the non-null signature.
        /// </summary>
        [UnconditionalSuppressMessage(
            "Trimming", "IL2075", Justification = "IDispatch by name on a COM object.")]
        private static object Invoke(object o, string name, BindingFlags flags, params object[] args) =>
            o.GetType().InvokeMember(name, flags, null, o, args)!;
    }
}
