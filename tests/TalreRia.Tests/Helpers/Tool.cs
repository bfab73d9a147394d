using System.Diagnostics;
using Xunit;

namespace TalreRia.Tests.Helpers;

/// <summary>Runs a command-line tool (qpdf, pdftoppm, convert, openssl, …) to its end.</summary>
internal static class Tool
{
    /// <summary>Returns the tool's output; fails the test when it exits non-zero.</summary>
    public static string Run(string file, string args, string dir = "", params (string Key, string Value)[] env)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        foreach (var (key, value) in env) psi.EnvironmentVariables[key] = value;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} {args}: {output.Result}{error}");
        return output.Result;
    }
}
