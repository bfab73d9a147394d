/*
 * Builds one window in two roles: with isSettings false it collects the signatory and options and
 * ends by installing, and with it true it saves the installed copy's settings. The constructor
 * loads the stored profile into the controls, then lays out a header, three tab pages and a bottom
 * bar. Save loads the profile again, writes the form's values into it and stores it. It then
 * applies the telemetry, key and autostart choices before the install or the settings tracking. A
 * language change saves the language at once and builds a replacement window through the private
 * constructor, which copies unsaved entries over.
 */
using TalreRia.App.Shell;
using TalreRia.Core;
using TalreRia.Core.Detection;

namespace TalreRia.App.Ui;

/// <summary>
/// The setup window (first run: it ends in the install) and the settings window (the installed
/// copy): the signatory, the checks, the program's own options, on three pages.
/// </summary>
internal sealed class SetupForm : Form
{
    /// <summary>
    /// Shared width for the text boxes, switches and text labels, so page contents line up on one
    /// left edge and wrap at one width.
    /// </summary>
    private const int Wide = 520;

    private readonly bool _isSettings;
    private readonly TabControl _pages = new() { Dock = DockStyle.Fill };
    private readonly TextBox _name = new() { Width = Wide };
    private readonly TextBox _company = new() { Width = Wide };
    /// <summary>
    /// Zoom keeps the signature's proportions inside the 264 by 104 box, and the white background
    /// shows through transparent pixels.
    /// </summary>
    private readonly PictureBox _image = new() { Width = 264, Height = 104, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
    private readonly ComboBox _language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly ToggleSwitch _rules = Switch(T.SetupRules, T.SetupRulesHint);
    private readonly ToggleSwitch _ai = Switch(T.SetupAi, T.SetupAiHint);
    private readonly ToggleSwitch _aiPlacement = Switch(T.SetupAiPlacement, T.SetupAiPlacementHint);
    private readonly ToggleSwitch _dates = Switch(T.SetupDates, T.SetupDatesHint);
    /// <summary>
    /// Starts empty and is never filled from the stored key. Save stores its text only when it is
    /// not blank, so leaving it empty keeps whatever key is stored.
    /// </summary>
    private readonly TextBox _key = new() { Width = 360, UseSystemPasswordChar = true };
    private readonly Label _keyState = Theme.Text("", Wide, small: true);
    private readonly FluentButton _deleteKey = new() { Text = T.SetupDeleteKey };
    private readonly ToggleSwitch _stats = Switch(T.SetupStats, T.SetupStatsHint);
    private readonly ToggleSwitch _autostart = Switch(T.SetupAutostart, T.SetupAutostartHint);
    /// <summary>
    /// Added to the window only in setup mode; in settings mode Save never reads it.
    /// </summary>
    private readonly CheckBox _accept = new() { Text = T.SetupAccept, AutoSize = true, Anchor = AnchorStyles.Left };

    /// <summary>The chosen signature image, as a PNG in the temp folder, until Save stores it.</summary>
    private string? _imagePath;

    /// <summary>The page the window opens on (0 = signatory, 1 = checks, 2 = program).</summary>
    public int StartPage { get; init; }

    /// <summary>Set when a language change rebuilt the window: the caller shows this one next.</summary>
    public SetupForm? Reopen { get; private set; }

    /// <summary>
    /// When TestDisplay.Active is true, the window is shown without taking focus; otherwise the
    /// base behaviour applies.
    /// </summary>
    protected override bool ShowWithoutActivation => TestDisplay.Active || base.ShowWithoutActivation;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            // The extended style passes through TestDisplay.ExStyle before the window handle is
            // created with it.
            p.ExStyle = TestDisplay.ExStyle(p.ExStyle);
            return p;
        }
    }

    public SetupForm(bool isSettings) : this(isSettings, null) { }

    /// <param name="isSettings">the installed copy's settings (Save) rather than the setup (Install)</param>
    /// <param name="from">the window this one replaces after a language change: its unsaved entries carry over</param>
    private SetupForm(bool isSettings, SetupForm? from)
    {
        _isSettings = isSettings;
        Text = isSettings ? T.SettingsTitle : T.SetupTitle;
        Icon = AppIcon.Get();
        StartPosition = FormStartPosition.CenterScreen;
        TestDisplay.Place(this);
        AutoScaleMode = AutoScaleMode.Dpi;
        Theme.Apply(this);
        ClientSize = new Size(600, 600);
        MinimumSize = new Size(520, 480);
        MaximizeBox = false;

        // Loaded here only to fill the controls; Save loads the profile again rather than keeping
        // this instance.
        var p = SignerProfile.LoadOrDefault();
        _name.Text = p.Signatory.Name;
        _company.Text = p.Company;
        // A null resolved path leaves the picture empty, since ShowImage returns at once.
        ShowImage(p.ResolveSignatureImage());
        foreach (var (_, name) in Localizer.Languages)
            _language.Items.Add(name);
        // FindIndex returns -1 when the current code is not in Localizer.Languages, and Math.Max
        // turns that into 0, the first language. The change handler is attached only at the end of
        // the constructor, so this assignment does not call ChangeLanguage.
        _language.SelectedIndex = Math.Max(0, Localizer.Languages.ToList().FindIndex(l => l.Code == Localizer.Code));
        _rules.Checked = p.Review.Rules;
        _ai.Checked = p.Review.Ai;
        _aiPlacement.Checked = p.Review.AiPlacement;
        _dates.Checked = p.FillDates;
        _stats.Checked = p.UsageStats;
        // Autostart comes from AppState, not from the profile, and Save writes it back there.
        _autostart.Checked = AppState.Autostart;
        // Runs after the stored values are loaded, so entries from the window being replaced
        // override them.
        if (from is not null)
            CarryOver(from);
        ShowKeyState();

        // Header: what this window is for.
        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(20, 16, 20, 8), BackColor = Theme.Paper,
        };
        // Uses Text, set earlier from isSettings, so the header title matches the window's
        // caption.
        header.Controls.Add(new Label { Text = Text, AutoSize = true, Font = Theme.Display(15), Margin = new Padding(0, 0, 0, 4) });
        header.Controls.Add(Theme.Text(isSettings ? T.SettingsIntro : T.SetupIntro, Wide, small: true));

        _pages.TabPages.Add(Page(T.SetupPageSignatory,
            Theme.EyebrowLabel(T.SetupName), _name, Gap(),
            Theme.EyebrowLabel(T.SetupCompany), _company, Theme.Text(T.SetupCompanyHint, Wide, small: true), Gap(),
            Theme.EyebrowLabel(T.EyebrowImage), _image, Button(T.SetupChooseImage, ChooseImage), Theme.Text(T.SetupImageHint, Wide, small: true), Gap(),
            Theme.EyebrowLabel(T.SetupLanguage), _language));

        // Deletes the stored key at once rather than on Save, then refreshes the state line, which
        // also disables this button.
        _deleteKey.Click += (_, _) => { KeyStore.Delete(); ShowKeyState(); };
        var keyRow = Row(_key, _deleteKey);
        _pages.TabPages.Add(Page(T.SetupPageChecks,
            _rules, _dates, _ai, _aiPlacement, Gap(),
            Theme.EyebrowLabel(T.SetupKey), keyRow, _keyState));

        var legal = Row(Link(T.LicenseAgreement, LegalDocument.Eula), Link(T.PrivacyPolicy, LegalDocument.Privacy));
        // Updater.StatusLine is read once while the window is built, so the line does not change
        // while the window stays open.
        var program = new List<Control> { _stats, _autostart, Gap(), Theme.EyebrowLabel(T.SetupUpdates), Theme.Text(Updater.StatusLine(), Wide) };
        if (Installer.ModernMenuMessage is { } menu)
            program.Add(Theme.Text(menu, Wide, small: true));
        program.AddRange([Gap(), Theme.EyebrowLabel(T.SetupLegal), legal]);
        _pages.TabPages.Add(Page(T.SetupPageProgram, [.. program]));

        // Bottom row: in setup the licence acceptance, then the window's action and Cancel.
        var ok = new FluentButton { Text = isSettings ? T.SetupSave : T.SetupInstall, Primary = true, Margin = new Padding(8, 0, 0, 0) };
        // This button has no DialogResult of its own. The window closes only when Save reaches its
        // end and sets DialogResult to OK, so a failed check or install leaves it open.
        ok.Click += (_, _) => Save();
        var cancel = new FluentButton { Text = T.SetupCancel, DialogResult = DialogResult.Cancel, Margin = new Padding(8, 0, 0, 0) };
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 56, ColumnCount = 3, RowCount = 1,
            Padding = new Padding(20, 10, 20, 10), BackColor = Theme.Paper,
        };
        // The first column takes all slack width, pushing the two buttons to the right edge; in
        // setup it holds the licence checkbox.
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        if (!isSettings)
            bar.Controls.Add(_accept, 0, 0);
        bar.Controls.Add(ok, 1, 0);
        bar.Controls.Add(cancel, 2, 0);

        // The Fill tab control is added first, so it takes the space left once the header docks to
        // the top and the bar to the bottom.
        Controls.Add(_pages);
        Controls.Add(header);
        Controls.Add(bar);
        AcceptButton = ok;
        CancelButton = cancel;

        // Attached last, so the selection set while filling the list does not trigger a language
        // change.
        _language.SelectedIndexChanged += (_, _) => ChangeLanguage();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // StartPage is an init property, set by an object initializer after the constructor has
        // run, so it is applied here. It is clamped to the existing tabs: 5 gives 2, and -1 gives
        // 0.
        _pages.SelectedIndex = Math.Min(Math.Max(StartPage, 0), _pages.TabCount - 1);
    }

    /// <summary>
    /// Static so the field initializers above can call it before the constructor body runs.
    /// </summary>
    private static ToggleSwitch Switch(string text, string hint) => new()
    {
        Text = text, Hint = hint, Width = Wide, Height = 50, Margin = new Padding(0, 2, 0, 6),
    };

    private static Label Gap() => new() { Height = 10, Width = 1, Margin = Padding.Empty };

    private static FluentButton Button(string text, Action click)
    {
        var b = new FluentButton { Text = text, Margin = new Padding(0, 6, 0, 6) };
        b.Click += (_, _) => click();
        return b;
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6), BackColor = Color.Transparent };
        row.Controls.AddRange(controls);
        return row;
    }

    private LinkLabel Link(string text, LegalDocument doc)
    {
        var link = new LinkLabel
        {
            Text = text, AutoSize = true, LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentDeep,
            LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0, 0, 16, 0),
        };
        link.LinkClicked += (_, _) => LegalForm.Show(this, doc);
        return link;
    }

    /// <summary>
    /// AutoScroll lets a page scroll when its content is taller than the window, such as at the 480
    /// px minimum height.
    /// </summary>
    private static TabPage Page(string title, params Control[] content)
    {
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(16, 14, 16, 8), BackColor = Theme.Surface,
        };
        flow.Controls.AddRange(content);
        var page = new TabPage(title) { BackColor = Theme.Surface };
        page.Controls.Add(flow);
        return page;
    }

    /// <summary>
    /// Copies every entry the person may have changed, including the temporary image path, the
    /// typed key and the licence checkbox. The language is not copied, because the new window takes
    /// it from the localizer.
    /// </summary>
    private void CarryOver(SetupForm from)
    {
        _name.Text = from._name.Text;
        _company.Text = from._company.Text;
        _imagePath = from._imagePath;
        // A carried-over image is shown from its temporary PNG, replacing the stored image shown
        // just before.
        if (_imagePath is not null)
            ShowImage(_imagePath);
        _rules.Checked = from._rules.Checked;
        _ai.Checked = from._ai.Checked;
        _aiPlacement.Checked = from._aiPlacement.Checked;
        _dates.Checked = from._dates.Checked;
        _key.Text = from._key.Text;
        _stats.Checked = from._stats.Checked;
        _autostart.Checked = from._autostart.Checked;
        _accept.Checked = from._accept.Checked;
    }

    private void ShowImage(string? path)
    {
        if (path is null)
            return;
        // If loading or converting throws, the error is logged and the previous picture stays,
        // because the old image is disposed only once the new one is in place.
        try
        {
            var old = _image.Image;
            _image.Image = ImageLoader.ToBitmap(ImageLoader.Load(path));
            old?.Dispose();
        }
        catch (Exception ex) { ErrorLog.Write("SetupForm.ShowImage", ex); }
    }

    private void ShowKeyState()
    {
        _keyState.Text = KeyStore.HasStoredKey ? T.SetupKeyStored : T.SetupKeyNone;
        _deleteKey.Enabled = KeyStore.HasStoredKey;
    }

    private void ChooseImage()
    {
        using var dlg = new OpenFileDialog { Title = T.EyebrowImage, Filter = T.ImageFilter };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            // Checked and turned into a PNG now, so an unsuitable file is told at once; stored on Save.
            var img = ImageLoader.Load(dlg.FileName);
            // Eight hex characters from a new GUID give the temporary file a name of its own, for
            // example TalreRia-signature-3f9a1c07.png.
            string local = Path.Combine(Path.GetTempPath(), "TalreRia-signature-" + Guid.NewGuid().ToString("N")[..8] + ".png");
            // Written with ToPng whatever the source format, so a chosen JPEG is kept as a PNG
            // too.
            File.WriteAllBytes(local, img.ToPng());
            // Set only after the file is written, so a failed choice leaves the earlier selection
            // in place.
            _imagePath = local;
            ShowImage(local);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, T.ImageNotSuitable, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// The language is kept at once (and the shell's menus follow it); the window is rebuilt in it
    /// with what was entered so far.
    /// </summary>
    private void ChangeLanguage()
    {
        // The combo box was filled from Localizer.Languages in order, so the selected index maps
        // straight to a code.
        string code = Localizer.Languages[_language.SelectedIndex].Code;
        if (code == Localizer.Code)
            return;
        // Written to the profile straight away, before Save, so the language holds even if the
        // rebuilt window is then cancelled.
        var p = SignerProfile.LoadOrDefault();
        p.Language = code;
        p.Save();
        Localizer.Set(code);
        Installer.ApplyLanguage();
        // The new window copies this one's entries and opens on the tab currently selected; this
        // window then closes.
        Reopen = new SetupForm(_isSettings, this) { StartPage = _pages.SelectedIndex };
        Close();
    }

    private void Save()
    {
        string name = _name.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, T.SetupNameNeeded, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _pages.SelectedIndex = 0;
            _name.Focus();
            return;
        }
        if (!_isSettings && !_accept.Checked)
        {
            MessageBox.Show(this, T.SetupAcceptNeeded, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Loaded afresh, so values saved since the window opened, such as a language change, are
        // kept.
        var p = SignerProfile.LoadOrDefault();
        // A changed name replaces the whole signatory with a new TeamMember holding only the name;
        // an unchanged name keeps the existing entry as it is.
        if (p.Signatory.Name != name)
            p.Signatory = new TeamMember { Name = name };
        string company = _company.Text.Trim();
        // Company names and keywords are rebuilt only when the company text changed, and an empty
        // company clears both lists.
        if (company != p.Company)
        {
            // As the quiet setup does: the register form and the spellings and keyword taken from it.
            p.Company = company;
            p.CompanyNames = company.Length > 0 ? CompanyNames.Expand(company, Array.Empty<string>()) : [];
            p.CompanyKeywords = company.Length > 0 && CompanyNames.Keyword(company) is { } k ? [k] : [];
        }
        // The temporary PNG is stored only when an image was chosen in this window or carried
        // over; otherwise the existing path stays.
        if (_imagePath is not null)
            p.SignatureImagePath = Installer.StoreSignatureImage(_imagePath);
        p.Language = Localizer.Languages[_language.SelectedIndex].Code;
        p.Review.Rules = _rules.Checked;
        p.Review.Ai = _ai.Checked;
        p.Review.AiPlacement = _aiPlacement.Checked;
        p.FillDates = _dates.Checked;
        // The choice time is set when the switch changed or no time was ever stored, so the first
        // save records it even if the default is kept.
        if (p.UsageStats != _stats.Checked || p.UsageStatsChosenAt is null)
        {
            p.UsageStats = _stats.Checked;
            p.UsageStatsChosenAt = DateTimeOffset.Now;
        }
        if (!_isSettings)
            p.AcceptedLicense = "1.0";
        // Saved before the key, autostart and install steps, so a later failure leaves the profile
        // already stored.
        p.Save();

        // Off means nothing more is kept: the spool goes; either way the cached choice is read again.
        if (!p.UsageStats)
            Telemetry.Discard();
        Telemetry.Reset();
        if (_key.Text.Trim().Length > 0)
            KeyStore.Save(_key.Text);
        AppState.Autostart = _autostart.Checked;

        if (_isSettings)
        {
            Autostart.Apply();
            Installer.TrackSettings(p);
        }
        else
        {
            bool first = !Installer.IsInstalled;   // decided before Install writes the menus
            // Only IO and access errors are caught. They are logged and shown, and the window
            // stays open with the profile already saved, so the install can be tried again.
            try { Installer.Install(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLog.Write("SetupForm.Install", ex);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Installer.TrackInstall(first);
        }
        DialogResult = DialogResult.OK;
    }
}
