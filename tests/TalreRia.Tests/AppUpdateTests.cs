/*
 * Checks self-update and the delivery of usage statistics against an ApiServer that serves a
 * folder of releases. MakeCertificates creates a root and a code-signing certificate with openssl,
 * Sign signs an exe through osslsigncode, and TALRERIA_TRUSTED_ROOTS names that root. The update
 * test must run in this order: install the signed 1.0.0 copy, update from the copy outside the
 * install folder (exit 2), update the installed copy to the signed 1.0.1 (exit 0, agent
 * restarted), then offer an unsigned 1.0.2 (exit 1).
 */
using TalreRia.Core;
using TalreRia.Stubs;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

/// <summary>
/// "App, part 4": the self-update of an installed, signed copy through the program and the API
/// stand-in, the agent it restarts, and the delivery of usage statistics.
/// </summary>
[Collection("sign session")]   // one sign session per user: runs of `sign` must not meet
public sealed class AppUpdateTests : TempFolder
{
    /// <summary>
    /// Runs in _dir, so the relative key, certificate and config file names below all resolve
    /// there.
    /// </summary>
    private string Tool(string file, string args) => Helpers.Tool.Run(file, args, _dir);

    /// <summary>A root of our own and a code-signing certificate under it.</summary>
    private void MakeCertificates()
    {
        // [dn] is left empty because -subj supplies the subject. The ca section makes a
        // certificate authority, and the cs section makes a non-CA certificate limited to code
        // signing.
        File.WriteAllText(Path.Combine(_dir, "ext.cnf"),
            "[req]\ndistinguished_name=dn\n[dn]\n[ca]\nbasicConstraints=critical,CA:true\nkeyUsage=critical,keyCertSign\n" +
            "[cs]\nbasicConstraints=CA:false\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n");
        Tool("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout root.key -out root.pem -days 2 -subj /CN=Test-Root -config ext.cnf -extensions ca");
        Tool("openssl", "req -newkey rsa:2048 -nodes -keyout cs.key -out cs.csr -subj /CN=TalreRia-Test -config ext.cnf");
        // Issues the code-signing certificate from the request, signed by the root;
        // -CAcreateserial has openssl create the serial file it needs.
        Tool("openssl", "x509 -req -in cs.csr -CA root.pem -CAkey root.key -CAcreateserial -out cs.pem -days 2 -extfile ext.cnf -extensions cs");
    }

    private string Sign(string exe, string output)
    {
        Tool("osslsigncode", $"sign -certs cs.pem -key cs.key -in \"{exe}\" -out \"{output}\"");
        return output;
    }

    /// <summary>Whether an agent started with <c>--updated-from version</c> shows up within a few seconds.</summary>
    private static bool AgentUpdatedFrom(string version)
    {
        // Up to 40 checks 250 ms apart, about 10 seconds in all; the sleep is in the loop's step,
        // so it follows each failed check. The pattern separates arguments with NUL characters, as
        // a Linux process command line does, and the leading \0 stops "agent" from matching the
        // end of a longer argument.
        for (int i = 0; i < 40; i++, Thread.Sleep(250))
            if (AppRunner.Processes("cmdline", "\0agent\0--updated-from\0" + version).Any()) return true;
        return false;
    }

    [Fact]
    public void UpdateReplacesTheInstalledCopyOnlyWithATrustedNewerBuild()
    {
        MakeCertificates();
        string releases = Directory.CreateDirectory(Path.Combine(_dir, "releases")).FullName;
        string build = Path.Combine(_dir, "build");
        // The 1.0.1 build goes to its own obj and bin folders, so the exe under test is left
        // untouched; nodeReuse:false stops MSBuild from leaving worker nodes running afterwards.
        Tool("dotnet", $"build \"{Path.Combine(AppRunner.Repo, "TalreRia.App", "TalreRia.App.csproj")}\" --no-restore -nodeReuse:false " +
                       $"-p:Version=1.0.1 -p:IntermediateOutputPath={build}/obj/ -p:OutputPath={build}/bin/");
        string v101 = Sign(Path.Combine(build, "bin", "TalreRia.exe"), Path.Combine(releases, "TalreRia-1.0.1.exe"));
        string v100 = Sign(AppRunner.Exe, Path.Combine(_dir, "TalreRia.exe"));
        string installed = Path.Combine(Home, "local", "Programs", "TalreRia", "TalreRia.exe");
        using var api = new ApiServer(releases);
        var env = new Dictionary<string, string> { ["TALRERIA_API"] = api.BaseUrl, ["TALRERIA_TRUSTED_ROOTS"] = Path.Combine(_dir, "root.pem") };

        Assert.Equal(0, AppRunner.Run(Home, ["setup", "--quiet", "--name", "Jan Kowalski", "--company", "Acme", "--accept-license"], env: env, exe: v100));
        Assert.Equal(2, AppRunner.Run(Home, ["update", "--quiet"], env: env, exe: v100));   // not the installed copy

        bool restarted = false;
        // The callback runs after the updating process exits and looks for an agent started with
        // --updated-from 1.0.0, the version being replaced.
        Assert.Equal(0, AppRunner.Run(Home, ["update", "--quiet"], env: env, exe: installed, afterExit: () => restarted = AgentUpdatedFrom("1.0.0")));
        Assert.Equal(SigningHistory.Sha256Of(v101), SigningHistory.Sha256Of(installed));
        Assert.True(restarted);

        // An unsigned 1.0.2 is downloaded, rejected for good, and the installed copy stays.
        string v102 = Path.Combine(releases, "TalreRia-1.0.2.exe");
        File.Copy(Path.Combine(build, "bin", "TalreRia.exe"), v102);
        Assert.Equal(1, AppRunner.Run(Home, ["update", "--quiet"], env: env, exe: installed));
        Assert.Equal(SigningHistory.Sha256Of(v101), SigningHistory.Sha256Of(installed));
        Assert.Contains(SigningHistory.Sha256Of(v102), File.ReadAllText(Path.Combine(Home, "state.json")));
    }

    [Fact]
    public void UsageStatisticsAreDeliveredOnlyWhenSwitchedOn()
    {
        using var api = new ApiServer(_dir);
        var env = new Dictionary<string, string> { ["TALRERIA_API"] = api.BaseUrl, ["TALRERIA_TELEMETRY"] = "1" };
        // Off runs before on, so the empty check on EventBatches cannot see a batch from the
        // switched-on pass; each pass gets its own home.
        foreach (bool on in new[] { false, true })
        {
            string home = Path.Combine(_dir, on ? "on" : "off"), pdf = TestPdf.Write(P("a.pdf"), TestPdf.Agreement());
            var profile = TestProfile.Acme();
            profile.UsageStats = on;
            TestProfile.SetUp(home, profile);

            AppRunner.Run(home, ["sign", pdf, "--no-notify"], env: env);
            Assert.Equal(2, AppRunner.Run(home, ["update", "--quiet"], env: env));   // flushes, then finds it is no installed copy
            if (!on)
            {
                Assert.Empty(api.EventBatches);
                continue;
            }

            Assert.Contains(api.EventBatches, b => b.Contains("\"sign\""));
            // After delivery, the queued event files are gone from the telemetry folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(home, "telemetry")));
        }
    }
}
