using System.Diagnostics;
using System.Text.Json.Nodes;
using TalreRia.App.Interop;
using TalreRia.Core;
using TalreRia.Update;

namespace TalreRia.App.Shell;

/// <summary>
/// Applies updates.
///
/// A Mutex keeps two updates from running at once.
///
/// The swap is done by <see cref="ExeSwap.Replace"/>.
///
/// The signature is checked by <see cref="Authenticode"/>.
/// A build signed with a development certificate
/// stops there, on a <see cref="Authenticode.Result.Subject"/> that does not match.
/// </summary>
internal static class Updater
{
    /// <summary>Where the download waits before it is swapped in.</summary>
    public static string StagingDir => Path.Combine(Installer.InstallDir, "update");

    /// <summary>The lock's name, per user, within the session.</summary>
    private static string LockName => @"Local\TalreRia.Update." + Environment.UserName;

    public static string CurrentText => Telemetry.AppVersion;

    private static Version Current => Versions.Parse(CurrentText) ?? new Version(0, 0, 0, 0);

    /// <summary>The OS version (major.minor.build), sent with the update check.</summary>
    private static string Os
    {
        get
        {
            var v = Environment.OSVersion.Version;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// The installed check comes first, so a copy started from elsewhere never takes the lock and
    /// never reaches the network.
    /// </summary>
    public static UpdateOutcome CheckAndApply(bool manual, CancellationToken ct = default)
    {
        if (!Installer.IsRunningInstalled)
            return new UpdateOutcome(UpdateResult.NotHere, T.UpdNotHere);

        // The mutex is created without being owned; WaitOne(0) is what takes it, and it returns at
        // once instead of queueing behind a running update.
        using var mutex = new Mutex(false, LockName);
        bool acquired;
        // An abandoned mutex still passes ownership to this thread, so it counts as acquired and
        // must be released in the finally block like any other.
        try { acquired = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }  // the last run died holding it
        if (!acquired)
            return new UpdateOutcome(UpdateResult.Deferred, T.UpdInProgress);

        // ReleaseMutex runs only on paths where the mutex was acquired, because the early return
        // above leaves before this try.
        try { return Run(manual, ct); }
        finally { mutex.ReleaseMutex(); }
    }

    private static UpdateOutcome Run(bool manual, CancellationToken ct)
    {
        var current = Current;
        var from = Versions.Display(current);
        // This copy's signer is the reference that Verify compares the staged file against, so an
        // unsigned copy stops here before anything is downloaded.
        var who = Authenticode.Check(Installer.CurrentExe);
        if (!who.Trusted)
        {
            ErrorLog.Write("Updater", new InvalidOperationException(
                "this copy is " + who.Describe()));
            return Record(UpdateResult.NotHere, () => T.UpdUnsigned);
        }

        var client = new UpdateClient(ApiEndpoint.Http, new Uri(ApiEndpoint.Base), "YOUR_INSTALL_KEY");

        UpdateInfo? info;
        try
        {
            using var time = CancellationTokenSource.CreateLinkedTokenSource(ct);
            time.CancelAfter(TimeSpan.FromSeconds(30));
            // A 30-second limit linked to the caller's token. The filter below treats this timeout
            // as a failed connection, while a caller cancellation goes up as a cancellation.
            info = client.CheckAsync(Telemetry.InstallId, current, Os, time.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            ErrorLog.Write("Updater.Check", ex);
            return Record(UpdateResult.Failed, () => T.UpdNoConnection);
        }

        // This is stamped only after a check succeeds; a failed connection leaves the previous
        // time in the status line.
        AppState.LastUpdateCheck = DateTime.UtcNow;

        Telemetry.Track("update_check", ("available", info == null ? null : Versions.Display(info.Version)));
        if (info == null) return Record(UpdateResult.UpToDate, () => T.UpdUpToDate(from));

        var to = Versions.Display(info.Version);
        // A hash that failed verification or a SHA-256 check before is not downloaded again. The
        // update is reported as a bad signature until a different hash is offered.
        if (AppState.IsRejected(info.Sha256))
            return Record(UpdateResult.Failed, () => T.UpdBadSignature(to));

        var stage = "download";
        try
        {
            string staged;
            using (var time = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                time.CancelAfter(TimeSpan.FromMinutes(20));
                staged = client.DownloadAsync(info, StagingDir, time.Token).GetAwaiter().GetResult();
            }
            Telemetry.Track("update_downloaded", ("to", to));

            stage = "verify";
            Verify(staged, info, who.Subject);

            stage = "replace";
            // Automatic runs wait up to 10 minutes for open sign or PDF sessions. Manual runs
            // replace right away.
            if (!manual) WaitForSigningToFinish(TimeSpan.FromMinutes(10), ct);

            // The swap comes after Verify, so only a file that passed every check reaches the
            // install path.
            ExeSwap.Replace(Installer.InstalledExe, staged);

            // The agent is restarted so the new executable runs. The old version is passed along
            // for display after the update.
            Agent.Stop();
            Agent.Start("--updated-from", from);
            return Record(UpdateResult.Applied, () => T.UpdApplied(to), to);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Record(UpdateResult.Deferred, () => T.UpdDeferred(to));
        }
        catch (Exception ex)
        {
            if (ex is UpdateException ue) stage = ue.Stage;
            ErrorLog.Write("Updater." + stage, ex);
            // Only content faults are rejected: any verify failure, or a download whose hash did
            // not match. Network errors can be retried with the same hash.
            if (stage == "verify" || (ex is UpdateException && stage == "download" && ex.Message.Contains("SHA-256")))
                AppState.Reject(info.Sha256);
            // The staged file is removed only after a verify failure. A partial download is left
            // to the client.
            if (stage == "verify") TryDelete(Path.Combine(StagingDir, UpdateClient.StagedName(info.Version)));

            Telemetry.Track("update_failed", ("from", from), ("to", to), ("stage", stage),
                            ("error", ex.GetType().Name));
            // Copied into a local so the deferred message sees the final stage and not a later
            // value of the captured variable.
            var failedAt = stage;
            return Record(UpdateResult.Failed, () => failedAt switch
            {
                "download" => T.UpdNotDownloaded(to),
                "verify"   => T.UpdNotVerified(to),
                _          => T.UpdNotReplaced(to)
            });
        }
    }

    /// <summary>
    /// Checks what was staged before it is put in place:
    /// the signature and its publisher, that the file version is the one the API named, and that it starts.
    /// </summary>
    private static void Verify(string staged, UpdateInfo info, string publisher)
    {
        var sig = Authenticode.Check(staged);
        if (!sig.Trusted)
            throw new UpdateException("verify", "the new version is " + sig.Describe());

        if (!string.Equals(sig.Subject, publisher, StringComparison.Ordinal))
            // This trips when a development-signed build is handed a release
            throw new UpdateException("verify",
                "the new version is signed by " + sig.Subject + ", this one by " + publisher);

        var reported = Versions.Parse(FileVersionInfo.GetVersionInfo(staged).FileVersion);
        if (reported == null || reported != Versions.Normalize(info.Version))
        {
            throw new UpdateException("verify",
                $"the file is version {reported}, the update says {Versions.Display(info.Version)}");
        }

        var code = Probe(staged);
        // The probe must return exactly this code. A crash, a timeout (-1) or any other code
        // rejects the build.
        if (code != 23)
            throw new UpdateException("verify", $"the new version did not start (exit code {code})");
    }

    // Whether the new version starts.
    private static int Probe(string exe)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true,
                                              WorkingDirectory = Path.GetDirectoryName(exe) };
        psi.ArgumentList.Add("probe");
        using var p = Process.Start(psi) ?? throw new UpdateException("verify", "the new version could not be started");
        // Lowering priority is best effort; the process may already have exited.
        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; }
        catch { /* carry on even if it cannot be changed */ }

        // After Kill there is a short wait so the process handle settles before disposal; -1 then
        // marks the build as not started.
        if (!p.WaitForExit(30_000))
        {
            // Stop it if it has not finished within 30 seconds.
            try { p.Kill(); p.WaitForExit(5_000); }
            catch { /* only the check is given up */ }
            return -1;
        }
        return p.ExitCode;
    }

