namespace TalreRia.Core.Pdf;

/// <summary>One field of the <c>/AcroForm /Fields</c> tree.</summary>
/// <param name="Type"><c>/FT</c> (<c>Tx</c>, <c>Btn</c>, <c>Ch</c>, <c>Sig</c>), inherited when unset on the field itself.</param>
/// <param name="Name">The field's own <c>/T</c> partial name, or the last part of the dotted name it inherits.</param>
/// <param name="HasValue">Whether the field has a non-null <c>/V</c>.</param>
/// <param name="TextValue">The text of a string <c>/V</c>, else <c>null</c>.</param>
/// <param name="PageNumber">The number of the page the widget lives on.</param>
/// <param name="Rect">The widget annotation's <c>/Rect</c>.</param>
internal sealed record FormField(
    string? Type, string? Name, bool HasValue, string? TextValue, int PageNumber, PdfRect Rect);

/// <summary>
/// Reads the field tree and widgets out of <c>/AcroForm</c>.
/// </summary>
internal static class PdfForm
{
    /// <summary>
    /// One entry per widget on a known page, in tree order.
    /// </summary>
    public static List<FormField> Fields(PdfFile file)
    {
        var result = new List<FormField>();
        // Get appears to give null when the catalog has no AcroForm, and then Fields comes back
        // null too.
        var acro = file.Get<PdfDict>(file.Catalog, "AcroForm");
        var fields = file.Get<PdfArray>(acro, "Fields");
        if (fields == null) return result;

        // A widget's page comes from its /P reference or from the page
        // whose /Annots list holds it.
        var pageOfAnnot = new Dictionary<PdfObject, int>(ReferenceEqualityComparer.Instance);
        var pageOfRef = new Dictionary<PdfRef, int>();
        foreach (var page in file.Pages)
        {
            if (page.Ref is { } pageRef) pageOfRef[pageRef] = page.Number;
            foreach (var a in file.Get<PdfArray>(page.Dict, "Annots")?.Items ?? [])
                if (file.Resolve(a) is PdfDict w) pageOfAnnot[w] = page.Number;
        }

        var visited = new HashSet<PdfDict>(ReferenceEqualityComparer.Instance);

        void Visit(PdfObject node, string? inheritedType, string parentName, int depth)
        {
            // The visited set and the depth limit of 32 stop loops in the Kids tree and very deep
            // nesting.
            if (depth > 32 || file.Resolve(node) is not PdfDict dict || !visited.Add(dict)) return;
            // A field with no /FT of its own takes its parent's type.
            string? type = file.Get<PdfName>(dict, "FT")?.Value ?? inheritedType;
            string? local = file.Get<PdfString>(dict, "T")?.Text;
            // A node without /T adds nothing to the dotted name; the top-level name has no leading
            // dot.
            string name = local == null ? parentName : parentName.Length == 0 ? local : $"{parentName}.{local}";

            // Only kids carrying /T count as child fields; kids without it are widgets.
            var kids = file.Get<PdfArray>(dict, "Kids")?.Items.Select(file.Resolve).OfType<PdfDict>().Where(k => k.Has("T")).ToList();

            //Kids with /T are child fields, so this is a non-terminal node.
            if (kids?.Count > 0)
            {
                // All kids are visited, not just those with /T, and each gets this node's type and
                // name.
                foreach (var kid in file.Get<PdfArray>(dict, "Kids")!.Items) Visit(kid, type, name, depth + 1);
                return;
            }
            // Terminal fields with no type, own or inherited, are left out.
            if (type == null) return;

            var rawValue = file.Resolve(dict["V"]);
            // A missing /V and an explicit null both count as no value.
            bool hasValue = rawValue != null && rawValue is not PdfNull;
            string? text = rawValue is PdfString vs ? vs.Text : null;

            //Kids are the field's widgets; a field without kids is merged with its widget.
            var widgets = file.Get<PdfArray>(dict, "Kids")?.Items.Select(file.Resolve).OfType<PdfDict>().ToList() is { Count: > 0 } g
                ? g : [dict];

            foreach (var w in widgets)
            {
                // Widgets whose /Rect doesn't have exactly four entries are skipped.
                if (file.Get<PdfArray>(w, "Rect") is not { Count: 4 } rect) continue;
                // A non-numeric rectangle entry counts as 0.
                var e = rect.Items.Select(x => NumOr0(file, x)).ToArray();
                int page;
                // /P is checked first; the /Annots lookup is used only when /P is missing or names
                // no known page.
                if (w["P"] is PdfRef pr && pageOfRef.TryGetValue(pr, out var pn)) page = pn;
                else if (pageOfAnnot.TryGetValue(w, out var an)) page = an;
                else page = 0;
                // Page 0 means no page was found, and such widgets are left out.
                if (page == 0) continue;

                // When the node has no /T, the name is the last dotted part it inherited.
                string leaf = local ?? (name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : name);
                result.Add(new FormField(type, leaf, hasValue, text, page,
                    PdfRect.FromEdges(e[0], e[1], e[2], e[3])));
            }
        }
        foreach (var f in fields.Items) Visit(f, null, "", 0);
        return result;
    }

    private static double NumOr0(PdfFile file, PdfObject o) => file.Resolve(o).Num() ?? 0;
}
