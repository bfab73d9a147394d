/*
 * Edits signatures and other items placed on PDF pages. PdfRenderer opens a PDF and renders a page
 * to a Bitmap. PageCanvas draws that bitmap scaled to its width, with PlacedItem objects and
 * CandidateMark hints on top, all positioned in view points. Mouse, arrow keys, double-click and
 * drag-drop move, resize or place items. Each edit raises Changing before the first mutation and
 * Changed after it, so a listener can snapshot state for undo. The control's height follows the
 * page aspect, and scale is control width over page view width.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using TalreRia.App.Interop;
using TalreRia.App.Shell;
using System.Windows.Forms;
using TalreRia.Core;

namespace TalreRia.App.Ui;

/// <summary>One movable, resizable object on a page.</summary>
internal sealed class PlacedItem
{
    public required StampKind Kind { get; init; }

    /// <summary>1-based page number.</summary>
    public required int Page { get; set; }

    /// <summary>View coordinates: points, top-left origin, the way the page is shown.</summary>
    public required ViewRect Rect { get; set; }

    public string? Text { get; set; }

    /// <summary>Text signatures render in Times New Roman.</summary>
    public bool Serif { get; set; }

    /// <summary>
    /// Defaults to 10 points. For text items, resizing in PageCanvas sets it to the rectangle
    /// height, with a floor of 4.
    /// </summary>
    public double FontSize { get; set; } = 10;

    public Bitmap? Bitmap { get; set; }

    /// <summary>An unconfirmed placement: offered, the person decides.</summary>
    public bool Suggested { get; set; }

    /// <summary>
    /// MemberwiseClone copies fields shallowly, so the clone and the original share the same Bitmap
    /// instance.
    /// </summary>
    public PlacedItem Clone() => (PlacedItem)MemberwiseClone();
}

/// <summary>A detected signature line or sign-here mark, drawn as a hint on the page.</summary>
internal sealed record CandidateMark(int Page, ViewRect Rect, bool Ours, string Label);

/// <summary>
/// One page: shows it, lets items be dragged, resized, nudged; double-click places
/// the signature stamp on the candidate mark under the pointer. Coordinates are view points
/// (top-left origin).
/// </summary>
internal sealed class PageCanvas : Control
{
    /// <summary>
    /// SetPage assigns _page and _info together. While _info is null, scale is 1 and UpdateHeight
    /// leaves the height alone.
    /// </summary>
    private Bitmap? _page;
    private PageInfo? _info;
    public int PageNumber { get; private set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<PlacedItem> Items { get; set; } = [];
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<CandidateMark> Candidates { get; } = [];
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PlacedItem? Selected { get; set; }

    public event Action? Changing;   // about to change: record undo first
    public event Action? Changed;
    public event Action<string, double, double>? DroppedAt; // name dropped at view point

    /// <summary>
    /// _drag is set only between a left press on an item and mouse-up. _dragStart and _dragOrig
    /// keep the press point and the item's rectangle at that moment, so each move is recomputed
    /// from the origin instead of accumulating per-event deltas.
    /// </summary>
    private PlacedItem? _drag;
    private Point _dragStart;
    private ViewRect _dragOrig;
    private bool _resizing;

    public PageCanvas()
    {
        DoubleBuffered = true;
        // User painting with AllPaintingInWmPaint and double buffering lets OnPaint draw
        // everything without a separate background erase. Selectable lets the control take focus
        // for arrow-key nudging.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        AllowDrop = true;
        BackColor = Color.White;
        TabStop = true;
    }

    public void SetPage(int number, Bitmap page, PageInfo info)
    {
        PageNumber = number;
        _page = page;
        _info = info;
        // Height is fixed before invalidating, so the next paint stretches the bitmap to the
        // page's aspect.
        UpdateHeight();
        Invalidate();
    }

    public void UpdateHeight()
    {
        if (_info is null) { return; }
        // Keeps the page's view aspect at the current width. A 612 by 792 point page at 900 pixels
        // wide gives 900 × 792 / 612 ≈ 1164.7, which rounds to 1165.
        int h = (int)Math.Round(Width * _info.ViewHeight / _info.ViewWidth);
        // Assigning only on change avoids a loop: setting Height raises OnResize, which calls this
        // method again.
        if (Height != h) { Height = h; }
    }

    /// <summary>Screen pixels per view point.</summary>
    private double ScaleF => _info is not null ? Width / _info.ViewWidth : 1;

    private RectangleF ToScreen(ViewRect r) => new(
        (float)(r.X * ScaleF), (float)(r.Y * ScaleF),
        (float)(r.Width * ScaleF), (float)(r.Height * ScaleF));

    /// <summary>
    /// Converts one point, as the inverse of ToScreen.
    /// </summary>
    private (double vx, double vy) ToView(Point p) => (p.X / ScaleF, p.Y / ScaleF);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateHeight();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        if (_page is not null)
        {
            // The bitmap is stretched to the whole client area. Its aspect is right only because
            // UpdateHeight sized the control from the page.
            g.DrawImage(_page, new Rectangle(0, 0, Width, Height));
        }

        // Hints are drawn first so placed items paint over them. Only marks for the shown page
        // appear, in a stronger colour when Ours is set.
        foreach (CandidateMark c in Candidates.Where(c => c.Page == PageNumber))
        {
            RectangleF r = ToScreen(c.Rect);
            using Pen pen = new(c.Ours ? Color.FromArgb(160, 16, 124, 92) : Color.FromArgb(120, 150, 150, 150), 1.2f)
            { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }

        foreach (PlacedItem item in Items.Where(i => i.Page == PageNumber))
        {
            RectangleF r = ToScreen(item.Rect);
            if (item.Kind == StampKind.Text)
            {
                using Font f = new(item.Serif ? "Times New Roman" : "Arial", (float)(item.FontSize * ScaleF), GraphicsUnit.Pixel);
                using SolidBrush b = new(item.Suggested ? Color.FromArgb(150, 0, 0, 0) : Color.Black);
                SizeF sz = g.MeasureString(item.Text ?? "", f);
                // The text box starts 0.85 of its measured height above the rectangle's bottom, so
                // the text stands on the lower edge.
                g.DrawString(item.Text ?? "", f, b, r.X, r.Bottom - sz.Height * 0.85f);
            }
            else if (item.Bitmap is not null)
            {
                RectangleF dest = Fit(r, item.Bitmap);
                if (item.Suggested)
                {
                    // A suggestion is shown lighter so nothing reads as already decided.
                    using ImageAttributes a = new();
                    // Matrix33 scales alpha, so the image is drawn at 55 percent of its opacity.
                    a.SetColorMatrix(new ColorMatrix { Matrix33 = 0.55f });
                    g.DrawImage(item.Bitmap, System.Drawing.Rectangle.Round(dest),
                        0, 0, item.Bitmap.Width, item.Bitmap.Height, GraphicsUnit.Pixel, a);
                }
                else
                {
                    g.DrawImage(item.Bitmap, dest);
                }
            }

            if (item.Suggested || item == Selected)
            {
                Color handle = item.Suggested ? Color.FromArgb(200, 16, 124, 92) : Color.FromArgb(220, 30, 90, 200);
                using Pen pen = new(handle, 1.4f)
                { DashStyle = item.Suggested ? System.Drawing.Drawing2D.DashStyle.Dash : System.Drawing.Drawing2D.DashStyle.Solid };
                g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                using SolidBrush hb = new(pen.Color);
                // This 9-pixel square at the bottom-right corner is the resize handle that HitTest
                // looks for.
                g.FillRectangle(hb, r.Right - 4.5f, r.Bottom - 4.5f, 9, 9);
            }
        }
    }

    private static RectangleF Fit(RectangleF r, Image img)
    {
        // Scales the image to the largest size that fits r at the image's aspect, then centres it.
        // A 200×100 image in a 100×100 box gets w 100, h 50, placed 25 down.
        float ar = (float)img.Width / img.Height;
        float w = r.Width, h = w / ar;
        if (h > r.Height) { h = r.Height; w = h * ar; }
        return new RectangleF(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
    }

    private PlacedItem? HitTest(Point p, out bool onHandle)
    {
        onHandle = false;
        // Items are searched last-first, so the one drawn on top wins when items overlap.
        foreach (PlacedItem item in Items.Where(i => i.Page == PageNumber).Reverse())
        {
            RectangleF r = ToScreen(item.Rect);
            // The handle test comes first. It accepts any point within 9 pixels of the
            // bottom-right corner on each axis, including points just outside the rectangle.
            if (Math.Abs(p.X - r.Right) <= 9 && Math.Abs(p.Y - r.Bottom) <= 9) { onHandle = true; return item; }
            if (r.Contains(p)) { return item; }
        }
        return null;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Any click takes focus, so arrow keys then reach OnKeyDown.
        Focus();
        if (e.Button != MouseButtons.Left) { return; }
        PlacedItem? hit = HitTest(e.Location, out bool handle);
        // A click on empty space clears the selection.
        Selected = hit;
        if (hit is not null)
        {
            // Changing fires before any mutation, including clearing Suggested, so an undo
            // snapshot holds the state before the press even if the pointer never moves.
            Changing?.Invoke();
            _drag = hit;
            _resizing = handle;
            _dragStart = e.Location;
            _dragOrig = hit.Rect;
            hit.Suggested = false;   // touching one is accepting it
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_drag is null)
        {
            PlacedItem? hit = HitTest(e.Location, out bool handle);
            // With no drag in progress, the cursor previews what a press would do: resize on the
            // handle, move on an item's body.
            Cursor = hit is null ? Cursors.Default : handle ? Cursors.SizeNWSE : Cursors.SizeAll;
            return;
        }
        // Pixel distance from the press point becomes view points. A 30-pixel move at scale 1.5 is
        // 20 points.
        double dx = (e.X - _dragStart.X) / ScaleF;
        double dy = (e.Y - _dragStart.Y) / ScaleF;
        if (_resizing)
        {
            // Resizing keeps the original aspect and the top-left corner. Width has a floor of 10
            // points, and height follows from the ratio.
            double ratio = _dragOrig.Width / _dragOrig.Height;
            double w = Math.Max(10, _dragOrig.Width + dx);
            _drag.Rect = new ViewRect(_dragOrig.X, _dragOrig.Y, w, w / ratio);
            if (_drag.Kind == StampKind.Text) { _drag.FontSize = Math.Max(4, _drag.Rect.Height); }
        }
        else
        {
            ViewRect r = _dragOrig.Offset(dx, dy);
            if (_info is not null)
            {
                // Clamping keeps at least half the item on the page along each axis. On a
                // 612-point-wide page, a 100-wide item's X stays between -50 and 562.
                r = new ViewRect(
                    Math.Clamp(r.X, -r.Width / 2, _info.ViewWidth - r.Width / 2),
                    Math.Clamp(r.Y, -r.Height / 2, _info.ViewHeight - r.Height / 2),
                    r.Width, r.Height);
            }
            _drag.Rect = r;
        }
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Pairs with the Changing raised on mouse-down, whether or not the pointer moved.
        if (_drag is not null) { Changed?.Invoke(); }
        _drag = null;
        _resizing = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        (double vx, double vy) = ToView(e.Location);
        // Tests the pointer in view points against candidate rectangles on this page, with edges
        // inclusive. The first match wins.
        CandidateMark? mark = Candidates.FirstOrDefault(c =>
            c.Page == PageNumber && vx >= c.Rect.X && vx <= c.Rect.Right && vy >= c.Rect.Y && vy <= c.Rect.Bottom);
        // Only the first Signature item is used. It moves to this page and takes the mark's
        // rectangle exactly. If the mark or the stamp is missing, nothing changes and no events
        // fire.
        PlacedItem? stamp = Items.FirstOrDefault(i => i.Kind == StampKind.Signature);
        if (mark is null || stamp is null) { return; }
        Changing?.Invoke();
        stamp.Page = PageNumber;
        stamp.Rect = mark.Rect;
        stamp.Suggested = false;
        Selected = stamp;
        Changed?.Invoke();
        Invalidate();
    }

    protected override void OnDragEnter(DragEventArgs e) =>
        e.Effect = e.Data?.GetDataPresent(DataFormats.StringFormat) == true ? DragDropEffects.Copy : DragDropEffects.None;

    protected override void OnDragDrop(DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.StringFormat) is not string text) { return; }
        // Drop coordinates arrive in screen pixels. They are converted to client pixels, then to
        // view points.
        Point p = PointToClient(new Point(e.X, e.Y));
        (double vx, double vy) = ToView(p);
        DroppedAt?.Invoke(text, vx, vy);
    }

    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (Selected is null) { return; }
        // Shift gives a 5-point step instead of 1. Any other key yields a zero offset and returns
        // before Changing is raised.
        double step = e.Shift ? 5 : 1;
        double dx, dy; (dx, dy) = e.KeyCode switch
        {
            Keys.Left => (-step, 0.0), Keys.Right => (step, 0.0), Keys.Up => (0.0, -step), Keys.Down => (0.0, step),
            _ => (0.0, 0.0)
        };
        if (dx == 0 && dy == 0) { return; }
        Changing?.Invoke();
        Selected.Rect = Selected.Rect.Offset(dx, dy);
        Selected.Suggested = false;
        Changed?.Invoke();
        Invalidate();
        e.Handled = true;
    }
}

/// <summary>Renders PDF pages via Windows.Data.Pdf.</summary>
internal sealed class PdfRenderer : IDisposable
{
    /// <summary>
    /// _doc holds the WinPdf document handle on Windows and stays zero when _standIn is used.
    /// RenderAsync treats a zero handle with no _standIn as disposed.
    /// </summary>
    private nint _doc;
    private PopplerPdf? _standIn;   // off Windows: the stand-in for Windows.Data.Pdf (stubs/PopplerPdf.cs)

    private PdfRenderer(nint doc, int pageCount) { _doc = doc; PageCount = pageCount; }

    public int PageCount { get; }

    public static async Task<PdfRenderer> OpenAsync(string path, string password)
    {
        nint doc = IntPtr.Zero;
        try
        {
            // Off Windows, PopplerPdf opens the file, and its page count is kept with a zero
            // handle.
            if (!OperatingSystem.IsWindows()) { var p = await PopplerPdf.OpenAsync(path, password).ConfigureAwait(false); return new PdfRenderer(0, p.PageCount) { _standIn = p }; }
            doc = await WinPdf.LoadAsync(Path.GetFullPath(path), password).ConfigureAwait(false);
            // If GetPageCount throws after loading, the filtered catch releases doc before
            // rethrowing. A wrong-password failure is rethrown as a COMException carrying a
            // localized message and the same HRESULT.
            return new PdfRenderer(doc, (int)WinPdf.GetPageCount(doc));
        }
        catch (Exception ex) when (ex.HResult == unchecked((int)0x8007052B))
        {
            // ERROR_WRONG_PASSWORD: name the situation, not the HRESULT.
            throw new COMException(Localizer.PdfWrongPassword, ex.HResult);
        }
        catch when (doc != IntPtr.Zero) { WinRT.Release(doc); throw; }
    }

    public async Task<Bitmap> RenderAsync(int page, int widthPx)
    {
        ObjectDisposedException.ThrowIf(_doc == IntPtr.Zero && _standIn is null, this);
        // Page numbers are 1-based, so page 1 renders index 0. Width has a floor of 16 pixels.
        uint index = (uint)(page - 1), width = (uint)Math.Max(16, widthPx);
        // The page comes back as encoded image bytes, from _standIn when it is set and from WinPdf
        // otherwise.
        byte[] png = await (_standIn?.RenderPageAsync(index, width) ?? WinPdf.RenderPageAsync(_doc, index, width))
            .ConfigureAwait(false);
        using MemoryStream ms = new(png, false);
        using Bitmap loaded = new(ms);
        // A bitmap loaded from a stream needs that stream kept open. Returning a copy lets both
        // the stream and the loaded bitmap be disposed here.
        return new Bitmap(loaded);
    }

    public void Dispose()
    {
        // Exchange zeroes the handle atomically, so a second Dispose releases zero instead of the
        // same handle twice.
        // With the stand-in, WinRT is never called: Mono cannot compile its function-pointer calls.
        if (_standIn is null) WinRT.Release(Interlocked.Exchange(ref _doc, IntPtr.Zero));
        // After an explicit Dispose the finalizer has nothing left to release, so it is
        // suppressed.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the handle if Dispose never ran.
    /// </summary>
    ~PdfRenderer() { if (_standIn is null) WinRT.Release(_doc); }
}
