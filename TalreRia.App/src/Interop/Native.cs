using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace TalreRia.App.Interop;

/// <summary>
/// The shell's own calls: shortcuts (.lnk) through the ShellLink object (IShellLinkW + IPersistFile),
/// and the notice that file associations changed.
/// </summary>
internal static class Native
{
    private const int StgmRead = 0;
    private const int MaxChars = 1024;   // INFOTIPSIZE: the longest description the shell keeps
    private const int ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0;

    /// <summary>Writes (or overwrites) the shortcut <paramref name="lnk"/> to <paramref name="target"/>.</summary>
    public static void CreateShortcut(string lnk, string target, string arguments, string description)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetArguments(arguments);
            link.SetDescription(description);
            ((IPersistFile)link).Save(lnk, true);
        }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    /// <summary>What the shortcut <paramref name="lnk"/> starts, with what arguments, and its description.</summary>
    public static (string Target, string Arguments, string Description) ReadShortcut(string lnk)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            ((IPersistFile)link).Load(lnk, StgmRead);
            var target = new StringBuilder(MaxChars);
            link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            var arguments = new StringBuilder(MaxChars);
            link.GetArguments(arguments, arguments.Capacity);
            var description = new StringBuilder(MaxChars);
            link.GetDescription(description, description.Capacity);
            return (target.ToString(), arguments.ToString(), description.ToString());
        }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    /// <summary>Tells Explorer that verbs or associations changed, so menus show the new entries at once.</summary>
    public static void NotifyAssociationsChanged() => SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>The shell's IShellLinkW, every method in vtable order.</summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
