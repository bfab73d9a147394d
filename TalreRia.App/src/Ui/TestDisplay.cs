namespace TalreRia.App.Ui;

/// <summary>
/// Unattended runs (screenshots, the self-test, <c>preview --accept</c>): windows are shown
/// without taking activation from whoever works at the PC, ErrorLog shows no modal dialog, no
/// statistics are collected and no background agent is started.
/// </summary>
internal static class TestDisplay
{
    private const int WsExNoActivate = 0x08000000;

    public static bool Active { get; private set; }

    public static void Enable() => Active = true;

    /// <summary>The extended window style: under test, a window that never becomes active.</summary>
    public static int ExStyle(int exStyle) => Active ? exStyle | WsExNoActivate : exStyle;

    /// <summary>
    /// The screen test windows go to: the last one, so that on a PC with a second monitor a run
    /// leaves the main one alone.
    /// </summary>
    public static Screen Screen => Screen.AllScreens[^1];

    /// <summary>Under test, puts the window at the top-left of <see cref="Screen"/>'s working area.</summary>
    public static void Place(Form form)
    {
        if (!Active) return;
        form.StartPosition = FormStartPosition.Manual;
        form.Location = Screen.WorkingArea.Location;
    }
}
