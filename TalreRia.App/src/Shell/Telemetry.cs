using System.Windows.Forms;
using TalreRia.App.Ui;
using TalreRia.Core;
using TalreRia.Core.Telemetry;

namespace TalreRia.App.Shell;

/// <summary>
/// Usage statistics (opt-in, default off). A <see cref="UsageEvent"/> is
/// buffered in the profile directory and delivered by a single-instance
/// background flush. <see cref="Track"/> never touches the network.
/// </summary>
internal static class Telemetry
{
    private static readonly Lazy<TelemetryQueue> Queue =
        new(() => new TelemetryQueue(QueueDirectory, 2000));

    private static bool? _enabled;
    private static string? _installId;

    public static string QueueDirectory => Path.Combine(SignerProfile.DefaultDirectory, "telemetry");

    private static string InstallIdPath => Path.Combine(SignerProfile.DefaultDirectory, "install-id");

    /// <summary>
    /// True once the user opted into statistics. Any profile-read failure is
    /// false: a broken profile must not start collecting data.
    /// </summary>
    public static bool Enabled
    {
        get
        {
            // UI-test runs never collect.
            if (TestDisplay.Active) return false;
            // Developer kill switch.
            if (Environment.GetEnvironmentVariable("TALRERIA_TELEMETRY") == "0")
                return false;
            if (_enabled is { } cached) return cached;

            try
            {
                // The answer is read once and cached until Reset.
                _enabled = SignerProfile.LoadOrDefault().UsageStats;
            }
            catch
            {
                _enabled = false;
            }
            return _enabled.Value;
        }
    }

    public static void Reset() => _enabled = null;

    public static string InstallId
    {
        get
        {
            if (_installId is { } cached) return cached;
            try
            {
                if (File.Exists(InstallIdPath) &&
                    Guid.TryParse(File.ReadAllText(InstallIdPath).Trim(), out var stored))
                    return _installId = stored.ToString("D");
                var id = Guid.NewGuid().ToString("D");
                Directory.CreateDirectory(SignerProfile.DefaultDirectory);
                File.WriteAllText(InstallIdPath, id);
                return _installId = id;
            }
            catch
            {
                // No profile directory (locked-down account): the empty id;
                // nothing persisted.
                return _installId = Guid.Empty.ToString("D");
            }
        }
    }

    public static string AppVersion =>
        Application.ProductVersion.Split('+')[0];

    /// <summary>
    /// Buffer one event. Never throws and never touches the network; the
    /// background flush delivers it. No-op while opted out.
    /// </summary>
    public static void Track(string type, params (string Key, object? Value)[] props)
    {
        if (!Enabled) return;
        try
        {
            var e = new UsageEvent(type);
            foreach (var (key, value) in props)
                e.Set(key, value);
            Queue.Value.Enqueue(e);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Telemetry.Track", ex);
        }
    }

    /// <summary>Buffer a prepared event. Never throws and never touches the network.</summary>
    public static void Track(UsageEvent e)
    {
        if (!Enabled) return;
        try { Queue.Value.Enqueue(e); }
        catch (Exception ex) { ErrorLog.Write("Telemetry.Track", ex); }
    }

    /// <summary>
    /// Buffer an error event about one of our own paths.
    /// </summary>
    public static void TrackError(string where, Exception ex)
    {
        if (!Enabled) return;
        try { Queue.Value.Enqueue(UsageEvent.ForError(where, ex)); }
        catch (Exception e) { ErrorLog.Write("Telemetry.TrackError", e); }
    }

    /// <summary>
    /// Drop the local spool on disable so switching off stops every trace,
    /// buffered events included.
    /// </summary>
    public static void Discard()
    {
        try
        {
            if (Directory.Exists(QueueDirectory))
                Directory.Delete(QueueDirectory, true);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Telemetry.Discard", ex);
        }
    }

    /// <summary>
    /// Record unhandled exceptions as crash events.
    /// </summary>
    public static void HookCrashes()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) TrackError("crash", ex);
        };
    }

    /// <summary>Fire-and-forget flush; one per user across processes.</summary>
    public static void FlushSoon() => Task.Run(() => Flush(TimeSpan.FromSeconds(10)));

    /// <summary>Deliver pending events, waiting up to <paramref name="timeout"/>. No-op while opted out.</summary>
    public static int Flush(TimeSpan timeout)
    {
        if (!Enabled) return 0;
        Mutex? mutex = null;
        var owned = false;
        try
        {
            mutex = new Mutex(false, $@"Local\TalreRia.Telemetry.{Environment.UserName}");
            // Another flusher holds the spool: leave it to that one.
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) return 0;

            var info = Info();
            var deadline = DateTime.UtcNow + timeout;
            var delivered = 0;
            while (Queue.Value.Pending(1).Count > 0)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) break;
                var before = Queue.Value.Pending(int.MaxValue).Count;
                var sent = Queue.Value
                    .SendAsync(ApiEndpoint.Http, ApiEndpoint.Url("v1/events"),
                        "YOUR_TELEMETRY_API_KEY", info, remaining, 300)
                    .GetAwaiter().GetResult();
                delivered += sent;
                // No net progress: the endpoint is unreachable. Leave the
                // rest for the next flusher instead of spinning to timeout.
                if (Queue.Value.Pending(int.MaxValue).Count >= before) break;
            }
            return delivered;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Telemetry.Flush", ex);
            return 0;
        }
        finally
        {
            if (owned) { try { mutex!.ReleaseMutex(); } catch { } }
            mutex?.Dispose();
        }
    }

    // Installed copies report the release channel; everything else is dev.
    private static InstallInfo Info() => new()
    {
        InstallId = InstallId,
        Version = AppVersion,
        Os = $"{Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}.{Environment.OSVersion.Version.Build}",
        Channel = Installer.IsRunningInstalled ? "release" : "dev"
    };
}
