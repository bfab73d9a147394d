using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace TalreRia.App.Ui;

/// <summary>
/// An on/off switch with its label and a smaller hint below it. A click or the space bar turns it
/// over; while disabled it is drawn muted and does not change.
/// </summary>
internal sealed class ToggleSwitch : Control
{
    private const int TrackWidth = 36, TrackHeight = 20, Gap = 12;
    private bool _checked;
    private string _hint = "";

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        // Every click turns it over, a quick second one too.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    [DefaultValue(false)]
    public bool Checked
    {
        get => _checked;
        set { if (_checked != value) { _checked = value; Invalidate(); } }
    }

    /// <summary>The smaller line under the label, explaining what the switch does.</summary>
    [DefaultValue("")]
    public string Hint
    {
        get => _hint;
        set { _hint = value ?? ""; Invalidate(); }
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (Enabled) { Focus(); Checked = !Checked; }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode == Keys.Space && Enabled) { Checked = !Checked; e.Handled = true; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The track: filled with the accent when on, an outline when off; the knob sits at the
        // side the switch is turned to.
        var track = new RectangleF(0.5f, 2.5f, TrackWidth - 1, TrackHeight - 1);
        using (var path = Pill(track))
        {
            Color on = Enabled ? Theme.Accent : Theme.Rule;
            Color off = Enabled ? Theme.Muted : Theme.Rule;
            if (_checked)
            {
                using var fill = new SolidBrush(on);
                g.FillPath(fill, path);
            }
            else
            {
                using var outline = new Pen(off, 1.2f);
                g.DrawPath(outline, path);
            }
            float knob = TrackHeight - 8;
            float x = _checked ? track.Right - 4 - knob : track.X + 4;
            using var knobBrush = new SolidBrush(_checked ? Color.White : off);
            g.FillEllipse(knobBrush, x, track.Y + 4, knob, knob);
        }

        // The label beside the track, the hint under the label, both wrapped to the width left.
        int left = TrackWidth + Gap, width = Math.Max(1, Width - left);
        using var label = Theme.Ui(9.75f);
        using var small = Theme.Ui(8.25f);
        var labelBox = new Rectangle(left, 0, width, label.Height);
        TextRenderer.DrawText(g, Text, label, labelBox, Enabled ? Theme.Ink : Theme.Muted,
            TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (_hint.Length > 0)
        {
            var hintBox = new Rectangle(left, labelBox.Bottom, width, Math.Max(1, Height - labelBox.Bottom));
            TextRenderer.DrawText(g, _hint, small, hintBox, Theme.Muted,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, new Rectangle(left - 2, 0, width + 2, labelBox.Bottom));
    }

    private static GraphicsPath Pill(RectangleF r)
    {
        var path = new GraphicsPath();
        float d = r.Height;
        path.AddArc(r.X, r.Y, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        path.CloseFigure();
        return path;
    }
}
