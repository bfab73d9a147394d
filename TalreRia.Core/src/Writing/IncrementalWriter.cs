using System.Text;
using TalreRia.Core.Pdf;

namespace TalreRia.Core.Writing;

/// <summary>
/// Writes the signed copy: each stamp drawn on its page, or a date filled into its form field. A source
/// that already carries a digital signature gets an incremental update, so its bytes (and what the
/// signature covers) stay as they were; any other source is written anew, decrypted.
/// </summary>
internal static class IncrementalWriter
{
    /// <summary>Writes <paramref name="outputPdf"/>; the source is only read.</summary>
    /// <returns>Whether an incremental update was appended to the source's bytes.</returns>
    public static bool Write(string sourcePdf, string outputPdf, IReadOnlyList<Stamp> stamps, Func<Stamp, SignatureImage> imageFor, string? password)
    {
        var doc = PdfFile.Open(sourcePdf, password);
        // The same test as the analysis: a signature field with a value.
        bool incremental = PdfForm.Fields(doc).Any(f => f.Type == "Sig" && f.HasValue);
        var images = new Dictionary<SignatureImage, PdfRef>();
        var fonts = new Dictionary<bool, PdfRef>();

        foreach (var group in stamps.GroupBy(s => s.Page))
        {
            var page = doc.Pages[group.Key - 1];
            var xobjects = Copy(doc.Get<PdfDict>(page.Resources, "XObject"));
            var fontNames = Copy(doc.Get<PdfDict>(page.Resources, "Font"));
            var names = new Dictionary<PdfRef, string>();
            var ops = new StringBuilder();
            foreach (var s in group)
            {
                if (s.Kind == StampKind.Text)
                {
                    var font = Font(doc, fonts, s.Serif);
                    if (s.FormFieldName != null && Fill(doc, s, font)) continue;
                    if (!names.TryGetValue(font, out var fontName))
                        fontNames.Items[names[font] = fontName = Unique(fontNames, "TRF")] = font;
                    ops.Append(ContentOps.Text(page.Info, s.Rect, s.Text ?? "", s.FontSize, fontName));
                }
                else
                {
                    var image = imageFor(s);
                    if (!images.TryGetValue(image, out var imageRef)) images[image] = imageRef = Image(doc, image);
                    if (!names.TryGetValue(imageRef, out var imageName))
                        xobjects.Items[names[imageRef] = imageName = Unique(xobjects, "TRIm")] = imageRef;
                    ops.Append(ContentOps.Image(page.Info, s.Rect, image.AspectRatio, imageName));
                }
            }
            if (ops.Length == 0) continue;

            // The page's own content runs inside q … Q, so whatever state it leaves does not move the stamps.
            var contents = new List<PdfObject> { doc.Add(Stream("q\n")) };
            if (doc.Resolve(page.Dict["Contents"]) is PdfArray old) contents.AddRange(old.Items);
            else if (page.Dict["Contents"] is { } one) contents.Add(one);
            contents.Add(doc.Add(Stream("Q\n" + ops)));
            // Resources are often inherited; the page gets its own, with the new names added.
            var resources = Copy(page.Resources);
            resources.Items["XObject"] = xobjects;
            resources.Items["Font"] = fontNames;
            var dict = Copy(page.Dict);
            dict.Items["Resources"] = resources;
            dict.Items["Contents"] = new PdfArray(contents);
            doc.Replace(page.Ref ?? throw new InvalidDataException("page " + page.Number + " is not an indirect object"), dict);
        }

        File.WriteAllBytes(outputPdf, doc.Save(incremental));
        return incremental;
    }

