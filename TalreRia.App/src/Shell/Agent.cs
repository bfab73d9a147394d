using System.Diagnostics;
using System.IO.Pipes;

namespace TalreRia.App.Shell;

/// <summary>
/// The background worker (<c>TalreRia agent</c>): automatic update checks and the delivery of
/// usage statistics, held off while the user is busy. One runs per user; it owns a named pipe,
/// which both tells that it runs and carries the request to stop.
/// </summary>
internal static class Agent
{
    private static readonly TimeSpan UpdateEvery = TimeSpan.FromHours(6);
    private static readonly TimeSpan FirstUpdateAfter = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FlushEvery = TimeSpan.FromHours(1);
    private static readonly TimeSpan Poll = TimeSpan.FromMinutes(1);

    /// <summary>Set inside the agent's own process, so its own Stop (after an update) only signals.</summary>
    private static CancellationTokenSource? _running;

    private static string PipeName => "TalreRia.Agent." + Environment.UserName;

    public static bool IsRunning
    {
        get
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                pipe.Connect(300);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public static int Run(Flags flags)
    {
        // A restarted agent waits for the one it replaces to finish.
        for (int i = 0; IsRunning; i++)
        {
            if (i == 20) return 0;
            Thread.Sleep(500);
        }

        NamedPipeServerStream server;
        try { server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1); }
        catch (IOException) { return 0; }  // another agent got there first

        using var stop = _running = new CancellationTokenSource();
        _ = Task.Run(() => Listen(server, stop));

        if (flags.Has("updated-from"))
        {
            // The new version's install step: verbs, shortcuts and the uninstall entry name it.
            try { Installer.Refresh(); }
            catch (Exception ex) { ErrorLog.Write("Agent.Refresh", ex); }
            Telemetry.Track("updated", ("from", flags.Get("updated-from")));
        }

        var nextUpdate = DateTime.UtcNow + FirstUpdateAfter;
        var nextFlush = DateTime.UtcNow;
        while (!stop.IsCancellationRequested)
        {
            if (!Background.UserIsBusy())
            {
                try
                {
                    if (DateTime.UtcNow >= nextUpdate)
                    {
                        nextUpdate = DateTime.UtcNow + UpdateEvery;
                        Updater.CheckAndApply(manual: false, stop.Token);
                    }

                    if (DateTime.UtcNow >= nextFlush && !stop.IsCancellationRequested)
                    {
                        nextFlush = DateTime.UtcNow + FlushEvery;
                        Telemetry.Flush(TimeSpan.FromSeconds(30));
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { ErrorLog.Write("Agent", ex); }
            }

            stop.Token.WaitHandle.WaitOne(Poll);
        }

        server.Dispose();
        _running = null;
        return 0;
    }

    private static void Listen(NamedPipeServerStream server, CancellationTokenSource stop)
    {
        var buffer = new byte[16];
        while (!stop.IsCancellationRequested)
        {
            try
            {
                server.WaitForConnection();
                int n = server.Read(buffer, 0, buffer.Length);
                if (System.Text.Encoding.ASCII.GetString(buffer, 0, n) == "stop") stop.Cancel();
                server.Disconnect();
            }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            catch (ObjectDisposedException) { return; }
            catch (IOException) { try { server.Disconnect(); } catch { } }
        }
    }

    public static void EnsureRunning()
    {
        if (!IsRunning) Start();
    }

    /// <summary>
    /// The program's own exe with <c>agent …</c>, detached and without a window: the installed copy
    /// when there is one, since that is the copy the updater replaces.
    /// </summary>
    public static void Start(params string[] args)
    {
        try
        {
            var exe = File.Exists(Installer.InstalledExe) ? Installer.InstalledExe : Installer.CurrentExe;
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("agent");
            foreach (var a in args) psi.ArgumentList.Add(a);
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) { ErrorLog.Write("Agent.Start", ex); }
    }

    /// <summary>Asks the running agent to end and waits a little for it.</summary>
    public static void Stop()
    {
        if (_running is { } own)
        {
            own.Cancel();
            return;
        }

        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(500);
            var data = System.Text.Encoding.ASCII.GetBytes("stop");
            pipe.Write(data, 0, data.Length);
            pipe.Flush();
        }
        catch (Exception) { return; }  // none runs

        for (int i = 0; i < 20 && IsRunning; i++) Thread.Sleep(250);
    }
}
