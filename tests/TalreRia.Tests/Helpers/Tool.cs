using System.Diagnostics;
using Xunit;

namespace TalreRia.Tests.Helpers;

/// <summary>Runs a command-line tool (qpdf, pdftoppm, convert, openssl, …) to its end.</summary>
internal static class Tool
{
    /// <summary>Returns the tool's output; fails the test when it exits non-zero.</summary>
    public static string Run(string file, string args, string dir = "")
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir })!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} {args}: {output.Result}{error}");
        return output.Result;
    }
}
