namespace TalreRia.App.Ui;

/// <summary>
/// The windows' button: flat, in the theme's colours; <see cref="Primary"/> marks the one main
/// action of a window in the accent colour. A Button still, so AcceptButton and CancelButton take it.
/// </summary>
internal sealed class FluentButton : Button
{
    private bool _primary;

    public FluentButton()
    {
        FlatStyle = FlatStyle.Flat;
        AutoSize = true;
        MinimumSize = new Size(96, 32);
        Padding = new Padding(10, 2, 10, 2);
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        Recolour();
    }

    /// <summary>The window's main action: filled with the accent colour.</summary>
    public bool Primary
    {
        get => _primary;
        set { _primary = value; Recolour(); }
    }

    private void Recolour()
    {
        BackColor = _primary ? Theme.Accent : Theme.Surface;
        ForeColor = _primary ? Color.White : Theme.Ink;
        FlatAppearance.BorderColor = _primary ? Theme.AccentDeep : Theme.Rule;
        FlatAppearance.MouseOverBackColor = _primary ? Theme.AccentDeep : Theme.Paper;
        FlatAppearance.MouseDownBackColor = _primary ? Theme.AccentDeep : Theme.PaperDeep;
    }
}
