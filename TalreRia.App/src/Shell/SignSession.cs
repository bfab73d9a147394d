/*
 * Gathers file paths from one or more launches into a single session per user and mode, then hands
 * them to a signing or Word-to-PDF worker. Run normalizes the paths. It then either claims a named
 * mutex and serves the session itself, or writes its paths over a named pipe to the process that
 * already serves. Serve runs a background pipe listener that feeds a shared queue and refreshes a
 * last-activity stamp. The main loop drains that queue until nothing has arrived for the linger
 * window, then stops the listener, drains leftovers, releases the mutex and lets the worker
 * report. Run sets the static _linger, _source and _notify fields before Serve and the workers
 * read them.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Windows.Forms;
using TalreRia.App.Ui;
using TalreRia.Core;
using TalreRia.Core.Telemetry;

namespace TalreRia.App.Shell;

/// <summary>
/// Everything gathered into a session shares one placement pass and
/// one result notification. Only one session per mode exists per user.
/// </summary>
internal static class SignSession
{
    // Window during which later selections are folded into the running session.
    // The client's outer connect retries cover the gap until the next claim, so
    // this bounds collection latency only.
    private static readonly TimeSpan Linger = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Reset by Run on every call. A zero value ends the session as soon as the queue is empty.
    /// </summary>
    private static TimeSpan _linger = Linger;

    /// <summary>
    /// Passed into each sign usage event by Signer.Finish. Run sets it to either "sendto" or
    /// "menu".
    /// </summary>
    private static string _source = "menu";

    /// <summary>
    /// The pipe uses this name, and the mutex uses it with a Local\ prefix, so both are keyed by
    /// mode and the current user name.
    /// </summary>
    private static string Id(SessionMode mode)
        => $"TalreRia.{(mode == SessionMode.Sign ? "SignSession" : "ToPdfSession")}.{Environment.UserName}";

    /// <summary>
    /// Returns an exit code: 0 when the paths were handed to a running session, 1 when there is
    /// nothing to do, otherwise the worker's Finish code.
    /// </summary>
    public static int Run(string[] files, bool notify = true, SessionMode mode = SessionMode.Sign, bool whole = false)
    {
        // The explorer menu gathers later selections for a short window;
        // Send To serves its files whole and skips the gather window.
        _notify = notify;
        _linger = whole ? TimeSpan.Zero : Linger;
        _source = whole ? "sendto" : "menu";
        // Paths are made full and deduplicated case-insensitively, so "a.docx" and "A.DOCX" in the
        // same folder collapse to one entry.
        var distinct = files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (distinct.Count == 0)
        {
            MessageBox.Show(mode == SessionMode.Sign
                ? T.SelectFilesToSign
                : T.SelectWordToConvert, "TalreRia");
            return 1;
        }

        var name = $@"Local\{Id(mode)}";

        // Created unowned, so ownership comes only from TryAcquire.
        using var mutex = new Mutex(false, name);
        // Off Windows a named mutex is the process's own, so a running session is found by its pipe.
        if (!OperatingSystem.IsWindows() && TrySend(distinct, mode)) return 0;

        // Each round tries to claim without waiting, then tries to hand off (up to 400 ms to
        // connect), then waits up to 250 ms for a release. Twenty rounds bound this to roughly 20
        // × 650 ms ≈ 13 s.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (TryAcquire(mutex, 0)) return Serve(mutex, distinct, mode);

            if (TrySend(distinct, mode)) return 0;

            // Claimed but not listening yet, or the previous holder just wound
            // down. Wait out the release before deciding to claim.

            if (TryAcquire(mutex, 250)) return Serve(mutex, distinct, mode);
        }

        // When every attempt fails, the files are still processed in a session of their own; Serve
        // skips the release for a null mutex.
        return Serve(null, distinct, mode);
    }

    private static bool TryAcquire(Mutex m, int ms)
    {
        try
        {
            return m.WaitOne(ms);
        }
        catch (AbandonedMutexException)
        {

            // The previous holder exited without releasing. WaitOne still grants ownership in that
            // case, so it counts as acquired.
            return true;
        }
    }

    private static bool TrySend(List<string> paths, SessionMode mode)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Id(mode), PipeDirection.Out);
            pipe.Connect(400);
            // Paths go one per line in UTF-8, with a trailing newline so the listener's
            // ReadLineAsync returns the last path as a full line.
            var data = System.Text.Encoding.UTF8.GetBytes(string.Join('\n', paths) + "\n");
            pipe.Write(data);
            pipe.Flush();

            return true;
        }
        catch
        {
            // Any failure, including a connect timeout when no server is listening, counts as not
            // sent, and Run goes back to claiming.
            return false;
        }
    }

    private static int Serve(Mutex? mutex, List<string> initial, SessionMode mode)
    {
        var queue = new ConcurrentQueue<string>(initial);
        // Written both by the listener callback and by this loop; each write only stamps the
        // current time.
        var lastActivity = DateTime.UtcNow;

        using var stop = new CancellationTokenSource();

        var listener = Task.Run(
            () => Listen(queue, mode, () => lastActivity = DateTime.UtcNow, stop.Token));

        IWorker worker;
        if (mode == SessionMode.Sign)
        {
            worker = new Signer();
        }
        else
        {
            worker = new Converter();
        }
        // Duplicates can still arrive when separate launches send overlapping selections; each
        // path is processed once per session.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (true)
        {
            if (queue.TryDequeue(out var path))
            {
                if (seen.Add(path))
                {
                    worker.Process(path);
                }
                // Even a duplicate path resets the idle clock.
                lastActivity = DateTime.UtcNow;
                continue;
            }

            // With the 600 ms linger, the session ends once no path has been dequeued or received
            // for 600 ms, checked every 50 ms.
            if (DateTime.UtcNow - lastActivity > _linger)
            {
                break;
            }

            Thread.Sleep(50);
        }

        // Cancelling aborts a pending WaitForConnectionAsync. The wait is capped at 1 s, and the
        // listener's exceptions are swallowed here.
        stop.Cancel();
        try
        {
            listener.Wait(1000);
        }
        catch
        {
        }

        // Paths queued between the last idle check and the listener shutdown are still processed.
        while (queue.TryDequeue(out var late))
        {
            if (seen.Add(late))
            {
                worker.Process(late);
            }
        }

        // The release comes only after processing, so launches during processing still find the
        // mutex held and send over the pipe.
        if (mutex is not null)
        {
            try
            {
                mutex.ReleaseMutex();
            }
            catch
            {
            }
        }

        // Finish runs after the release, so a new session can already start while results are
        // shown.
        return worker.Finish(_notify);
    }

    private static bool _notify = true;

    /// <summary>
    /// Creates one server instance per loop turn and reads each connection to end of stream,
    /// queuing every non-empty line. Exceptions other than cancellation and IOException end the
    /// task.
    /// </summary>
    private static async Task Listen(ConcurrentQueue<string> queue, SessionMode mode,
        Action touched, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // MaxAllowedServerInstances lets this name be opened as more than one server
                // instance.
                var server = new NamedPipeServerStream(
                    Id(mode), PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                try
                {
                    await server.WaitForConnectionAsync(ct);
                    using var reader = new StreamReader(server, System.Text.Encoding.UTF8);

                    while (await reader.ReadLineAsync() is { } line)
                    {
                        if (line.Length == 0) continue;
                        queue.Enqueue(line);
                        touched();
                    }
                }
                finally
                {
                    if (server is not null) await server.DisposeAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal way out of the loop.
                break;
            }
            catch (IOException)
            {
                // Client broke off or the pipe was replaced mid-session;
                // keep serving whatever else arrives.
            }
        }
    }

    /// <summary>
    /// Prepares the file through DocumentConverter.Prepare, then signs the resulting PDF. With
    /// useAsync it blocks on SignAsync with the advisor; otherwise it signs synchronously without
    /// an advisor.
    /// </summary>
    public static SignResult Sign(SignEngine engine, string file,
        IPlacementAdvisor? advisor = null, bool useAsync = false)
    {
        Core.Conversion.PreparedPdf prepared;
        try
        {
            prepared = Core.Conversion.DocumentConverter.Prepare(file, null);
        }
        catch (InvalidOperationException ex)
        {
            // No conversion engine is available or conversion failed.
            return new SignResult
            {
                Status = SignStatus.Failed,
                Message = Localizer.NotSignedPrefix + ex.Message
            };
        }
        // The prepared document is disposed once signing returns, whichever branch ran.
        using (prepared)
        {
            var options = new SignOptions { SourceDocument = prepared.SourceDocument };
            return useAsync
                ? engine.SignAsync(prepared.PdfPath, advisor, options).GetAwaiter().GetResult()
                : engine.Sign(prepared.PdfPath, options);
        }
    }

    private interface IWorker
    {
        void Process(string file);

        int Finish(bool notify);
    }

    /// <summary>
    /// Signs every gathered file in one batch: one placement pass, one
    /// combined review, one result notification.
    /// </summary>
    private sealed class Signer : IWorker
    {
        private readonly SignEngine _engine = SignEngine.CreateDefault();

        private readonly List<(string File, SignResult Result)> _results = new();

        private readonly List<TimeSpan> _elapsed = new();

        private readonly bool _useAi;

        private readonly IPlacementAdvisor? _advisor;

        /// <summary>
        /// Counts files skipped because the profile is not set up. Any nonzero count makes Finish
        /// return 12 with no per-file telemetry or results.
        /// </summary>
        private int _notSetUp;

        public Signer()
        {
            // && binds before ||, so AI is used when the profile is set up with Review.Ai, or
            // whenever Review.AiPlacement is set, regardless of setup.
            _useAi = _engine.Profile.IsSetUp && _engine.Profile.Review.Ai ||
                     _engine.Profile.Review.AiPlacement;
            if (_useAi)
            {
                _engine.Reviewer = AiServices.CreateReviewer();
                _advisor = AiServices.CreatePlacementAdvisor(_engine.Profile);
            }
        }

        public void Process(string file)
        {
            if (!_engine.Profile.IsSetUp)
            {
                _notSetUp++;
                return;
            }

            SignResult result;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                result = SignSession.Sign(_engine, file,
                    _useAi ? _advisor : null, _useAi);
            }
            catch (Exception ex) // safety net: one bad file must not abort the rest
            {
                result = new SignResult { Status = SignStatus.Failed, Message = ex.Message };
                Telemetry.TrackError("sign", ex);
            }
            // _results and _elapsed are appended together, so index i in Finish pairs a result
            // with its timing.
            _results.Add((file, result));
            _elapsed.Add(sw.Elapsed);
        }

        public int Finish(bool notify)
        {
            if (_notSetUp > 0)
            {
                if (notify) Notifier.ShowNotSetUp();
                return 12; // profile missing
            }
            // Usage stats (opt-in, default off): one event per file that
            // reached the product. Not-set-up runs never get here.
            for (var i = 0; i < _results.Count; i++)
                Telemetry.Track(UsageEvent.ForSign(_results[i].Result, _results[i].File, _elapsed[i],
                    _source, _results.Count, _engine.Reviewer is not null, _advisor is not null));

            if (notify) Notifier.ShowResults(_results);

            // Returns 0 when every result is Signed, which includes an empty list, and 10
            // otherwise.
            return _results.All(r => r.Result.Status == SignStatus.Signed) ? 0 : 10;
        }
    }

    /// <summary>
    /// Converts every selected Word document to a sibling PDF.
    /// </summary>
    private sealed class Converter : IWorker
    {
        /// <summary>
        /// Each entry carries either a Pdf path or an Error message.
        /// </summary>
        private readonly List<(string Source, string? Pdf, string? Error)> _results = new();

        public void Process(string file)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Files that are not Word documents raise InvalidOperationException so they land
                // in the shared catch and are recorded as failures.
                if (!Core.Conversion.DocumentConverter.CanConvert(file))
                    throw new InvalidOperationException(
                        Localizer.NotAWordFile(Path.GetFileName(file)));

                var result = Core.Conversion.DocumentConverter.ToPdf(
                    file, Core.Conversion.DocumentConverter.PdfPathFor(file));
                _results.Add((file, result.PdfPath, null));
                Telemetry.Track("topdf", ("ok", true), ("engine", result.Engine),
                    ("kind", UsageEvent.DocumentKind(file)), ("ms", sw.Elapsed));
            }
            catch (Exception ex)
            {
                _results.Add((file, null, ex.Message));
                Telemetry.Track("topdf", ("ok", false), ("kind", UsageEvent.DocumentKind(file)), ("ms", sw.Elapsed));
                // InvalidOperationException, which covers the not-a-Word-file case, is tracked
                // only as a failed conversion; other exception types are also reported as errors.
                if (ex is not InvalidOperationException) Telemetry.TrackError("topdf", ex);
            }
        }

        public int Finish(bool notify)
        {
            if (notify) Notifier.ShowConversions(_results);
            // Returns 0 only when every entry produced a PDF; an empty list also gives 0.
            return _results.All(r => r.Pdf is not null) ? 0 : 1;
        }
    }
}
