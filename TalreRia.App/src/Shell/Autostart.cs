using Microsoft.Win32;

namespace TalreRia.App.Shell;

/// <summary>
/// The agent at logon: the per-user Run entry <c>"…\TalreRia.exe" agent</c>, written when
/// <see cref="AppState.Autostart"/> wants it.
/// </summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string Name = "TalreRia";

    /// <summary>Writes the Run entry for the installed exe when autostart is wanted, removes it otherwise.</summary>
    public static void Apply()
    {
        if (!AppState.Autostart)
        {
            Remove();
            return;
        }
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        run.SetValue(Name, $"\"{Installer.InstalledExe}\" agent");
    }

    public static void Remove()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        run?.DeleteValue(Name, throwOnMissingValue: false);
    }

    /// <summary>True when the Run entry is there.</summary>
    public static bool IsRegistered
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(Name) is not null;
        }
    }

    /// <summary>
    /// True when the user switched the entry off in Task Manager's Startup tab: Windows keeps that
    /// as a binary value whose first byte is odd (3 or 7) while disabled.
    /// </summary>
    public static bool DisabledInTaskManager
    {
        get
        {
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            return approved?.GetValue(Name) is byte[] { Length: > 0 } state && (state[0] & 1) == 1;
        }
    }
}
