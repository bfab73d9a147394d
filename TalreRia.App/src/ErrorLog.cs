using System.Runtime.ExceptionServices;
using TalreRia.App.Shell;
using TalreRia.App.Ui;

namespace TalreRia.App;

/// <summary>
/// Where errors are recorded, with the same name and location every time TalreRia
/// runs. Unhandled and unobserved exceptions are written here automatically.
/// </summary>
static class ErrorLog
{
    /// <summary>
    /// Per-user local application data, so each Windows user has a separate log.
    /// </summary>
    public static string Directory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "TalreRia", "logs");

    public static string FilePath => Path.Combine(Directory, "error.log");

    /// <summary>
    /// TALRERIA_LOG:
    ///   unset               — the default: only unhandled exceptions (UI, unobserved task,
    ///                         worker thread).
    ///   all                 — also record every first-chance exception as it is thrown. Much looser:
    ///                         routine framework exceptions are recorded too.
    /// </summary>
    static readonly string? Mode = Environment.GetEnvironmentVariable("TALRERIA_LOG");

    /// <summary>Register every way an exception can reach us. Called once, at startup.</summary>
    public static void Hook()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("Unhandled", e.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("Unobserved task", e.Exception);
            e.SetObserved();
        };

        if (string.Equals(Mode, "all", StringComparison.OrdinalIgnoreCase))
        {
            // Fires for every throw, including caught ones and those inside Write itself. The
            // _writing guard stops that from recursing.
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
                Write("Thrown", e.Exception, Environment.StackTrace);
        }
    }

    /// <summary>Windows Forms: an exception on the UI thread is not .NET's fallback — route it here too.</summary>
    public static void HookWindows()
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Write("UI thread", e.Exception);
            Telemetry.TrackError("ui", e.Exception);
            Tell(e.Exception);
        };
    }

    /// <summary>
    /// Say something to a person whose work the exception just broke.
    /// Silent under TestDisplay: the smoke test reads the log and the exit code, not a modal dialog.
    /// </summary>
    public static void Tell(Exception ex)
    {
        if (TestDisplay.Active)
        {
            return;
        }

        try
        {
            MessageBox.Show(UiStrings.UnexpectedError(ex.Message, FilePath), UiStrings.ErrorTitle,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        {
            // The application is already gone; the log above is the record of what happened.
        }
    }

    static readonly object Gate = new();

    // A failure while writing a failure must not recurse.
    [ThreadStatic] static bool _writing;

    public static void Write(string where, Exception? ex, string? stack = null)
    {
        if (_writing || ex == null) return;
        _writing = true;
        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                var fi = new FileInfo(FilePath);
                // Rotates at 1 MiB and overwrites the previous old log, so about 2 MiB are kept.
                // The size is checked before appending, so one entry can push the file past the
                // limit.
                if (fi.Exists && fi.Length > 1_048_576) File.Move(FilePath, Path.Combine(Directory, "error.old.log"), true);
                File.AppendAllText(FilePath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] TalreRia {Telemetry.AppVersion}, pid {Environment.ProcessId}, {where}: {ex}" +
                        (stack != null ? "\r\n" + "   at (thrown from)\r\n" + stack : "") + "\r\n\r\n");
            }
        }
        catch
        {
            // The log is the last resort — if writing it fails, there is nowhere left to put the message.
        }
        finally
        {
            // Cleared even after a failed write, so later errors on this thread are still
            // recorded.
            _writing = false;
        }
    }
}
