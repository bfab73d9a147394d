using System.Drawing.Imaging;
using TalreRia.Core;

namespace TalreRia.App.Ui;

/// <summary>
/// Render-to-PNG hooks.
/// <c>TalreRia screenshots</c> writes a PNG per page; <c>TalreRia screenshot</c> writes one
/// window, with stand-ins for the moments that can't be opened on their own — notifications,
/// the not-set-up notice, the uninstall dialog, and the settings.
/// </summary>
internal static class Screenshots
{
    /// <summary>
    /// Renders at most 12 pages; the exit code is 0 when the document has any page, even past the
    /// twelfth.
    /// </summary>
    public static int Pages(string pdf, string prefix)
    {
        var count = Task.Run(async () =>
        {
            var renderer = await PdfRenderer.OpenAsync(pdf, "");
            for (int page = 1; page <= Math.Min(renderer.PageCount, 12); page++)
            {
                using var bmp = await renderer.RenderAsync(page, 1000);
                // Pages are numbered from 1 in the file names, as "prefix-1.png".
                bmp.Save($"{prefix}-{page}.png", ImageFormat.Png);
            }
            return renderer.PageCount;
        }).GetAwaiter().GetResult();
        return count > 0 ? 0 : 1;
    }

    /// <summary>
    /// Renders one window — the settings, the setup window, the legal texts, the notifications and the
    /// dialogs — to a PNG. The `:n` is the page to open on.
    /// </summary>
    public static int Take(string what, string output)
    {
        // "settings:2" yields 2; a missing or non-numeric page, or more than one colon, yields 0.
        int Page() => what.Split(':') is { Length: 2 } p && int.TryParse(p[1], out int n) ? n : 0;
        Form window = what.Split(':')[0] switch
        {
            "settings" => new SetupForm(isSettings: true) { StartPage = Page() },
            "setup" => new SetupForm(isSettings: false) { StartPage = Page() },
            "legal" => new LegalForm(Page() == 1 ? LegalDocument.Eula : LegalDocument.Privacy),
            "not-set-up" => new ToastWindow(ToastKind.Warning, T.NotSetUpTitle, T.NotSetUpText, (T.OpenSettings, () => { })),
            "uninstall" => new UninstallForm(),
            "toast" => new ToastWindow(ToastKind.Success, T.Signed, "Invoice 014-2026 (signed with Jalvivio).pdf", (T.OpenFolder, () => { }), (T.OpenPdf, () => { })),
            "toast-warning" => new ToastWindow(ToastKind.Error, T.CheckDocument, "invoice-117.pdf: " + Localizer.FlagCounterpartyIbanChanged("Acme Trading LLC", "DE89…3000", "GB33…5555"), (T.OpenPreview, () => { })),
            _ => throw new ArgumentException("settings[:page] | setup[:page] | uninstall | legal | toast | toast-warning | not-set-up"),
        };
        // The capture waits half a second after showing, then forces full opacity before drawing,
        // so the image does not depend on the window's own fade-in.
        window.Shown += async (_, _) =>
        {
            await Task.Delay(500);
            window.Opacity = 1;
            using var bmp = new Bitmap(window.Width, window.Height);
            if (OperatingSystem.IsWindows()) window.DrawToBitmap(bmp, new Rectangle(0, 0, window.Width, window.Height)); else WindowCapture.DrawToBitmap(window, bmp);
            bmp.Save(output, ImageFormat.Png);
            window.Close();
        };
        Application.Run(window);
        // Returns 0 once the window closes; an unknown name throws before any window opens.
        return 0;
    }
}
