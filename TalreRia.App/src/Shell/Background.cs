using System.Runtime.InteropServices;

namespace TalreRia.App.Shell;

/// <summary>
/// Whether background work would disturb the user, from the shell's notification state.
/// </summary>
internal static class Background
{
    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    /// <summary>
    /// 1 not present, 2 busy (full screen), 3 full-screen Direct3D, 4 presentation, 5 accepts
    /// notifications, 6 quiet time, 7 a full-screen app; 0 when the shell could not tell.
    /// </summary>
    public static int NotificationState()
    {
        try { return SHQueryUserNotificationState(out var state) == 0 ? state : 0; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return 0; }
    }

    public static bool UserIsBusy() => NotificationState() is 2 or 3 or 4 or 6 or 7;
}
