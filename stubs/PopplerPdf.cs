// Stand-in for Windows' PDF renderer (Windows.Data.Pdf through WinRT: WinPdf in
// TalreRia.App/src/Interop/PackageDeployment.cs), which this Linux machine lacks. PdfRenderer
// (Ui/PageCanvas.cs) uses it when not on Windows. It hands on to Debian's poppler-utils: the page
// count from pdfinfo, a page as PNG at the asked width from pdftoppm, the password passed on to
// both. A wrong or missing password raises a COMException with ERROR_WRONG_PASSWORD, the HRESULT
// Windows.Data.Pdf fails with, which PdfRenderer already turns into Localizer.PdfWrongPassword.

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TalreRia.App.Ui;

internal sealed class PopplerPdf
{
    private readonly string _path;
    private readonly string _password;

    private PopplerPdf(string path, string password, int pageCount)
    {
        _path = path;
        _password = password;
        PageCount = pageCount;
    }

    public int PageCount { get; }

    /// <summary>Opens the document as PdfDocument.LoadFromStreamWithPasswordAsync would.</summary>
    public static async Task<PopplerPdf> OpenAsync(string path, string password)
    {
        byte[] info = await RunAsync("pdfinfo", Passwords(password).Append(path)).ConfigureAwait(false);
        Match pages = Regex.Match(System.Text.Encoding.UTF8.GetString(info), @"^Pages:\s+(\d+)", RegexOptions.Multiline);
        if (!pages.Success) throw new InvalidOperationException("pdfinfo: no page count for " + path);
        return new PopplerPdf(path, password, int.Parse(pages.Groups[1].Value));
    }

    /// <summary>The page (0-based, as WinPdf counts) as PNG, <paramref name="width"/> pixels wide; the height keeps the page's proportions.</summary>
    public Task<byte[]> RenderPageAsync(uint index, uint width)
    {
        string page = (index + 1).ToString();
        // Without an output name pdftoppm writes the one page's PNG to standard output.
        return RunAsync("pdftoppm", Passwords(_password).Concat(["-png", "-f", page, "-l", page, "-scale-to-x", width.ToString(), "-scale-to-y", "-1", _path]));
    }

    /// <summary>The password is tried as the owner's and as the user's, as Windows accepts either.</summary>
    private static IEnumerable<string> Passwords(string password) =>
        string.IsNullOrEmpty(password) ? [] : ["-opw", password, "-upw", password];

    private static async Task<byte[]> RunAsync(string tool, IEnumerable<string> arguments)
    {
        var start = new ProcessStartInfo(tool)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start)!;
        Task<string> error = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        await process.StandardOutput.BaseStream.CopyToAsync(output).ConfigureAwait(false);
        string message = (await error.ConfigureAwait(false)).Trim();
        process.WaitForExit();
        if (process.ExitCode == 0) return output.ToArray();
        // poppler says "Incorrect password" both for a wrong one and for none given.
        if (message.Contains("Incorrect password")) throw new COMException(message, unchecked((int)0x8007052B));
        throw new InvalidOperationException(tool + ": " + message);
    }
}
