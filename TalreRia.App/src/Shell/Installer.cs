using TalreRia.Core;
using TalreRia.Core.Detection;
using TalreRia.App.Interop;
using TalreRia.App.Ui;
using TalreRia.Update;
using Microsoft.Win32;
using System.Diagnostics;

namespace TalreRia.App.Shell;

/// <summary>
/// A per-user install under <c>%LOCALAPPDATA%\Programs\TalreRia</c>: no admin rights, no MSI.
/// The right-click entries are in HKCU, so they follow the user rather than the machine.
/// </summary>
internal static class Installer
{
    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TalreRia");

    public static string InstalledExe => Path.Combine(InstallDir, "TalreRia.exe");

    private static string SendToFolder => Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
    private static string SendToLink => Path.Combine(SendToFolder, T.SendToName + ".lnk");

    /// <summary>
    /// Every other-language spelling this folder might hold - left behind by an earlier install or a
    /// language change - so a reinstall doesn't leave a stray entry beside the one just written.
    /// </summary>
    private static IEnumerable<string> OtherSendToLinks =>
        T.AllSendToNames.Select(n => Path.Combine(SendToFolder, n + ".lnk")).Where(p => !string.Equals(p, SendToLink, StringComparison.OrdinalIgnoreCase)).Distinct();

    private static string StartMenuLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TalreRia.lnk");

    /// <summary>The exe currently running.</summary>
    public static string CurrentExe => Application.ExecutablePath;

