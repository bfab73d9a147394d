using TalreRia.App.Shell;

namespace TalreRia.App.Ui;

/// <summary>Asks before uninstalling, with the choice to remove the settings too. OK means go ahead.</summary>
internal sealed class UninstallForm : Form
{
    /// <summary>
    /// The box starts unchecked, so Purge stays false unless the user ticks it before confirming.
    /// </summary>
    private readonly CheckBox _purge = new() { Text = T.UninstallPurge, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };

    /// <summary>Also remove the profile and the logs.</summary>
    public bool Purge => _purge.Checked;

    /// <summary>
    /// While TestDisplay.Active is true the dialog opens without taking focus. Otherwise the base
    /// behaviour decides.
    /// </summary>
    protected override bool ShowWithoutActivation => TestDisplay.Active || base.ShowWithoutActivation;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            // CreateParams is read each time the window handle is created, so the ExStyle
            // adjustment applies to every handle, not just the first.
            p.ExStyle = TestDisplay.ExStyle(p.ExStyle);
            return p;
        }
    }

    public UninstallForm()
    {
        Text = T.UninstallTitle;
        Icon = AppIcon.Get();
        StartPosition = FormStartPosition.CenterScreen;
        TestDisplay.Place(this);
        AutoScaleMode = AutoScaleMode.Dpi;
        Theme.Apply(this);
        ClientSize = new Size(460, 210);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(20, 16, 20, 8),
        };
        body.Controls.Add(new Label { Text = T.UninstallTitle, AutoSize = true, Font = Theme.Display(13), Margin = new Padding(0, 0, 0, 8) });
        body.Controls.Add(Theme.Text(T.UninstallQuestion, 410));
        body.Controls.Add(_purge);

        // Only this button returns OK. Cancel, Escape and closing the window all give a result the
        // caller must not treat as consent.
        var ok = new FluentButton { Text = T.UninstallButton, Primary = true, DialogResult = DialogResult.OK, Margin = new Padding(8, 0, 0, 0) };
        var cancel = new FluentButton { Text = T.SetupCancel, DialogResult = DialogResult.Cancel, Margin = new Padding(8, 0, 0, 0) };
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(20, 10, 20, 10), BackColor = Theme.Paper,
        };
        // With right-to-left flow the first control added sits furthest right. Cancel therefore
        // ends up rightmost, with the uninstall button to its left.
        bar.Controls.Add(cancel);
        bar.Controls.Add(ok);

        Controls.Add(body);
        Controls.Add(bar);
        // Enter does not uninstall by accident: only a click on the button does; Escape cancels.
        CancelButton = cancel;
    }
}
