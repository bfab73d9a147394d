using System.Drawing;
using System.Windows.Forms;
using TalreRia.Ai;
using TalreRia.App.Shell;
using TalreRia.Core;

namespace TalreRia.App.Ui;

/// <summary>
/// Places the signature visually: the page rendered for reading, the fields the app found as
/// marked regions, the mark chosen dragged onto one and resized, and everything dated or printed
/// as wanted. The chosen field already has the mark and the date; the rest are offered rather
/// than dictated.
/// </summary>
internal sealed class PreviewForm : Form
{
    private readonly string _pdf;
    private readonly SignEngine _engine;
    private readonly string? _password;
    /// <summary>
    /// This is assigned at the start of loading. If analysis fails, the form closes before any
    /// member reads it.
    /// </summary>
    private DocumentAnalysis _analysis = null!;
    private PdfRenderer? _renderer;
    private readonly Dictionary<int, Bitmap> _pages = new();
    private readonly List<PlacedItem> _items = new();
    /// <summary>
    /// Each entry is a full copy of the item list as it was before one change.
    /// </summary>
    private readonly Stack<List<PlacedItem>> _undo = new();
    private Bitmap? _signature;
    private string? _signaturePath;
    private int _current = 1;

    private readonly Panel _scroll;
    private readonly PageCanvas _canvas;
    private readonly FlowLayoutPanel _thumbs;
    private readonly Label _message, _reasons, _pageLabel;
    private readonly PictureBox _sigBox;
    private readonly ToggleSwitch _remember;
    private readonly FlowLayoutPanel _flags;
    private readonly string? _sourceDocument;

    /// <summary>
    /// Set when the document asks for a password. The form closes without a message and the
    /// caller asks once for the word, then opens it again; one window does everything.
    /// </summary>
    public bool NeedsPassword { get; private set; }

    /// <summary>The original the view was opened from, passed on when the new version is written.</summary>
    public string? SourceDocument { init { _sourceDocument = value; if (value != null) Text = Path.GetFileName(value) + " — TalreRia"; } }

    /// <summary>Under test the window is shown without taking activation.</summary>
    protected override bool ShowWithoutActivation => TestDisplay.Active || base.ShowWithoutActivation;

