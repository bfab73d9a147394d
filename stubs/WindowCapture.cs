// Stand-in for Windows' painting of a whole window into a bitmap: on Windows Control.DrawToBitmap
// sends WM_PRINT, which draws the child controls too, while Mono's Windows Forms (which runs the
// program on this Linux machine) paints only the control's own background there. Off Windows the
// shown window's client area is copied from the X screen instead (under Xvfb, no other window
// covers it). PreviewForm's --screenshot and the screenshot command (Screenshots.Take) use it when
// not on Windows.

namespace TalreRia.App.Ui;

internal static class WindowCapture
{
    public static void DrawToBitmap(Control control, Bitmap bitmap)
    {
        using var g = Graphics.FromImage(bitmap);
        g.CopyFromScreen(control.PointToScreen(Point.Empty), Point.Empty, control.ClientSize);
    }
}