    /// <summary>Sets the value of the form field the stamp names, with an appearance showing it; false when there is no such field.</summary>
    private static bool Fill(PdfFile doc, Stamp s, PdfRef font)
    {
        if (Find(doc, doc.Get<PdfArray>(doc.Get<PdfDict>(doc.Catalog, "AcroForm"), "Fields"), s.FormFieldName!, 0) is not { } found) return false;
        var (fieldRef, field) = found;
        var text = s.Text ?? "";
        var filled = Copy(field);
        // A text string is PDFDocEncoding (ASCII here) or UTF-16BE with a byte-order mark.
        filled.Items["V"] = new PdfString(text.All(c => c < 128) ? Encoding.ASCII.GetBytes(text) : [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)], false);
        // The widgets are the field's kids, or the field itself when the two are merged.
        var widgets = doc.Get<PdfArray>(field, "Kids")?.Items.OfType<PdfRef>().ToList() ?? [fieldRef];
        foreach (var widgetRef in widgets)
        {
            var widget = widgetRef.Equals(fieldRef) ? filled : Copy(doc.Resolve(widgetRef) as PdfDict);
            if (doc.Get<PdfArray>(widget, "Rect") is not { Count: 4 } r) continue;
            var e = r.Items.Select(x => doc.Resolve(x).Num() ?? 0).ToArray();
            var rect = PdfRect.FromEdges(e[0], e[1], e[2], e[3]);
            var box = new PdfRect(0, 0, rect.Width, rect.Height);
            var size = Math.Min(s.FontSize, rect.Height);
            var look = Stream("/Tx BMC\n" + ContentOps.Text(new PageInfo(1, box, box, 0), new PdfRect(2, (box.Height - size * 0.7) / 2, box.Width - 4, size), text, size, "TRF") + "EMC\n");
            look.Dict.Items["Type"] = new PdfName("XObject");
            look.Dict.Items["Subtype"] = new PdfName("Form");
            look.Dict.Items["BBox"] = new PdfArray([Num(0), Num(0), Num(box.Width), Num(box.Height)]);
            look.Dict.Items["Resources"] = Dict(("Font", Dict(("TRF", font))));
            widget.Items["AP"] = Dict(("N", doc.Add(look)));
            if (widget != filled) doc.Replace(widgetRef, widget);
        }
        doc.Replace(fieldRef, filled);
        return true;
    }

    /// <summary>The terminal field whose own name (<c>/T</c>) is <paramref name="name"/>, as <see cref="PdfForm"/> names fields.</summary>
    private static (PdfRef, PdfDict)? Find(PdfFile doc, PdfArray? nodes, string name, int depth)
    {
        foreach (var node in nodes?.Items ?? [])
        {
            if (depth > 32 || node is not PdfRef r || doc.Resolve(r) is not PdfDict d) continue;
            var kids = doc.Get<PdfArray>(d, "Kids");
            bool terminal = kids == null || !kids.Items.Select(doc.Resolve).OfType<PdfDict>().Any(k => k.Has("T"));
            if (terminal && doc.Get<PdfString>(d, "T")?.Text == name) return (r, d);
            if (!terminal && Find(doc, kids, name, depth + 1) is { } hit) return hit;
        }
        return null;
    }

    /// <summary>The image as an RGB XObject with its alpha as /SMask.</summary>
    private static PdfRef Image(PdfFile doc, SignatureImage image)
    {
        var (rgb, alpha) = ContentOps.SplitRgba(image);
        var mask = doc.Add(ImageStream(image, "DeviceGray", alpha));
        var xobject = ImageStream(image, "DeviceRGB", rgb);
        xobject.Dict.Items["SMask"] = mask;
        return doc.Add(xobject);
    }

    private static PdfStream ImageStream(SignatureImage image, string colorSpace, byte[] samples) =>
        new(Dict(("Type", new PdfName("XObject")), ("Subtype", new PdfName("Image")), ("Width", Num(image.Width)), ("Height", Num(image.Height)),
            ("ColorSpace", new PdfName(colorSpace)), ("BitsPerComponent", Num(8)), ("Filter", new PdfName("FlateDecode"))), ContentOps.Deflate(samples));

    /// <summary>A standard single-byte font: Times for serif text, Helvetica otherwise.</summary>
    private static PdfRef Font(PdfFile doc, Dictionary<bool, PdfRef> fonts, bool serif) =>
        fonts.TryGetValue(serif, out var font) ? font : fonts[serif] = doc.Add(Dict(("Type", new PdfName("Font")), ("Subtype", new PdfName("Type1")),
            ("BaseFont", new PdfName(serif ? "Times-Roman" : "Helvetica")), ("Encoding", new PdfName("WinAnsiEncoding"))));

    private static string Unique(PdfDict d, string prefix)
    {
        for (int i = 1; ; i++) if (!d.Has(prefix + i)) return prefix + i;
    }

    private static PdfDict Copy(PdfDict? d)
    {
        var copy = new PdfDict();
        foreach (var (key, value) in d?.Items ?? PdfDict.Empty.Items) copy.Items[key] = value;
        return copy;
    }

    private static PdfDict Dict(params (string Key, PdfObject Value)[] items)
    {
        var d = new PdfDict();
        foreach (var (key, value) in items) d.Items[key] = value;
        return d;
    }

    private static PdfStream Stream(string content) => new(new PdfDict(), Encoding.Latin1.GetBytes(content));

    private static PdfNumber Num(double v) => new(v, v == Math.Floor(v));
}