    // While a signing or PDF-conversion session runs, the swap waits for it.
    // When the time runs out, it goes ahead without waiting.
    private static void WaitForSigningToFinish(TimeSpan max, CancellationToken ct)
    {
        var until = DateTime.UtcNow + max;
        while (SigningRunning() && DateTime.UtcNow < until)
        {
            // The wait wakes every 30 seconds to poll the sessions, or at once on cancellation,
            // which ends the update as Deferred.
            if (ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(30))) ct.ThrowIfCancellationRequested();
        }
    }

    private static bool SigningRunning() =>
        new[] { "SignSession", "ToPdfSession" }.Any(s =>
        {
            // A session counts as running only while its named mutex exists in this user's
            // session; the handle is closed at once so the check holds no lock.
            if (!Mutex.TryOpenExisting(@"Local\TalreRia." + s + "." + Environment.UserName, out var m))
                return false;
            m.Dispose();
            return true;
        });

    private static UpdateOutcome Record(UpdateResult result, Func<string> message, string? version = null)
    {
        // The message is stored as a delegate, so it can be built again later, for example in
        // another UI language.
        AppState.SetLastUpdateStatus(message);
        return new UpdateOutcome(result, message(), version);
    }

    public static string StatusLine()
    {
        var text = T.Version(CurrentText);
        var check = CheckLine();
        return text + (check != null ? " · " + check : "");
    }

    /// <summary>
    /// The last-check line. Null while TALRERIA_HOME moves the profile elsewhere.
    /// </summary>
    public static string? CheckLine()
    {
        if (SignerProfile.HomeOverride != null) return null;

        var parts = new List<string>();

        if (AppState.LastUpdateCheck is { } checkedAt)
        {
            var local = checkedAt.ToLocalTime();
            // Today and yesterday are shown as words; older dates use the date format.
            var when = local.Date == DateTime.Today ? T.Today :
                       local.Date == DateTime.Today.AddDays(-1) ? T.Yesterday :
                                                                  Localizer.Date(DateOnly.FromDateTime(local.Date));
            parts.Add(T.LastChecked(when, local.ToString("HH:mm")));
        }

        if (AppState.LastUpdateStatus is { Length: > 0 } status)
            parts.Add(status);

        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    /// <summary>
    /// Run by hand from the menu. Exit codes:
    /// 0 = up to date / applied, 1 = it did not work, 2 = not run here / deferred.
    /// With <c>quiet</c> in <paramref name="flags"/>, the result is not shown.
    /// </summary>
    public static int RunCommand(Flags flags)
    {
        var outcome = CheckAndApply(manual: true);
        Telemetry.Flush(TimeSpan.FromSeconds(5));
        if (!flags.Has("quiet"))
            System.Windows.Forms.MessageBox.Show(outcome.Message, "TalreRia",
                System.Windows.Forms.MessageBoxButtons.OK,
                outcome.Result == UpdateResult.Failed
                    ? System.Windows.Forms.MessageBoxIcon.Warning
                    : System.Windows.Forms.MessageBoxIcon.Information);
        // Deferred and NotHere both map to 2, matching the summary above.
        return outcome.Result switch
        {
            UpdateResult.UpToDate or UpdateResult.Applied => 0,
            UpdateResult.Failed => 1,
            _ => 2
        };
    }

    /// <summary>
    /// Failures are ignored; a leftover staged file does no harm and is overwritten on the next
    /// download.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }
}

internal enum UpdateResult
{
    /// <summary>Up to date.</summary>
    UpToDate,
    /// <summary>Swapped in.</summary>
    Applied,
    /// <summary>Deferred (another process is in the middle of it, or it was cancelled).</summary>
    Deferred,
    /// <summary>Not running from the install folder, or not signed.</summary>
    NotHere,
    /// <summary>
    /// Download, verify or replace failed; the stage is in the message.
    /// </summary>
    Failed
}

internal sealed record UpdateOutcome(UpdateResult Result, string Message, string? Version = null);
