/*
 * Shows a bundled Markdown legal document as a modal dialog. The document is chosen by kind and
 * interface language, and its lines become styled rows in a read-only rich text box. Show builds
 * the form and blocks in ShowDialog until the dialog ends. The constructor calls Read for the text
 * and Fill to lay it out. Links inside the text and the bottom link both go through Open, which
 * hands the address to the shell and logs any failure instead of throwing.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TalreRia.App.Shell;
using TalreRia.Core;

namespace TalreRia.App.Ui;

/// <summary>Shows one of the legal documents (EULA / privacy) from their bundled
/// Markdown source, in the interface language.</summary>
internal sealed class LegalForm : Form
{
    /// <summary>
    /// While TestDisplay is active, the form appears without taking focus. Otherwise the base
    /// behaviour decides.
    /// </summary>
    protected override bool ShowWithoutActivation => TestDisplay.Active || base.ShowWithoutActivation;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            // The extended window style passes through TestDisplay before the window handle is
            // created.
            p.ExStyle = TestDisplay.ExStyle(p.ExStyle);
            return p;
        }
    }

    public static void Show(IWin32Window owner, LegalDocument doc)
    {
        using LegalForm f = new(doc);
        // The using disposes the form once ShowDialog returns. That happens when the Close button,
        // Enter or Escape ends the dialog, or when the window is closed.
        f.ShowDialog(owner);
    }

    public static string Read(LegalDocument doc)
    {
        // The resource name comes from kind and language. Any code other than "ru" falls back to
        // English, and any kind other than Eula reads the privacy file. For example, Eula with
        // code "ru" gives EULA.ru.md.
        string name = (doc == LegalDocument.Eula ? "EULA" : "PRIVACY") + (Localizer.Code == "ru" ? ".ru.md" : ".en.md");
        using Stream? s = typeof(LegalForm).Assembly.GetManifestResourceStream(name);
        // A missing resource yields an empty string. Fill turns that into one empty row rather
        // than an error.
        if (s is null) { return ""; }
        using StreamReader r = new(s);
        return r.ReadToEnd();
    }

    /// <summary>
    /// Follows the same kind rule as Read: anything but Eula maps to the privacy address.
    /// </summary>
    public static string Url(LegalDocument doc) => doc == LegalDocument.Eula ? T.TermsUrl : T.PrivacyUrl;

    /// <param name="doc">the document to show</param>
    internal LegalForm(LegalDocument doc)
    {
        Text = doc == LegalDocument.Eula ? T.LicenseAgreement : T.PrivacyPolicy;
        Icon = AppIcon.Get();
        StartPosition = FormStartPosition.CenterParent;
        TestDisplay.Place(this);
        AutoScaleMode = AutoScaleMode.Dpi;
        Theme.Apply(this);
        ClientSize = new Size(640, 560);
        MinimumSize = new Size(420, 320);
        MinimizeBox = false;
        ShowInTaskbar = false;

        // The document itself: read-only, with its links clickable.
        RichTextBox box = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Ink,
            DetectUrls = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            Font = Theme.Ui(10, FontStyle.Regular),
            TabStop = false,
        };
        box.LinkClicked += (_, e) =>
        {
            // The type check means a null link text opens nothing.
            if (e.LinkText is string url) { Open(url); }
        };
        // Fill must run after the box's Font is set, because plain rows are written in box.Font.
        Fill(box, Read(doc));

        Panel page = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20, 14, 12, 8),
            BackColor = Theme.Surface,
        };
        // The box has no border, so the panel's padding supplies the margins around the text.
        page.Controls.Add(box);

        // Bottom row: where the same document lives online, and the one action this form has.
        TableLayoutPanel bar = new()
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(20, 10, 20, 10),
            BackColor = Theme.Paper
        };
        // The first column takes all remaining width, which leaves the auto-sized second column
        // holding the button at the right edge.
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        LinkLabel webLink = new()
        {
            Text = T.OpenOnWebsite,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.AccentDeep,
            LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Color.Transparent,
        };
        webLink.LinkClicked += (_, _) => Open(Url(doc));

        FluentButton close = new()
        {
            Text = T.Close,
            DialogResult = DialogResult.OK,
            Anchor = AnchorStyles.Right,
            Margin = Padding.Empty,
        };

        bar.Controls.Add(webLink, 0, 0);
        bar.Controls.Add(close, 1, 0);
        Controls.Add(page);
        // The bar is added last, so docking lays it out at the bottom first and the filling page
        // takes only the space above it.
        Controls.Add(bar);
        AcceptButton = close;
        // Close serves as both accept and cancel button. Enter and Escape therefore both click it,
        // ending the dialog with DialogResult.OK.
        CancelButton = close;
    }

    /// <summary>Appends the Markdown lines of one document as readable rows -- headings bolded, list
    /// items bulleted, the backticks and bold markers of the source dropped.</summary>
    private static void Fill(RichTextBox box, string markdown)
    {
        // Not disposed here: the box goes on measuring and drawing its text with them after Fill.
        Font heading = Theme.Display(15);
        Font sub = Theme.Ui(10.5f, FontStyle.Bold);
        // Carriage returns are stripped before splitting, so CRLF and LF sources give the same
        // lines without a trailing \r.
        foreach (string raw in markdown.Replace("\r", "").Split('\n'))
        {
            // Markers are removed before the prefix checks, so "**- item**" still becomes a
            // bullet.
            string line = raw.Replace("**", "").Replace("`", "");
            Font font = box.Font;
            // Only "# " followed by a space is a top heading. "## Terms" trims to "Terms" in the
            // sub font, and "#### x" stays plain text.
            if (line.StartsWith("# ")) { line = line[2..]; font = heading; }
            else if (line.StartsWith("## ") || line.StartsWith("### ")) { line = line.TrimStart('#', ' '); font = sub; }
            else if (line.StartsWith("- ")) { line = "•  " + line[2..]; }
            // Moving the caret to the end before setting SelectionFont applies the font to the
            // text appended next, not to earlier rows.
            box.SelectionStart = box.TextLength;
            box.SelectionFont = font;
            box.AppendText(line + "\n");
        }
        box.SelectionStart = 0;
    }

    private static void Open(string url)
    {
        // UseShellExecute lets the shell open the address with its default handler. A failure is
        // logged under this method's tag and does not propagate to the dialog.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorLog.Write("LegalForm.Open", ex); }
    }
}