    public static bool IsRunningInstalled => string.Equals(Path.GetFullPath(CurrentExe), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the shell menus are pointing at a real, present file - not just at a program folder.</summary>
    public static bool IsInstalled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\SystemFileAssociations\.pdf\shell\TalreRia.Sign\command");
            return key is not null && File.Exists(InstalledExe);
        }
    }

    public static int RunSetup(Flags flags, bool settingsOnly = false)
    {
        if (flags.Has("quiet"))
        {
            var p = SignerProfile.LoadOrDefault();
            if (flags.Get("name") is { Length: > 0 } n)
                p.Signatory = new TeamMember { Name = n.Trim() };
            if (flags.Get("company") is { Length: > 0 } c)
            {
                p.Company = c.Trim();
                p.CompanyNames = CompanyNames.Expand(c, Array.Empty<string>());
                p.CompanyKeywords = CompanyNames.Keyword(c) is { } k ? [k] : [];
            }
            if (flags.Get("image") is { Length: > 0 } img)
                p.SignatureImagePath = StoreSignatureImage(img);
            if (flags.Get("lang") is { } lang)
            {
                p.Language = Localizer.Normalize(lang);
                Localizer.Set(p.Language);
            }
            if (flags.Get("stats") is { } stats)
            {
                p.UsageStats = stats is "on" or "1" or "true" or "yes";
                p.UsageStatsChosenAt = DateTimeOffset.Now;
            }
            if (flags.Has("accept-license"))
                p.AcceptedLicense = "1.0";
            p.Save();
            // Checked before Install writes the menus, since Install creates the very key
            // IsInstalled looks for; read afterwards it would always report false.
            bool first = !IsInstalled;   // decided before writing the menus
            Install();
            TrackInstall(first);
            return 0;
        }

        SetupForm form = new(settingsOnly);
        while (true)
        {
            var ok = form.ShowDialog() == DialogResult.OK;
            var again = form.Reopen;   // read before Dispose - a Form's state goes in Dispose
            form.Dispose();
            if (again is null)
                return ok ? 0 : 1;
            form = again;   // a setup action rebuilt the form; show the fresh one
        }
    }

    /// <summary>
    /// Default: asks, then unregisters, removes the payload, and - when it's running from the installed
    /// location - detaches itself on a delayed <c>cmd</c>, because a running .exe can't delete itself.
    /// <paramref name="flags"/> may carry <c>--purge</c> (wipe the saved profile) and <c>--quiet</c>.
    /// </summary>
    public static int RunUninstall(Flags flags)
    {
        bool purge = flags.Has("purge");
        if (!flags.Has("quiet"))
        {
            using var form = new UninstallForm();
            if (form.ShowDialog() != DialogResult.OK)
                return 1;
            purge = form.Purge;
        }

        Telemetry.Track("uninstall", ("purge", purge));        // sent before Discard deletes the id
        Telemetry.Flush(TimeSpan.FromSeconds(4));               // bounded: never hold up the uninstaller
        Uninstall(purge);

        if (!flags.Has("quiet"))
            MessageBox.Show(T.Uninstalled(purge, SignerProfile.DefaultDirectory), "TalreRia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    /// <summary>
    /// Records an install: a fresh telemetry id, the install event and the settings picture at that moment.
    /// </summary>
    public static void TrackInstall(bool first)
    {
        Telemetry.Reset();                                    // a (re)install is a first-run moment again
        Telemetry.Track("install", ("first", first));
        TrackSettings(SignerProfile.LoadOrDefault());         // the picture at install
        Telemetry.FlushSoon();
    }

    /// <summary>
    /// The whole settings picture, without a company NAME (a client's proper noun never leaves the
    /// machine - booleans only).
    /// </summary>
    public static void TrackSettings(SignerProfile p)
    {
        Telemetry.Track("settings",
            ("rules", p.Review.Rules),
            ("dates", p.FillDates),
            ("ai_review", p.Review.Ai),
            ("ai_place", p.Review.AiPlacement),
            ("stats", p.UsageStats),
            ("ai_key", AiServices.HasApiKey),
            ("autostart", AppState.Autostart));
    }

    /// <summary>Launches Settings detached. From the installed copy when there is one.</summary>
    public static void StartSettings()
    {
        try
        {
            var p = new ProcessStartInfo(IsInstalled ? InstalledExe : CurrentExe) { UseShellExecute = false };
            p.ArgumentList.Add("settings");
            Process.Start(p);
        }
        catch (Exception ex) { ErrorLog.Write("StartSettings", ex); }
    }

    /// <summary>
    /// Writes a decoded signature to the one place that names it (<c>signature.png</c> beside the
    /// profile), and returns that path.
    /// </summary>
    public static string StoreSignatureImage(string source)
    {
        var image = SignatureImage.Load(source);
        Directory.CreateDirectory(SignerProfile.DefaultDirectory);
        string path = Path.Combine(SignerProfile.DefaultDirectory, "signature.png");
        File.WriteAllBytes(path, image.ToPng());
        return path;
    }

    /// <summary>
    /// A full install: puts the exe in place, writes the menus, shortcuts and uninstall entry, and
    /// registers the Windows 11 menu package.
    /// </summary>
    public static void Install() => Install(afterUpdate: false);

    /// <summary>
    /// The update's own install step: everything <see cref="Install"/> does, except it keeps the first
    /// install's date, re-registers the menu package only when its files changed, and starts no agent.
    /// </summary>
    public static void Refresh() => Install(afterUpdate: true);

    private static void Install(bool afterUpdate)
    {
        Directory.CreateDirectory(InstallDir);

        if (!IsRunningInstalled)
        {
            // A running agent holds the installed exe; stop it so the copy can replace it.
            Agent.Stop();

            // The new exe is copied beside the old one first, so a failed swap leaves the
            // installed copy untouched and only the ".new" file to remove.
            string fresh = InstalledExe + ".new";
            File.Copy(CurrentExe, fresh, overwrite: true);
            try { ExeSwap.Replace(InstalledExe, fresh); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                TryDelete(fresh);
                // A locked or denied replace becomes one IOException with a readable message; the
                // half-written ".new" is deleted first so nothing stale stays beside the exe.
                throw new IOException(T.InstallBusy, e);
            }
            ExeSwap.CleanUp(InstalledExe);   // the last version's parked original, if it could not be removed then
        }

        string exe = InstalledExe;
        WriteMenus(exe);

        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TalreRia"))
        {
            k.SetValue("DisplayName", "TalreRia");
            // Drops anything after a '+' in the product version, so "1.2.3+abc" is shown as
            // "1.2.3".
            k.SetValue("DisplayVersion", Application.ProductVersion.Split('+')[0]);
            k.SetValue("Publisher", "JALVIVIO! sp. z o.o.");
            k.SetValue("URLInfoAbout", "https://jalvivio.example/tools/talreria/");
            k.SetValue("HelpLink", "https://jalvivio.example/tools/talreria/");
            k.SetValue("DisplayIcon", $"\"{exe}\",0");
            k.SetValue("InstallLocation", InstallDir);
            k.SetValue("UninstallString", $"\"{exe}\" uninstall");
            k.SetValue("QuietUninstallString", $"\"{exe}\" uninstall --quiet");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Size in whole kilobytes as a DWORD; for example, a 52,430,848-byte exe gives 51,202.
            k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
            // InstallDate is written as yyyyMMdd. A fresh install always writes it; an update
            // writes it only when it is missing.
            if (!afterUpdate || k.GetValue("InstallDate") is null)   // an update keeps the date of the first install
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }

        Autostart.Apply();
        Native.NotifyAssociationsChanged();

        // Only this line sets ModernMenuMessage, so it reflects the most recent Install or
        // Refresh, and it is null when the package registered or was skipped.
        ModernMenuMessage = afterUpdate ? ModernMenu.Refresh(InstallDir) : ModernMenu.Install(InstallDir);

        // Refresh never starts the agent, and an install starts it only when autostart is on.
        if (!afterUpdate && AppState.Autostart)
            Agent.Start();
    }

    /// <summary>
    /// Writes every entry from the shared wordings. Called on install and again the moment the language
    /// is chosen or changed: a first-run pick has to rewrite what Setup just wrote, on the spot.
    /// </summary>
    private static void WriteMenus(string exe)
    {
        // The PDF root is added before the Word roots, so Sign and Preview go on PDF, .docx and
        // .doc files, while ToPdf goes on the Word types only.
        foreach (string root in WordVerbRoots.Prepend(@"Software\Classes\SystemFileAssociations\.pdf\shell"))
        {
            AddVerb(root, "TalreRia.Sign", T.MenuSign, exe, "sign", multi: true);
            AddVerb(root, "TalreRia.Preview", T.MenuPreview, exe, "preview", multi: false);
        }
        foreach (string root in WordVerbRoots)
            AddVerb(root, "TalreRia.ToPdf", T.MenuToPdf, exe, "topdf", multi: true);
        // The current wordings, under this product's own key.
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\TalreRia\Menu"))
        {
            k.SetValue("Sign", T.MenuSign);
            k.SetValue("Preview", T.MenuPreview);
            k.SetValue("ToPdf", T.MenuToPdf);
        }

        // Both shortcuts follow the language, and move when it changes - leaving either carrying the old
        // name would put two copies of the product in the send list.
        foreach (string stale in OtherSendToLinks)
            TryDelete(stale);
        // Runs after the stale links are deleted; the current spelling is always written, and
        // OtherSendToLinks never includes it.
        Native.CreateShortcut(SendToLink, exe, "sign --all", T.SendToDescription);
        Native.CreateShortcut(StartMenuLink, exe, "settings", T.StartMenuDescription);
    }

    /// <summary>Rewrites every menu string for the current language. A no-op before the first install - Setup carries the pick itself.</summary>
    public static void ApplyLanguage()
    {
        if (!IsInstalled)
            return;
        try { WriteMenus(InstalledExe); Native.NotifyAssociationsChanged(); }
        catch (Exception e) { ErrorLog.Write("Installer.ApplyLanguage", e); }
    }

    private static void AddVerb(string root, string verb, string title, string exe, string command, bool multi)
    {
        // CreateSubKey opens an existing key or creates it, so a reinstall overwrites the values
        // in place rather than failing.
        using var v = Registry.CurrentUser.CreateSubKey($@"{root}\{verb}");
        v.SetValue("MUIVerb", title);
        v.SetValue("Icon", $"\"{exe}\",0");
        // Only verbs given multi get MultiSelectModel "Player"; Preview has none, so it keeps the
        // shell's default for multiple selections.
        if (multi)
            v.SetValue("MultiSelectModel", "Player");
        using var cmd = v.CreateSubKey("command");
        // The exe path and %1 are both quoted, so paths with spaces reach the command as a single
        // argument each.
        cmd.SetValue("", $"\"{exe}\" {command} \"%1\"");
    }

    /// <summary>
    /// What happened to the modern menu at the last install: null when it is just there, otherwise
    /// the one line of Settings' check that says why it is not.
    /// </summary>
    public static string? ModernMenuMessage { get; private set; }

    /// <summary>
    /// Removes the menus, shortcuts, uninstall entry and installed files; <paramref name="purge"/>
    /// also wipes the saved profile and the logs.
    /// </summary>
    public static void Uninstall(bool purge)
    {
        Autostart.Remove();
        // Runs before the files are removed, because a running agent holds the installed exe.
        Agent.Stop();
        ModernMenu.Remove();

        foreach (string root in new[] { @"Software\Classes\SystemFileAssociations\.pdf\shell" }.Concat(WordVerbRoots))
            foreach (string verb in new[] { "TalreRia.Sign", "TalreRia.Preview", "TalreRia.ToPdf" })
                Registry.CurrentUser.DeleteSubKeyTree($@"{root}\{verb}", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TalreRia", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\TalreRia\Menu", throwOnMissingSubKey: false);

        TryDelete(SendToLink);
        foreach (string stale in OtherSendToLinks)      // every language's spelling, not just the current one's
            TryDelete(stale);
        TryDelete(StartMenuLink);
        Native.NotifyAssociationsChanged();
        // Runs after everything that sends an event; RunUninstall tracks and flushes before it
        // calls Uninstall.
        Telemetry.Discard();                             // nothing is sent after this point
        TryDeleteDirectory(Path.Combine(Path.GetTempPath(), "TalreRia"));

        if (purge)
        {
            TryDeleteDirectory(SignerProfile.DefaultDirectory);
            // Deletes the folder that contains the log directory, not the log directory alone.
            TryDeleteDirectory(Path.GetDirectoryName(ErrorLog.Directory)!);
            AppState.Delete();
        }

        if (!Directory.Exists(InstallDir))
            return;

        // Comparing the full running path with the installed path decides whether the folder can
        // be deleted now or only after this process exits.
        if (IsRunningInstalled)
        {
            // Deletes the folder after this process has exited - a running exe can't delete itself.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = $"/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"{InstallDir}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
            });
        }
        else
        {
            // Only IOException is caught here, so an UnauthorizedAccessException still reaches the
            // caller.
            try { Directory.Delete(InstallDir, recursive: true); }
            catch (IOException) { /* something inside is locked - leave it */ }
        }
    }

    /// <summary>
    /// Any failure is swallowed, so a missing or locked shortcut never stops an install or
    /// uninstall.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Only IO and access errors are logged and skipped; any other exception propagates.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Uninstall", e);
        }
    }

    private static readonly string[] WordVerbRoots =
    [
        @"Software\Classes\SystemFileAssociations\.docx\shell",
        @"Software\Classes\SystemFileAssociations\.doc\shell",
    ];
}