    /// <summary>The extended style is the one the test display asks for.</summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle = TestDisplay.ExStyle(cp.ExStyle);
            return cp;
        }
    }

    public PreviewForm(string pdf, string? password = null)
    {
        _pdf = Path.GetFullPath(pdf);
        _password = password;
        _engine = SignEngine.CreateDefault();
        Text = Path.GetFileName(_pdf) + " — TalreRia";
        Icon = AppIcon.Get();
        StartPosition = FormStartPosition.CenterScreen;
        // The height is capped at 980 and at the working area of the screen in use.
        Size = new Size(1240, Math.Min(980, (TestDisplay.Active ? TestDisplay.Screen : Screen.PrimaryScreen)?.WorkingArea.Height ?? 980));
        TestDisplay.Place(this);
        MinimumSize = new Size(860, 580);
        Theme.Apply(this);
        KeyPreview = true;

        _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.PaperDeep, Padding = new Padding(16) };
        _canvas = new PageCanvas();
        _scroll.Controls.Add(_canvas);
        _scroll.Resize += (_, _) => LayoutCanvas();
        _canvas.Changing += PushUndo;
        _canvas.Changed += SelectionChanged;
        _canvas.DroppedAt += OnDropped;

        _thumbs = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 150, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Paper, Padding = new Padding(12, 12, 8, 8) };

        _message = new Label { AutoSize = true, MaximumSize = new Size(266, 0), Font = Theme.Display(13F), ForeColor = Theme.Ink, Margin = new Padding(0, 0, 0, 6) };
        _reasons = new Label { AutoSize = true, MaximumSize = new Size(266, 0), ForeColor = Theme.Muted, Margin = new Padding(0, 0, 0, 4) };
        _sigBox = new PictureBox
        {
            Width = 264, Height = 104, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
            Cursor = Cursors.SizeAll, Margin = new Padding(0, 0, 0, 6),
        };
        _remember = new ToggleSwitch
        {
            Text = T.RememberPlace, Hint = T.RememberPlaceHint,
            Width = 266, Height = 46, Margin = new Padding(0, 2, 0, 6),
        };
        _pageLabel = new Label { AutoSize = true, ForeColor = Theme.Muted, Font = Theme.Eyebrow(), Margin = new Padding(0, 10, 0, 0) };
        _flags = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, MaximumSize = new Size(280, 0), Margin = new Padding(0, 4, 0, 0), BackColor = Color.Transparent };

        var right = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, Width = 340, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true, Padding = new Padding(16), BackColor = Theme.Paper,
        };

        // What the app found, and a place to put the signature: each a card, so the sections of
        // the panel read as separate objects rather than one column of labels and rules.
        var checkCard = new CardFlow { MinimumSize = new Size(306, 0), MaximumSize = new Size(306, 0) };
        checkCard.Controls.Add(Theme.EyebrowLabel(T.PlaceEyebrow));
        checkCard.Controls.Add(_message);
        checkCard.Controls.Add(_reasons);
        checkCard.Controls.Add(_flags);
        right.Controls.Add(checkCard);

        var placeCard = new CardFlow { MinimumSize = new Size(306, 0), MaximumSize = new Size(306, 0) };
        placeCard.Controls.Add(Theme.EyebrowLabel(T.SignatureEyebrow));

        // A well to set the mark on: a white frame on a sunken paper, so the signature reads as
        // set in a place rather than floating on the panel, and the drag source names itself.
        var well = new Panel
        {
            Width = 266, Height = 106, BackColor = Theme.Rule, Padding = new Padding(1),
            Margin = new Padding(0, 0, 0, 8),
        };
        _sigBox.Dock = DockStyle.Fill;
        well.Controls.Add(_sigBox);
        placeCard.Controls.Add(well);
        // The string "signature" is the drag data that OnDropped matches.
        _sigBox.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) _sigBox.DoDragDrop("signature", DragDropEffects.Copy); };

        var row = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Width = 266, Height = 34, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 8) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var addDate = new FluentButton { Text = T.AddDate, AutoSize = false, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 4, 0) };
        addDate.Click += (_, _) => AddDate();
        // A left click adds the date at a default spot, and a right-button drag places it where it
        // is released.
        addDate.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) addDate.DoDragDrop("date", DragDropEffects.Copy); };
        var other = new FluentButton { Text = T.OtherSignature, AutoSize = false, Dock = DockStyle.Fill, Margin = new Padding(4, 0, 0, 0) };
        other.Click += (_, _) => ChooseSignature();
        row.Controls.Add(addDate, 0, 0);
        row.Controls.Add(other, 1, 0);

        placeCard.Controls.Add(row);
        placeCard.Controls.Add(_remember);
        placeCard.Controls.Add(Theme.Text(T.DragHelp, 266, small: true));
        right.Controls.Add(placeCard);

        // Signing constructs a new version, not this file; the document stays as it was.
        var bottom = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 2, 0, 0) };
        var signBtn = new FluentButton { Text = T.SaveCopy, Primary = true, MinimumSize = new Size(306, 38), Margin = new Padding(0, 0, 0, 8) };
        signBtn.Click += (_, _) => Save();
        var close = new FluentButton { Text = T.CloseWithoutChanges, MinimumSize = new Size(306, 38), Margin = Padding.Empty };
        close.Click += (_, _) => Close();
        bottom.Controls.Add(signBtn);
        bottom.Controls.Add(close);
        bottom.Controls.Add(_pageLabel);
        right.Controls.Add(bottom);

        // Enter saves and Escape closes without changes.
        AcceptButton = signBtn;
        CancelButton = close;
        Controls.Add(_scroll);
        Controls.Add(_thumbs);
        Controls.Add(right);

        // The document is analysed once the window is loaded, so the window appears before the
        // analysis work starts.
        Load += async (_, _) => await LoadDocumentAsync();
    }

    /// <summary>Under test: where a picture of the loaded window is saved.</summary>
    public string? ScreenshotPath { get; init; }

    /// <summary>Under test: accept what is shown without clicking through the interface.</summary>
    public bool AcceptOnLoad { get; init; }

    private async Task LoadDocumentAsync()
    {
        UseWaitCursor = true;
        try
        {
            // The analysis runs off the UI thread so the window stays responsive while it loads.
            _analysis = await Task.Run(() => _engine.Analyze(_pdf, new SignOptions { Password = _password }));
            // Throwing here sends a password problem through the same path as an open error.
            if (_analysis.PasswordProblem) throw new PasswordNeededException();
            if (_analysis.Status == SignStatus.Failed) throw new InvalidOperationException(_analysis.Message);
            _renderer = await PdfRenderer.OpenAsync(_pdf, _password);

            var def = _engine.Profile.ResolveSignatureImage(null);
            if (def != null) SetSignature(ImageLoader.Load(def), null);

            _message.Text = _analysis.Message;
            // At most four reasons are shown, to keep the card short.
            _reasons.Text = string.Join("\n", (_analysis.Chosen?.Reasons ?? Array.Empty<string>()).Take(4).Select(r => "• " + r));
            // Expected signers are added only when the message does not already name the first
            // one.
            if (_analysis.ExpectedSigners.Count > 0 && !_analysis.Message.Contains(_analysis.ExpectedSigners[0]))
                _reasons.Text += (_reasons.Text.Length > 0 ? "\n" : "") + T.SignedByLine + string.Join("; ", _analysis.ExpectedSigners);
            if (_analysis.Status is SignStatus.Signed or SignStatus.NeedsReview)
                _reasons.Text += (_reasons.Text.Length > 0 ? "\n\n" : "") + T.DragThenSave;
            ShowFlags(_analysis.Review?.Flags ?? Array.Empty<RedFlag>());
            // This is not awaited: the review runs while the window is in use, and the flags shown
            // are replaced when it finishes.
            RunAiReviewAsync();

            // The fields found are shown on the page; the one reserved for this signer and
            // still free is marked as the place to sign.
            foreach (var c in _analysis.Candidates)
            {
                // Page numbers start at 1, and the analysis pages are indexed from 0.
                var page = _analysis.Pages[c.Page - 1];
                _canvas.Candidates.Add(new CandidateMark(c.Page, page.ToView(c.SignatureRect),
                    (c.Owner == PlaceOwner.Me) && !c.Occupied, c.SignerHint ?? ""));
            }
            // A suggested signature stamp is added only if a default image was loaded above. Text
            // stamps are always added.
            foreach (var s in _analysis.Stamps) AddFromStamp(s, suggested: true);

            // Remembering a place only makes sense once a signature item exists.
            _remember.Enabled = _items.Any(i => i.Kind == StampKind.Signature);
            _canvas.Items = _items;
            // The view opens on the page of the first placed item, or on the last page when
            // nothing is placed.
            var start = _items.FirstOrDefault()?.Page ?? _analysis.Pages.Count;

            await BuildThumbnailsAsync();
            await ShowPageAsync(start);
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            // The word arrives once, asked for once, and the document is opened again with it.
            if (ex is PasswordNeededException || ex.HResult == unchecked((int)0x8007052B))
                NeedsPassword = true;
            else
                MessageBox.Show(this, T.CouldNotOpenDocument + ": " + ex.Message, "TalreRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        UseWaitCursor = false;
        if (!TestDisplay.Active) _canvas.Focus();

        if (ScreenshotPath != null)
        {
            // A short delay lets layout and painting settle before the picture is taken.
            await Task.Delay(400);
            using var bmp = new Bitmap(Width, Height);
            if (OperatingSystem.IsWindows()) DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height)); else WindowCapture.DrawToBitmap(this, bmp);
            bmp.Save(ScreenshotPath, System.Drawing.Imaging.ImageFormat.Png);
            if (AcceptOnLoad) Save(); else Close();
        }
        else if (AcceptOnLoad) Save();
    }

    /// <summary>
    /// What does not fit or was not visible is named before the document is signed; a flag with
    /// a page takes the view there.
    /// </summary>
    private void ShowFlags(IReadOnlyList<RedFlag> flags)
    {
        _flags.Controls.Clear();
        if (flags.Count == 0) return;
        _flags.Controls.Add(Theme.EyebrowLabel(T.CheckEyebrow));
        foreach (var f in flags)
        {
            var color = f.Severity switch { FlagSeverity.Critical => Theme.Danger, FlagSeverity.Warning => Theme.Warning, _ => Theme.Muted };
            var mark = f.Severity == FlagSeverity.Critical ? "● " : f.Severity == FlagSeverity.Warning ? "▲ " : "• ";
            var text = mark + f.Message + (f.Quote != null && f.Category is "hidden-text" or "ai" ? " " + Localizer.Quote(f.Quote) : "")
                       + (f.Page > 0 ? " (" + Localizer.Page(f.Page) + ")" : "") + (f.Source == "ai" ? T.AiMark : "");
            var label = new LinkLabel
            {
                Text = text, AutoSize = true, MaximumSize = new Size(266, 0), LinkColor = color,
                ActiveLinkColor = color, VisitedLinkColor = color, LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(0, 2, 0, 4), ForeColor = color,
            };
            if (f.Page > 0) { label.LinkClicked += async (_, _) => await ShowPageAsync(f.Page); }
            _flags.Controls.Add(label);
        }
    }

    /// <summary>
    /// The artificial intelligence's word on the document, when the profile asks for it and a
    /// reviewer is available. Its remarks are added to the flags the document itself produced.
    /// </summary>
    private async Task RunAiReviewAsync()
    {
        if (!_engine.Profile.Review.Ai || _analysis.Review == null) return;
        var reviewer = AiServices.CreateReviewer();
        if (reviewer == null) return;

        var waiting = new Label { Text = T.AiChecking, AutoSize = true, ForeColor = Theme.Muted };
        _flags.Controls.Add(waiting);
        try
        {
            var remarks = await Task.Run(() => reviewer.ReviewAsync(_pdf, _analysis, _analysis.Review!));
            // The window may have been closed while the review ran, so nothing is touched after
            // disposal.
            if (IsDisposed) return;
            // The document's own flags and the reviewer's remarks are merged and ordered by
            // descending severity value. The review is replaced with them, so the check in Save
            // sees critical remarks from both.
            var flags = _analysis.Review!.Flags.Concat(remarks).OrderByDescending(f => f.Severity).ToList();
            _analysis.Review = new ReviewResult { Flags = flags, Facts = _analysis.Review.Facts };
            ShowFlags(flags);
            if (remarks.Count == 0) _flags.Controls.Add(new Label { Text = T.AiNoRemarks, AutoSize = true, ForeColor = Theme.Accent });
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            waiting.Text = T.AiFailed(ex.Message);
        }
    }

    private void AddFromStamp(Stamp s, bool suggested)
    {
        var page = _analysis.Pages[s.Page - 1];
        var rect = page.ToView(s.Rect);
        if (s.Kind == StampKind.Text)
            _items.Add(new PlacedItem { Kind = StampKind.Text, Page = s.Page, Rect = rect, Text = s.Text, FontSize = s.FontSize, Serif = s.Serif, Suggested = suggested });
        else if (_signature != null)
            _items.Add(new PlacedItem { Kind = StampKind.Signature, Page = s.Page, Rect = rect, Bitmap = _signature, Suggested = suggested });
    }

    private async Task BuildThumbnailsAsync()
    {
        // With a single page the thumbnail strip is hidden and no thumbnails are rendered.
        if (_renderer!.PageCount <= 1) { _thumbs.Visible = false; return; }
        for (int i = 1; i <= _renderer.PageCount; i++)
        {
            var bmp = await _renderer.RenderAsync(i, 120);
            // The loop variable is copied so each click handler opens its own page.
            int page = i;
            var pb = new PictureBox
            {
                Image = bmp, Width = 120, Height = bmp.Height, SizeMode = PictureBoxSizeMode.Zoom,
                Cursor = Cursors.Hand, Margin = new Padding(0, 0, 0, 2), BorderStyle = BorderStyle.FixedSingle,
            };
            pb.Click += async (_, _) => await ShowPageAsync(page);
            _thumbs.Controls.Add(pb);
            // A pen mark flags pages that already carry a placed item when the strip is built.
            _thumbs.Controls.Add(new Label { Text = i + (_items.Any(it => it.Page == i) ? " ✎" : ""), AutoSize = true, Margin = new Padding(0, 0, 0, 8), Tag = i });
        }
    }

    private async Task ShowPageAsync(int page)
    {
        // Clamping makes PageUp on the first page and PageDown on the last page do nothing.
        page = Math.Clamp(page, 1, _renderer!.PageCount);
        _current = page;
        if (!_pages.TryGetValue(page, out var bmp))
        {
            // Render at the panel's width scaled for the display, within fixed bounds.
            var width = (int)Math.Min(2400, Math.Max(1400, _scroll.ClientSize.Width * (double)Dpi / 96 * 1.5));
            bmp = await _renderer.RenderAsync(page, width);
            // Rendered pages are cached by page number, so going back to a page does not render it
            // again.
            _pages[page] = bmp;
        }
        _canvas.SetPage(page, bmp, _analysis.Pages[page - 1]);
        LayoutCanvas();
        _pageLabel.Text = T.PageOf(page, _renderer.PageCount);
        var item = _items.FirstOrDefault(i => i.Page == page);
        if (item != null)
        {
            // This converts the item's view Y into canvas pixels by the ratio of canvas width to
            // page view width. It then scrolls so the item sits about a third of the way down the
            // visible area, and never above zero.
            var y = (int)(item.Rect.Y * _canvas.Width / _analysis.Pages[page - 1].ViewWidth) - _scroll.ClientSize.Height / 3;
            _scroll.AutoScrollPosition = new Point(0, Math.Max(0, y));
        }
    }

    /// <summary>
    /// The window's DPI. Off Windows the program runs on Mono's Windows Forms, which has no
    /// DeviceDpi and whose screens are at 96; DeviceDpi is read in a method of its own because
    /// Mono refuses a whole method that names a member it lacks.
    /// </summary>
    private int Dpi => OperatingSystem.IsWindows() ? WindowDpi() : 96;

    private int WindowDpi() => DeviceDpi;

    /// <summary>The page is at the width of the panel; no horizontal bar is ever drawn.</summary>
    private void LayoutCanvas()
    {
        int width = Math.Max(300, _scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 32);
        // AutoScrollPosition is reported as negative offsets, so adding it keeps the canvas
        // aligned with the current scroll.
        _canvas.Location = new Point(16 + _scroll.AutoScrollPosition.X, 16 + _scroll.AutoScrollPosition.Y);
        _canvas.Width = width;
        _canvas.UpdateHeight();
    }

    private void SetSignature(SignatureImage img, string? path)
    {
        _signature = ImageLoader.ToBitmap(img);
        _signaturePath = path;
        _sigBox.Image = _signature;
        // An item already on the page uses the change without being moved anywhere.
        foreach (var i in _items.Where(i => i.Kind == StampKind.Signature)) i.Bitmap = _signature;
        _canvas.Invalidate();
    }

    private void ChooseSignature()
    {
        using var dlg = new OpenFileDialog { Title = T.EyebrowImage, Filter = T.ImageFilter };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var img = ImageLoader.Load(dlg.FileName);
            // A copy of what the person chose, so the choice does not change when the original
            // is moved or deleted.
            var local = Path.Combine(Path.GetTempPath(), "TalreRia-signature-" + Guid.NewGuid().ToString("N")[..8] + ".png");
            File.WriteAllBytes(local, img.ToPng());
            SetSignature(img, local);
            if (MessageBox.Show(this, T.MakeDefaultImage, "TalreRia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                var profile = SignerProfile.LoadOrDefault();
                profile.SignatureImagePath = Installer.StoreSignatureImage(local);
                profile.Save();
                // Once the image is stored as the default, no temporary path is kept for the
                // stamps.
                _signaturePath = null;
            }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, T.ImageNotSuitable, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// A drop either puts the mark or the date on the page at the point released. The mark
    /// takes the place of the suggested one when that is on the page shown and was not yet
    /// moved, so the value written is the one released rather than the default.
    /// </summary>
    private void OnDropped(string what, double vx, double vy)
    {
        // The snapshot is taken before the drop, so Ctrl+Z returns to the layout as it was before.
        PushUndo();
        if (what == "signature")
        {
            if (_signature == null) { MessageBox.Show(this, T.ChooseImageFirst, "TalreRia"); return; }
            var height = _engine.Profile.SignatureHeightPt;
            // The profile's signature height sets the box height, and the width follows the
            // image's proportions: a height of 40 with a 300 by 100 image gives a width of 120.
            var width = height * _signature.Width / _signature.Height;
            var existing = _items.FirstOrDefault(i => i.Kind == StampKind.Signature);
            // The box is centred on the point where the drag was released, in view coordinates.
            var rect = new ViewRect(vx - width / 2, vy - height / 2, width, height);
            // Only a suggested mark that is on the page shown and has not been moved yet is
            // reused. Otherwise the drop adds a further mark, so one already placed by hand is
            // never moved.
            if (existing != null && existing.Page == _current && existing.Suggested)
            {
                existing.Rect = rect; existing.Suggested = false;
                _canvas.Selected = existing;
            }
            else
            {
                var item = new PlacedItem { Kind = StampKind.Signature, Page = _current, Rect = rect, Bitmap = _signature };
                _items.Add(item);
                _canvas.Selected = item;
            }
        }
        else if (what == "date") AddDate(vx, vy);
        _remember.Enabled = _items.Any(i => i.Kind == StampKind.Signature);
        _canvas.Invalidate();
    }

    private void AddDate() => AddDate(null, null);

    private void AddDate(double? vx, double? vy)
    {
        PushUndo();
        var fill = _analysis.DateFills.FirstOrDefault();
        // A date fill found in the document wins. Otherwise today's date is formatted with the
        // invariant culture, so the pattern's separators come out exactly as written.
        var text = fill?.Text ?? DateTime.Now.ToString(_engine.Profile.DefaultDateFormat ?? "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
        var size = fill?.FontSize ?? 10;
        var sig = _items.FirstOrDefault(i => i.Kind == StampKind.Signature && i.Page == _current);
        var x = vx ?? (sig?.Rect.X ?? 60);
        // Without a drop point, the date goes under the signature on this page, two font sizes
        // below it. With no signature on the page, it goes to a fixed spot.
        var y = vy ?? (sig != null ? sig.Rect.Bottom + size * 2 : 100);
        var item = new PlacedItem
        {
            Kind = StampKind.Text, Page = _current,
            Rect = new ViewRect(x, y - size, size * text.Length * 0.55, size),
            Text = text, FontSize = size, Serif = fill?.Serif ?? false,
        };
        _items.Add(item);
        _canvas.Selected = item;
        _canvas.Invalidate();
    }

    private void PushUndo()
    {
        // Each item is cloned, so later moves of the live items do not change the saved state.
        _undo.Push(_items.Select(i => i.Clone()).ToList());
        if (_undo.Count > 100)
        {
            // A stack enumerates from the top, so Take(100) keeps the newest states. Reverse then
            // pushes them back oldest first, which keeps their order and drops only the oldest.
            // With 101 states, the first one taken is the one lost.
            var kept = _undo.Take(100).Reverse().ToList();
            _undo.Clear();
            foreach (var state in kept) _undo.Push(state);
        }
    }

    private void Undo()
    {
        if (_undo.Count == 0) return;
        var prev = _undo.Pop();
        _items.Clear();
        _items.AddRange(prev);
        _canvas.Selected = null;
        _canvas.Invalidate();
    }

    /// <summary>
    /// The override is async void because it overrides an event method; page changes are awaited
    /// inside it.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Delete when _canvas.Selected != null:
                // The snapshot is taken before removal, so a deletion can be undone.
                PushUndo();
                _items.Remove(_canvas.Selected);
                _canvas.Selected = null;
                _canvas.Invalidate();
                e.Handled = true;
                break;
            case Keys.Z when e.Control:
                e.Handled = true;
                Undo();
                break;
            case Keys.PageDown:
                e.Handled = true;
                await ShowPageAsync(_current + 1);
                break;
            case Keys.PageUp:
                e.Handled = true;
                await ShowPageAsync(_current - 1);
                break;
        }
    }

    private void Save()
    {
        if (_items.Count == 0)
        {
            MessageBox.Show(this, T.NothingOnDocument, "TalreRia");
            return;
        }
        // Each item goes back into the document's own coordinates.
        var stamps = new List<Stamp>();
        foreach (var i in _items)
        {
            // Items are held in view coordinates, and each one is mapped back through its own page
            // before writing.
            var pdfRect = _analysis.Pages[i.Page - 1].FromView(i.Rect);
            stamps.Add(i.Kind == StampKind.Signature
                ? new Stamp { Kind = StampKind.Signature, Page = i.Page, Rect = pdfRect, ImagePath = _signaturePath }
                : new Stamp { Kind = StampKind.Text, Page = i.Page, Rect = pdfRect, Text = i.Text, FontSize = i.FontSize, Serif = i.Serif });
        }
        UseWaitCursor = true;
        // Checking first is what this program offers: what would not fit at the place chosen,
        // or was drawn in where nobody could have seen it, is named, and pressing ahead is a
        // choice made with the document in front.
        if (_analysis.Review?.HasCritical == true && MessageBox.Show(this,
            T.RedFlagsConfirm(string.Join("\n", _analysis.Review.Flags.Where(f => f.Severity == FlagSeverity.Critical).Select(f => "• " + f.Message))),
            "TalreRia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        { UseWaitCursor = false; return; }
        // Signing constructs a new version from the document.
        var result = _engine.Apply(_pdf, stamps, _analysis, new SignOptions { Password = _password, SourceDocument = _sourceDocument });
        UseWaitCursor = false;
        if (result.Status != SignStatus.Signed)
        {
            MessageBox.Show(this, result.Message, "TalreRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The place is remembered only after a successful sign, and only for the first signature
        // item. A failure to remember does not undo the saved copy.
        if (_remember.Checked)
        {
            var m = _items.FirstOrDefault(i => i.Kind == StampKind.Signature);
            if (m != null)
                try { _engine.RememberPlacement(_pdf, m.Page, _analysis.Pages[m.Page - 1].FromView(m.Rect)); }
                catch (Exception ex) { MessageBox.Show(this, T.SignedNotRemembered(ex.Message), "TalreRia"); }
        }
        // Result is set only on success, so a plain close leaves it null.
        Result = result;
        Close();
    }

    /// <summary>What was written, or null if the person closed without saving.</summary>
    public SignResult? Result { get; private set; }

    /// <summary>Remembering is offered only when a mark has been put on the document.</summary>
    private void SelectionChanged() => _remember.Enabled = _items.Any(i => i.Kind == StampKind.Signature);
}
