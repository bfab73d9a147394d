namespace TalreRia.App.Ui;

/// <summary>
/// A card: a white, framed panel whose content flows from top to bottom and whose height follows
/// that content. Set MinimumSize and MaximumSize to the same width to fix the card's width.
/// </summary>
internal sealed class CardFlow : FlowLayoutPanel
{
    public CardFlow()
    {
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Theme.Surface;
        // With a 306 px card this leaves 266 px for the content.
        Padding = new Padding(20, 16, 20, 12);
        Margin = new Padding(0, 0, 0, 12);
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var frame = new Pen(Theme.Rule);
        e.Graphics.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
    }
}
