using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TalreRia.Core.Conversion;

/// <summary>
/// An office document turned into PDF so the rest of the pipeline never has to know Word
/// was ever involved.
///
/// Three engines, tried in order:
///   1. Microsoft Word, if present (COM, late-bound - no interop assembly to ship),
///   2. LibreOffice, if present,
///   3. our own DOCX reading + a Chromium browser's PDF printer (Microsoft Edge on Windows).
/// When none succeeds, the reason is reported.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DocumentConverter
{
    private static readonly string[] Extensions = [".docx", ".doc", ".docm", ".rtf", ".odt"];

    public static bool CanConvert(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Where a converted document lands: next to the original, same name, an ordinary PDF.</summary>
    public static string PdfPathFor(string documentPath)
    {
        var full = Path.GetFullPath(documentPath);
        var dir = Path.GetDirectoryName(full)!;
        var stem = Path.GetFileNameWithoutExtension(full);
        var pdf = Path.Combine(dir, stem + ".pdf");
        var n = 2;
        // If the file already exists, numbering starts at 2: "report.pdf", then "report (2).pdf",
        // then "report (3).pdf". An existing file is never reused.
        while (File.Exists(pdf))
        {
            pdf = Path.Combine(dir, $"{stem} ({n}).pdf");
            n++;
        }
        return pdf;
    }

    /// <summary>Convert <paramref name="source"/> to PDF at <paramref name="outputPdf"/>. Returns what was used.</summary>
    public static ConversionResult ToPdf(string source, string outputPdf,
        IReadOnlyList<ConversionEngine>? engines = null, TimeSpan? timeout = null)
    {
        source = Path.GetFullPath(source);
        outputPdf = Path.GetFullPath(outputPdf);
        if (!File.Exists(source)) throw new InvalidOperationException(Localizer.FileNotFound(source));
        var kind = Sniff(source);
        if (kind == FileKind.Unknown) throw new InvalidOperationException(Localizer.NotAWordFile(Path.GetFileName(source)));
        // A single timeout applies to each external process separately, not to the whole chain.
        // With the default of 90 s, both LibreOffice and the browser could each take up to 90 s.
        var budget = timeout ?? TimeSpan.FromSeconds(90);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPdf)!);
        var errors = new List<string>();

        foreach (var engine in engines ?? [ConversionEngine.Word, ConversionEngine.LibreOffice, ConversionEngine.BuiltIn])
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var ok = engine switch
                {
                    ConversionEngine.Word => ViaWord(source, outputPdf),
                    ConversionEngine.LibreOffice => ViaLibreOffice(source, outputPdf, budget),
                    // Only zip-based files go to the built-in reader - the rest ask Word or LibreOffice.
                    _ => kind == FileKind.Zip && ViaBuiltIn(source, outputPdf, budget),
                };
                // Success needs a non-empty PDF at the target. An engine that returns true but
                // leaves no file, or an empty one, falls through to the next engine without adding
                // an error.
                if (ok && File.Exists(outputPdf) && new FileInfo(outputPdf).Length > 0)
                    return new ConversionResult { PdfPath = outputPdf, Engine = engine, Elapsed = sw.Elapsed };
            }
            catch (Exception e) { errors.Add($"{engine}: {e.Message}"); }
        }

        // These checks run only after every engine has failed. A password-protected DOCX is
        // reported as such even if some engine threw for a different reason.
        if (kind == FileKind.Encrypted) throw new InvalidOperationException(Localizer.WordPasswordProtected(Path.GetFileName(source)));
        // An old-format or RTF file with neither Word nor LibreOffice installed could never have
        // been converted, because the built-in reader takes only zip-based files. That case gets
        // its own message instead of the last engine error.
        if (kind != FileKind.Zip && !HasWord && FindSoffice() is null)
            throw new InvalidOperationException(Localizer.OldWordFormat(Path.GetFileName(source), Path.GetExtension(source)));
        // Only the last recorded error is shown. With the default order that is the built-in
        // engine, for example "BuiltIn: no Microsoft Edge to print to PDF".
        throw new InvalidOperationException(Localizer.ConversionFailed(Path.GetFileName(source), errors.Count > 0 ? errors[^1] : null));
    }

    /// <summary>Make a PDF ready for signing: a PDF goes straight in, a Word file gets converted first.</summary>
    public static PreparedPdf Prepare(string path, IReadOnlyList<ConversionEngine>? engines = null)
    {
        path = Path.GetFullPath(path);
        // Any extension outside the list, not only .pdf, is passed through unchanged as a PDF.
        if (!CanConvert(path)) return PreparedPdf.ForPdf(path);
        var work = TempDir("sign");
        try
        {
            // The PDF goes into a fresh temporary folder, not next to the original. Ownership of
            // that folder passes to PreparedPdf on success. On any failure the folder is deleted
            // here and the exception is rethrown.
            var r = ToPdf(path, Path.Combine(work, Path.GetFileNameWithoutExtension(path) + ".pdf"), engines);
            return new PreparedPdf(r.PdfPath, path, r.Engine, work);
        }
        catch
        {
            TryDeleteDir(work);
            throw;
        }
    }

    // ---------- file kind (PK zip  vs  OLE compound file  vs  encrypted) ----------

    // Plain .doc (Word 97-2003) and .docx sealed with a password are both OLE compound files D0 CF 11 E0.
    // Reading them ourselves does not work, so those need Word or LibreOffice - reported exactly as such,
    // not as a confused failure.
    private enum FileKind { Unknown, Zip, Ole, Encrypted, Rtf }

    private static FileKind Sniff(string path)
    {
        Span<byte> head = stackalloc byte[8];
        using (var stream = File.OpenRead(path))
            if (stream.Read(head) < 4) return FileKind.Unknown;
        // Only the first two bytes are compared, so any zip archive passes as Zip. Whether it
        // really is a DOCX is found out later, when DocxToHtml throws InvalidDataException.
        if (head[0] == 0x50 && head[1] == 0x4B) return FileKind.Zip;
        if (head[0] == 0x7B && head[1] == 0x5C && head[2] == 0x72 && head[3] == 0x74) return FileKind.Rtf; // {\rt
        // An OLE header behind a .docx name is taken as a password-sealed DOCX. Under any other
        // extension it is treated as a plain binary Word file.
        if (head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0)
            return Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase)
                ? FileKind.Encrypted
                : FileKind.Ole;
        return FileKind.Unknown;
    }

    // ---------- 1) Microsoft Word, driven over COM (no Office SDK / interop DLL needed) ----------

    /// <summary>True when Microsoft Word itself is installed.</summary>
    public static bool HasWord => OperatingSystem.IsWindows() && Type.GetTypeFromProgID("Word.Application") is not null;

    private static bool ViaWord(string source, string output)
    {
        var type = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("Word.Application") : null;
        if (type is null) return false;
        object? app = null, docs = null, doc = null;
        try
        {
            app = LateBound.Create(type);
            // 0 turns off Word's alert dialogs. Without this, a hidden prompt could block the
            // call.
            LateBound.Set(app, "DisplayAlerts", 0);
            docs = LateBound.Get(app, "Documents") ?? throw new InvalidOperationException("Word returned no Documents collection");
            // Open(FileName, ConfirmConversions:false, ReadOnly:true, AddToRecentFiles:false)
            doc = LateBound.Call(docs, "Open", source, false, true, false) ?? throw new InvalidOperationException("Word did not open the document");
            // ExportAsFixedFormat(OutputFileName, ExportFormat) - wdExportFormatPDF = 17.
            LateBound.Call(doc, "ExportAsFixedFormat", output, 17);
            return true;
        }
        finally
        {
            // Close(0) discards changes. The document was opened read-only, so nothing should be
            // written back.
            try { if (doc is not null) LateBound.Call(doc, "Close", 0); } catch { /* already closed */ }
            try
            {
                // Word is quit only when no documents remain open. If the user already had Word
                // running with documents, that instance is left alive.
                if (app is not null && docs is not null && LateBound.Get(docs, "Count") is int c && c == 0)
                    LateBound.Call(app, "Quit", 0);
            }
            catch { /* word may be shutting down */ }
            // Release order is doc, then docs, then app, from child to parent. A null entry, left
            // when an earlier step threw, is skipped.
            foreach (var co in new[] { doc, docs, app })
                if (co is not null && Marshal.IsComObject(co))
                    try { Marshal.FinalReleaseComObject(co); } catch { /* nothing to release */ }
        }
    }

    // ---------- 2) LibreOffice ----------

    /// <summary>Find soffice.exe through the registry (machine or per-user) or in Program Files, either bitness.</summary>
    private static string? FindSoffice()
    {
        // The installer records the program folder here.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        using (var k = root.OpenSubKey(@"SOFTWARE\LibreOffice\UNO\InstallPath"))
        {
            var dir = k?.GetValue("") as string;
            if (dir is not null && File.Exists(Path.Combine(dir, "soffice.exe")))
                return Path.Combine(dir, "soffice.exe");
        }
        foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                   Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            var cand = Path.Combine(pf, "LibreOffice", "program", "soffice.exe");
            if (File.Exists(cand)) return cand;
        }
        return null;
    }

    private static bool ViaLibreOffice(string source, string output, TimeSpan timeout)
    {
        var soffice = FindSoffice();
        if (soffice is null) return false;
        var work = TempDir("lo");
        try
        {
            // A private profile keeps this conversion independent of any copy the user has running.
            var profile = new Uri(Path.Combine(work, "profile") + Path.DirectorySeparatorChar).AbsoluteUri;
            var psi = new ProcessStartInfo(soffice)
            {
                ArgumentList =
                {
                    $"-env:UserInstallation={profile}",
                    "--headless", "--norestore", "--nologo",
                    "--convert-to", "pdf", "--outdir", work, source,
                },
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            RunAndWait(psi, timeout, "LibreOffice");
            // A missing file here, for example after LibreOffice quit early, makes this engine
            // return false instead of throwing. The next engine is then tried.
            var produced = Path.Combine(work, Path.GetFileNameWithoutExtension(source) + ".pdf");
            if (!File.Exists(produced)) return false;
            // LibreOffice names its output after the source stem inside the output folder. That
            // file is then moved to the caller's chosen path, replacing any existing file.
            File.Move(produced, output, overwrite: true);
            return true;
        }
        finally { TryDeleteDir(work); }
    }

    // ---------- 3) built-in: DOCX -> HTML -> PDF through Microsoft Edge ----------

    /// <summary>
    /// For people who have neither Word nor LibreOffice: finds a Chromium browser to print with - Microsoft Edge
    /// or Google Chrome. Null when no browser is found.
    /// </summary>
    public static string? FindBrowser()
    {
        // Registered "app paths" win over guessing.
        foreach (var exe in new[] { "msedge.exe", "chrome.exe" })
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
            {
                var path = k?.GetValue("") as string;
                // App Paths values may be stored in quotes. The quotes are trimmed both for the
                // existence check and for the returned path.
                if (path is not null && File.Exists(path.Trim('"'))) return path.Trim('"');
            }
        foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                   Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
        {
            var cand = Path.Combine(pf, "Microsoft", "Edge", "Application", "msedge.exe");
            if (File.Exists(cand)) return cand;
        }
        return null;
    }

    private static bool ViaBuiltIn(string source, string output, TimeSpan timeout)
    {
        // With no browser this throws instead of returning false, so the reason ends up in ToPdf's
        // error list.
        var browser = FindBrowser() ?? throw new InvalidOperationException("no Microsoft Edge to print to PDF");

        string html;
        // Only InvalidDataException is reworded into a message about a damaged or non-DOCX file.
        // Other exceptions pass unchanged to ToPdf, which records their message.
        try { html = DocxToHtml.Convert(source); }
        catch (InvalidDataException e) { throw new InvalidOperationException("the file is damaged or not a DOCX (" + e.Message + ")"); }

        var work = TempDir("edge");
        try
        {
            var htmlPath = Path.Combine(work, "document.html");
            File.WriteAllText(htmlPath, html);
            var produced = Path.Combine(work, "document.pdf");

            // Chromium's own switch-based PDF printer. A separate, throw-away profile keeps it from touching
            // the user's real browser profile.
            var psi = new ProcessStartInfo(browser)
            {
                ArgumentList =
                {
                    "--headless=new", "--disable-gpu", "--no-first-run", "--no-default-browser-check",
                    "--disable-extensions", "--disable-sync", "--disable-background-networking",
                    "--no-pdf-header-footer", // no browser header or footer on the pages
                    "--user-data-dir=" + Path.Combine(work, "profile"),
                    "--print-to-pdf=" + produced,
                    new Uri(htmlPath).AbsoluteUri,
                },
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            RunAndWait(psi, timeout, "Microsoft Edge");
            // A PDF of zero bytes counts as failure, in the same way ToPdf checks the final file.
            if (!File.Exists(produced) || new FileInfo(produced).Length == 0) return false;
            File.Move(produced, output, overwrite: true);
            return true;
        }
        finally { TryDeleteDir(work); }
    }

    // ---------- shared plumbing ----------

    private static void RunAndWait(ProcessStartInfo psi, TimeSpan timeout, string name)
    {
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(name + " did not start");
        // On timeout the whole process tree is killed. Browsers and soffice may start child
        // processes that would otherwise keep files locked and outlive the wait.
        if (!p.WaitForExit((int)timeout.TotalMilliseconds))
        {
            try { p.Kill(entireProcessTree: true); } catch { /* already gone */ }
            throw new InvalidOperationException($"{name} did not answer within {timeout.TotalSeconds:0} s");
        }
    }

    private static string TempDir(string tag)
    {
        // Ten hex characters of a GUID are enough to keep parallel conversions in separate folders
        // under one shared TalreRia temp root.
        var d = Path.Combine(Path.GetTempPath(), "TalreRia", tag + "-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }

    private static void TryDeleteDir(string dir)
    {
        // Files may still be held for a moment after the process exits.
        for (var i = 0; i < 5; i++)
        {
            // A folder that is already gone ends the loop at once. Locked files are retried up to
            // five times, 200 ms apart, about one second in total, and then left in place without
            // an error.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); break; }
            catch (IOException) { Thread.Sleep(200); }
            catch (UnauthorizedAccessException) { Thread.Sleep(200); }
        }
    }
}

/// <summary>Late-bound access to COM objects, so Word can be driven without an Office SDK assembly.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class LateBound
{
    // The COM class is resolved at runtime from its ProgID and created by CoCreateInstance - no .NET
    // constructor metadata is used to build it.
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2067",
        Justification = "A COM class from a ProgID is created by CoCreateInstance; no .NET constructor metadata is used.")]
    public static object Create(Type comType) =>
        Activator.CreateInstance(comType) ?? throw new InvalidOperationException(comType.Name + " was not created");

    public static object? Get(object target, string property) => Invoke(target, property, BindingFlags.GetProperty, []);

    public static void Set(object target, string property, object? value) =>
        Invoke(target, property, BindingFlags.SetProperty, [value]);

    /// <summary>
    /// GetProperty is combined with InvokeMethod so that a name resolved through IDispatch still
    /// works if the COM object exposes it as a parameterised property instead of a method.
    /// </summary>
    public static object? Call(object target, string method, params object?[] args) =>
        Invoke(target, method, BindingFlags.InvokeMethod | BindingFlags.GetProperty, args);

    // On a real System.__ComObject, Type.InvokeMember goes through IDispatch by member name.
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2075",
        Justification = "On a COM object Type.InvokeMember goes through IDispatch by name; it does not read the .NET metadata the trimmer removes.")]
    private static object? Invoke(object target, string name, BindingFlags flags, object?[] args)
    {
        if (!Marshal.IsComObject(target))
            throw new ArgumentException("Not a COM object: " + target.GetType().Name, nameof(target));
        // The COM error is unwrapped from TargetInvocationException and rethrown with its original
        // stack. ToPdf then records Word's own message. The bare throw is never reached and only
        // satisfies the compiler.
        try { return target.GetType().InvokeMember(name, flags, null, target, args); }
        catch (System.Reflection.TargetInvocationException te) when (te.InnerException is not null)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(te.InnerException).Throw(); throw; }
    }
}
