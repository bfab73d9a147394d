using TalreRia.App.Shell;
using TalreRia.App.Ui;
using TalreRia.Core;
using TalreRia.Core.Conversion;

namespace TalreRia.App;

static class Program
{
    /// <summary>Entry point.
    /// <list type="bullet">
    /// <item><c>TalreRia sign &lt;file...&gt; [--no-notify] [--all]</c> — sign or convert</item>
    /// <item><c>TalreRia topdf &lt;file...&gt; [--no-notify] [--all]</c> — make signable PDFs</item>
    /// <item><c>TalreRia preview &lt;pdf&gt; [--screenshot path] [--accept] [--no-notify]</c> — open a PDF with signatures</item>
    /// <item><c>TalreRia update</c> — self-update</item>
    /// <item><c>TalreRia agent</c> — the background worker</item>
    /// <item><c>TalreRia</c> / <c>settings</c> — open settings</item>
    /// <item><c>TalreRia setup</c> / <c>install</c> — set up the program</item>
    /// <item><c>TalreRia uninstall</c></item>
    /// </list>
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Hooked before anything else, so an exception thrown by any later startup step still
        // reaches the log.
        ErrorLog.Hook();
        Telemetry.HookCrashes();
        UseProfileLanguage();
        // With no arguments the command is empty, which opens the settings. Lowercasing makes
        // command names case-insensitive.
        string command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        string[] rest = args.Skip(1).ToArray();

        // ---- The background worker: no window, no message box. ----
        if (command == "agent")
        {
            // The agent returns before the Windows Forms setup, so its failures go only to the log
            // and never show a dialog.
            try { return Agent.Run(Flags.Parse(rest)); }
            catch (Exception ex) { ErrorLog.Write("Agent", ex); return 1; }
        }

        // This must run before any window or message box. HookWindows must run here too, because
        // the unhandled-exception mode can only be set before the first window is created.
        ApplicationConfiguration.Initialize();
        ErrorLog.HookWindows();

        try
        {
            switch (command)
            {
                case "sign":
                    // Every argument starting with "--" is dropped from the file list, so a file
                    // whose name starts with "--" cannot be passed this way.
                    return AndKeepUpdating(SignSession.Run(rest.Where(a => !a.StartsWith("--")).ToArray(), !rest.Contains("--no-notify"), SessionMode.Sign, rest.Contains("--all")));

                case "topdf":
                    // Make signable PDFs from the given files.
                    return AndKeepUpdating(SignSession.Run(rest.Where(a => !a.StartsWith("--")).ToArray(), !rest.Contains("--no-notify"), SessionMode.ToPdf, rest.Contains("--all")));

                case "preview":
                    var flags = Flags.Parse(rest);
                    if (flags.Has("screenshot") || flags.Has("accept"))
                        TestDisplay.Enable();
                    // Flags.Parse treats the token after a flag as that flag's value, so the
                    // screenshot path would otherwise count as the PDF. Only the screenshot value
                    // is excluded: in "--accept a.pdf", a.pdf is still found. With no bare
                    // argument, the path is null.
                    return AndKeepUpdating(PreviewLauncher.Open(rest.FirstOrDefault(a => !a.StartsWith("--") && a != flags.Get("screenshot")),
                                        flags.Get("screenshot"), flags.Has("accept"), !flags.Has("no-notify")));

                case "update":
                    return Updater.RunCommand(Flags.Parse(rest));

                case "probe":
                    SignerProfile.LoadOrDefault();
                    AppIcon.Get();
                    // Only exercises profile and icon loading. A failure there reaches the catch
                    // below and exits with 1 instead of 23.
                    return 23;

                case "setup":
                case "install":
                    return Installer.RunSetup(Flags.Parse(rest));

                case "uninstall":
                    return Installer.RunUninstall(Flags.Parse(rest));

                case "settings":
                case "":
                    // A run with no arguments opens the settings; the installer decides from where this copy runs.
                    return Installer.RunSetup(Flags.Parse(rest), Installer.IsRunningInstalled);

                case "screenshot":
                    // Dev: draw a screen to a PNG, no window
                    TestDisplay.Enable();
                    // "pages" needs two more arguments. Fewer throw, and the catch below logs the
                    // error and returns 1.
                    return rest.ElementAtOrDefault(0) == "pages"
                        ? Screenshots.Pages(rest[1], rest[2])
                        : Screenshots.Take(rest.ElementAtOrDefault(0) ?? "settings", rest.ElementAtOrDefault(1) ?? "screenshot.png");

                case "selftest":
                    // Dev: run the self-test
                    TestDisplay.Enable();
                    return SelfTest.Run(rest.FirstOrDefault(a => !a.StartsWith("--")), rest.Contains("--interactive"));

                default:
                    // File paths passed as bare arguments
                    if (args.All(a => File.Exists(a) && (a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || DocumentConverter.CanConvert(a))))
                        return SignSession.Run(args, true, SessionMode.Sign, false);
                    // args[0] exists here, because an empty command took the settings case.
                    MessageBox.Show(UiStrings.UnknownCommand(args[0]), "TalreRia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
            }
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Main", ex);
            // An empty command is reported as "settings", matching the case it took.
            Telemetry.TrackError(command.Length > 0 ? command : "settings", ex);
            ErrorLog.Tell(ex);
            return 1;
        }
    }

    /// <summary>
    /// Put the whole program on the user's own language: an environment override first,
    /// otherwise the profile's Language field.
    /// </summary>
    static void UseProfileLanguage()
    {
        // The override wins for testing, the profile wins otherwise.
        try
        {
            string? over = Environment.GetEnvironmentVariable("TALRERIA_LANG");
            if (!string.IsNullOrEmpty(over))
            {
                // The override skips the profile entirely, so the Russian default below is neither
                // applied nor saved.
                Localizer.Set(over);
                return;
            }
            var profile = SignerProfile.LoadOrDefault();

            // A profile that was set up before the language choice existed has no Language yet:
            // keep it on Russian.
            if (profile.Language == null && profile.IsSetUp && profile.AcceptedLicense == null)
            {
                profile.Language = "ru";
                try { profile.Save(); }
                catch (IOException) { }                 // read-only profile — this launch still shows Russian
                catch (UnauthorizedAccessException) { }
            }

            Localizer.Set(profile.Language);
        }
        catch (Exception ex) { Localizer.Set(null); ErrorLog.Write("Language", ex); }
    }

    /// <summary>
    /// Commands that open a window also keep the background agent alive — but a run
    /// from a script or a build (TestDisplay) must not start a process that outlives it.
    /// </summary>
    static int AndKeepUpdating(int exitCode)
    {
        if (!TestDisplay.Active)
        {
            // Runs only after the command returned normally. If the command threw, the agent is
            // not started.
            Agent.EnsureRunning();
        }
        return exitCode;
    }
}
