extern alias app;

using System.Runtime.InteropServices;
using System.Xml.Linq;
using app::TalreRia.App;
using app::TalreRia.App.Interop;
using app::TalreRia.App.Shell;
using TalreRia.Core;
using TalreRia.Tests.Helpers;
using Xunit;

namespace TalreRia.Tests;

/// <summary>
/// "App, part 2": the quiet setup and uninstall through the built TalreRia.exe (a temp profile, temp
/// local application data, Mono's registry under a temp HOME, the shortcuts in a temp working
/// folder, as Mono has no Send To or Start-menu folder), and the Claude key's store.
/// </summary>
public sealed class AppInstallTests : TempFolder
{
    private string UnixHome => AppRunner.UserHome(Home);
    private string WorkDir => Directory.CreateDirectory(Path.Combine(_dir, "wd")).FullName;
    private string InstalledExe => Path.Combine(Home, "local", "Programs", "TalreRia", "TalreRia.exe");

    /// <summary>
    /// The stand-ins the App's imports need in this process (crypt32, kernel32 through the App's
    /// config map, and ole32 for mscorlib's COM): once loaded, Mono finds each by its soname.
    /// </summary>
    static AppInstallTests()
    {
        foreach (var lib in new[] { "libole32.so", "libcrypt32.so", "libkernel32.so" })
            dlopen(Path.Combine(Path.GetDirectoryName(AppRunner.Exe)!, lib), 2);   // RTLD_NOW
    }

    /// <summary>Runs the exe in the working folder, with a temp TMPDIR.</summary>
    private int Run(params string[] args)
    {
        var env = new Dictionary<string, string> { ["TMPDIR"] = Directory.CreateDirectory(Path.Combine(_dir, "tmp")).FullName };
        return AppRunner.Run(Home, args, env: env, workDir: WorkDir);
    }

    /// <summary>A value of the run's HKCU key, read from Mono's registry store; null when absent.</summary>
    private string? Registry(string key, string name)
    {
        var file = Path.Combine(UnixHome, ".mono", "registry", "CurrentUser", key.Replace('\\', '/').ToLowerInvariant(), "values.xml");
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value
            : null;
    }

    private string? SignVerb => Registry(@"Software\Classes\SystemFileAssociations\.pdf\shell\TalreRia.Sign\command", "");

    private string? UninstallEntry => Registry(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TalreRia", "UninstallString");

    [Fact]
    public void QuietSetupInstallsAndQuietUninstallRemovesAllButTheProfile()
    {
        Assert.Equal(0, Run("setup", "--quiet", "--name", "Jan Kowalski", "--company", "Acme Trading sp. z o.o.",
            "--image", TestProfile.Signature(P("sig.png")), "--lang", "pl", "--accept-license"));

        var profile = SignerProfile.LoadOrDefault(Path.Combine(Home, "profile.json"));
        Assert.Equal(("Jan Kowalski", "Acme Trading sp. z o.o.", "pl", "1.0"), (profile.Signatory.Name, profile.Company, profile.Language, profile.AcceptedLicense));
        Assert.Contains("Acme Trading", profile.CompanyNames);
        Assert.Equal(Path.Combine(Home, "signature.png"), profile.SignatureImagePath);
        Assert.True(File.Exists(profile.SignatureImagePath));
        Assert.True(File.Exists(InstalledExe));
        Assert.Equal($"\"{InstalledExe}\" sign \"%1\"", SignVerb);
        Assert.Equal($"\"{InstalledExe}\" uninstall", UninstallEntry);

        string sendTo, description;
        using (Localizer.Use("pl")) (sendTo, description) = (T.SendToName, T.SendToDescription);
        Assert.Equal((InstalledExe, "sign --all", description), Native.ReadShortcut(Path.Combine(WorkDir, sendTo + ".lnk")));
        var (target, arguments, _) = Native.ReadShortcut(Path.Combine(WorkDir, "TalreRia.lnk"));
        Assert.Equal((InstalledExe, "settings"), (target, arguments));

        Assert.Equal(0, Run("uninstall", "--quiet"));

        Assert.False(Directory.Exists(Path.GetDirectoryName(InstalledExe)));
        Assert.Null(SignVerb);
        Assert.Null(UninstallEntry);
        Assert.Empty(Directory.GetFiles(WorkDir));
        Assert.True(File.Exists(Path.Combine(Home, "profile.json")));
    }

    [Fact]
    public void QuietUninstallWithPurgeRemovesTheProfileToo()
    {
        Assert.Equal(0, Run("setup", "--quiet", "--name", "Jan Kowalski"));
        Assert.True(File.Exists(Path.Combine(Home, "profile.json")));

        Assert.Equal(0, Run("uninstall", "--quiet", "--purge"));

        Assert.False(Directory.Exists(Home));
        Assert.Null(SignVerb);
    }

    [Fact]
    public void KeyStoreKeepsTheKeyAndTheEnvironmentVariableWins()
    {
        string? home = Environment.GetEnvironmentVariable("TALRERIA_HOME"), env = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        Environment.SetEnvironmentVariable("TALRERIA_HOME", Home);
        try
        {
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
            KeyStore.Save(" sk-stored ");
            Assert.Equal("sk-stored", KeyStore.GetApiKey());

            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", " sk-env ");
            Assert.Equal("sk-env", KeyStore.GetApiKey());

            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
            KeyStore.Delete();
            Assert.Null(KeyStore.GetApiKey());
        }
        finally
        {
            Environment.SetEnvironmentVariable("TALRERIA_HOME", home);
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", env);
        }
    }

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string file, int mode);
}
