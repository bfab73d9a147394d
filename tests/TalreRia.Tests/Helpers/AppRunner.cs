using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

namespace TalreRia.Tests.Helpers;

/// <summary>
/// Runs the built TalreRia.exe under Mono on a display of its own (an Xvfb started for the run and
/// ended after it), with the profile in <c>home</c>, local application data beside it, statistics
/// off and the API and Claude addresses on 127.0.0.1. Every process the run left behind (an agent,
/// a preview) is ended by its id afterwards.
/// </summary>
internal static class AppRunner
{
    /// <summary>
    /// The exe beside the tests when the App was built into the same folder (its native stand-ins
    /// are there too), otherwise the App's own build output.
    /// </summary>
    public static string Exe
    {
        get
        {
            var here = AppContext.BaseDirectory;
            if (File.Exists(Path.Combine(here, "TalreRia.exe")) && File.Exists(Path.Combine(here, "libole32.so")))
                return Path.Combine(here, "TalreRia.exe");
            var configuration = new DirectoryInfo(here).Parent!.Name;   // bin/<Configuration>/net48
            return Path.Combine(RepoDir(), "TalreRia.App", "bin", configuration, "net48", "TalreRia.exe");
        }
    }

    /// <summary>
    /// Runs the program and returns its exit code. Every second while it runs, Return is pressed
    /// when the window under the pointer has the title <paramref name="pressEnterOn"/> (to answer a
    /// message box, and no window that comes before it).
    /// </summary>
    public static int Run(string home, string[] args, string? pressEnterOn = null,
        IReadOnlyDictionary<string, string>? env = null, int timeoutMs = 180_000, string? exe = null, Action? afterExit = null, string? workDir = null)
    {
        Assert.True(File.Exists(Exe), "not built: " + Exe);
        // Mono's registry (HKCU) lives under HOME: a home of the run's own, with the conversion
        // engines registered in it, keeps the real one untouched; shortcuts land in the work folder.
        var user = UserHome(home);
        if (!Directory.Exists(Path.Combine(user, ".mono")))
            ConversionEngines.Register(Directory.CreateDirectory(user).FullName);
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24 -nolisten tcp")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        xvfb.ErrorDataReceived += (_, _) => { };
        xvfb.BeginErrorReadLine();
        var display = ":" + xvfb.StandardOutput.ReadLine()!.Trim();
        try
        {
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe ?? Exe }.Concat(args).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
              WorkingDirectory = workDir ?? Directory.CreateDirectory(Path.Combine(home, "wd")).FullName };
            psi.EnvironmentVariables["HOME"] = user;
            psi.EnvironmentVariables["DISPLAY"] = display;
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.GetDirectoryName(Exe);
            psi.EnvironmentVariables["TALRERIA_HOME"] = home;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "local");
            psi.EnvironmentVariables["TALRERIA_TELEMETRY"] = "0";
            psi.EnvironmentVariables["TALRERIA_API"] = "http://127.0.0.1:9/";
            psi.EnvironmentVariables["ANTHROPIC_BASE_URL"] = "http://127.0.0.1:9/";
            foreach (var setting in env ?? new Dictionary<string, string>())
                psi.EnvironmentVariables[setting.Key] = setting.Value;
            using var app = Process.Start(psi)!;
            app.OutputDataReceived += (_, _) => { };
            app.ErrorDataReceived += (_, _) => { };
            app.BeginOutputReadLine();
            app.BeginErrorReadLine();
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!app.WaitForExit(1000))
            {
                if (DateTime.UtcNow > deadline)
                {
                    app.Kill();
                    app.WaitForExit();
                    Assert.Fail($"TalreRia {string.Join(" ", args)} did not end within {timeoutMs} ms");
                }
                if (pressEnterOn != null) PressReturn(display, pressEnterOn);
            }
            afterExit?.Invoke();
            // No second WaitForExit(): it would wait for the end of the output, which an agent the
            // run started (holding the same pipes) keeps open.
            return app.ExitCode;
        }
        finally
        {
            EndLeftovers(home);
            xvfb.Kill();
            xvfb.WaitForExit();
        }
    }

    /// <summary>Ends the processes still running with this run's TALRERIA_HOME, each by its id.</summary>
    private static void EndLeftovers(string home)
    {
        foreach (var pid in Processes("environ", "\0TALRERIA_HOME=" + home + "\0"))
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                p.Kill();
                p.WaitForExit(5000);
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException) { }
        }
    }

    /// <summary>
    /// The other processes whose /proc/&lt;id&gt;/<paramref name="file"/> (environ, cmdline: NUL-separated)
    /// holds <paramref name="mark"/>, where a NUL stands before the first entry too.
    /// </summary>
    public static IEnumerable<int> Processes(string file, string mark)
    {
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid) || pid == Environment.ProcessId) continue;
            string text;
            try { text = "\0" + File.ReadAllText(Path.Combine(dir, file)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            if (text.Contains(mark)) yield return pid;
        }
    }

    /// <summary>
    /// Presses and releases Return on <paramref name="display"/> through the XTest extension when the
    /// window under the pointer, which gets the keys there (no window manager), is titled <paramref name="title"/>.
    /// </summary>
    private static void PressReturn(string display, string title)
    {
        var d = XOpenDisplay(display);
        if (d == IntPtr.Zero) return;
        XQueryPointer(d, XDefaultRootWindow(d), out _, out var window, out _, out _, out _, out _, out _);
        if (window != UIntPtr.Zero && XFetchName(d, window, out var name) != 0)
        {
            if (Marshal.PtrToStringAnsi(name) == title)
            {
                var key = XKeysymToKeycode(d, 0xff0d);
                XTestFakeKeyEvent(d, key, true, 0);
                XTestFakeKeyEvent(d, key, false, 0);
                XFlush(d);
            }
            XFree(name);
        }
        XCloseDisplay(d);
    }

    /// <summary>The HOME of the runs with profile folder <paramref name="home"/> (Mono's registry lives there).</summary>
    public static string UserHome(string home) => Path.Combine(home, "user");

    /// <summary>The repository's folder.</summary>
    public static string Repo => RepoDir();

    private static string RepoDir([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", ".."));

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, ulong keysym);
    [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
    [DllImport("libX11.so.6")] private static extern UIntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern bool XQueryPointer(IntPtr display, UIntPtr window, out UIntPtr root, out UIntPtr child,
        out int rootX, out int rootY, out int x, out int y, out uint mask);
    [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, UIntPtr window, out IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool isPress, ulong delay);
}
