using TalreRia.App.Interop;
using TalreRia.Update;
using System.Reflection;
using System.Security.Cryptography;

namespace TalreRia.App.Shell;

/// <summary>
/// Registers the sparse Windows 11 package that puts this product's entries in the modern context
/// menu. The payload (shell.dll + shell.msix) is embedded in the exe and written beside it on install.
/// </summary>
internal static class ModernMenu
{
    /// <summary>Windows 11 (build 22000) and later.</summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0);

    /// <summary>
    /// Both resources are required. With either one absent, Install does nothing and reports
    /// success, because null means success.
    /// </summary>
    private static bool HasPayload => Resource("shell.dll") is not null && Resource("shell.msix") is not null;

    private static Stream? Resource(string name) => typeof(ModernMenu).Assembly.GetManifestResourceStream(name);

    /// <summary>Returns null on success, the failure reason otherwise - every consumer degrades silently.</summary>
    public static string? Install(string installDir)
    {
        if (!IsSupported || !HasPayload)
            return null;

        try
        {
            // Removing the old registration first lets the dll be replaced below, and the new
            // package be added without clashing with the old one.
            Remove();                           // the new version's copy replaces whatever the last one put down

            string dll = Path.Combine(installDir, "TalreRiaShell.dll");
            try
            {
                using var source = Resource("shell.dll")!;
                using var target = File.Create(dll);
                source.CopyTo(target);
            }
            catch (IOException) when (File.Exists(dll))
            {
                // When the locked file already matches the bytes this build ships, it is left as
                // it is.
                if (!SameAsResource("shell.dll", dll))
                {
                    // The old server is in use: move it aside - a loaded file can be renamed though
                    // not deleted - and write the new one in its place.
                    try
                    {
                        ExeSwap.CleanUp(dll);
                        // The tick suffix makes each parked name unique, so repeated updates never
                        // collide on the same ".old" file.
                        string parked = dll + ".old" + DateTime.UtcNow.Ticks;
                        File.Move(dll, parked);
                        using (var source = Resource("shell.dll")!)
                        using (var target = File.Create(dll))
                            source.CopyTo(target);
                    }
                    catch (IOException) { }         // locked and the swap failed: keep what is there
                    catch (UnauthorizedAccessException) { }
                }
            }

            string msix = Path.Combine(installDir, "TalreRia.msix");
            using (var source = Resource("shell.msix")!)
            using (var target = File.Create(msix))
                source.CopyTo(target);

            // The install folder as the package's external location, with a trailing backslash.
            string? error = PackageDeployment.AddPackage(msix, installDir.EndsWith('\\') ? installDir : installDir + "\\", true);
            if (error is not null)
                return T.ShortMenuNotRegistered(error);

            Native.NotifyAssociationsChanged();
            return null;
        }
        catch (Exception e) { return T.ShortMenuNotRegistered(e.Message); }
    }

    /// <summary>
    /// For <see cref="Installer.Refresh"/>, the update's install step: <see cref="Install"/> again
    /// only where the package isn't registered or the copies on disk differ from what this build ships.
    /// </summary>
    public static string? Refresh(string installDir)
    {
        // Each condition stops at the first false. An unsupported system or a build with no
        // payload falls through to Install, which returns null at once.
        if (IsSupported && HasPayload
            && IsRegistered
            && SameAsResource("shell.dll", Path.Combine(installDir, "TalreRiaShell.dll"))
            && SameAsResource("shell.msix", Path.Combine(installDir, "TalreRia.msix")))
            return null;   // already current

        return Install(installDir);
    }

    /// <summary>Compares by content, not by date - a copy made on another machine has new dates but is current.</summary>
    private static bool SameAsResource(string name, string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;
            using var stream = Resource(name);
            if (stream is null)
                return false;
            using var source = new MemoryStream();
            stream.CopyTo(source);
            // The whole resource and the whole file are read into memory and compared byte for
            // byte.
            return source.ToArray().AsSpan().SequenceEqual(File.ReadAllBytes(path));
        }
        catch { return false; }
    }

    /// <summary>No-op when nothing is installed - every uninstall path calls this.</summary>
    public static void Remove()
    {
        if (!IsSupported)
            return;
        try
        {
            // Every registered package for the user under this family name is removed. Any failure
            // is ignored, so uninstall goes on.
            foreach (string fullName in PackageDeployment.FindPackagesForUser("Jalvivio.TalreRia"))
                PackageDeployment.RemovePackage(fullName);
        }
        catch { }
    }

    /// <summary>What Settings reports; false when unsupported or not yet installed.</summary>
    public static bool IsRegistered
    {
        get
        {
            if (!IsSupported)
                return false;
            // Counts packages under the family name without regard to version, so an older
            // registration also reports true.
            try { return PackageDeployment.FindPackagesForUser("Jalvivio.TalreRia").Count > 0; }
            catch { return false; }
        }
    }
}
