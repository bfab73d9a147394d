/*
 * Describes one candidate signing place on a page. The init-only properties fix where it was found
 * and the text around it. The settable ones hold values that can change after construction, such
 * as the scores, the teammate, the owner, the placement, the confidence and the reasons.
 */
using TalreRia.Core.Layout;

namespace TalreRia.Core.Detection;

internal sealed class Slot
{
    public required PageModel Page { get; init; }
    public required SlotKind Kind { get; init; }
    public required ViewRect Anchor { get; init; }
    public double LineY { get; init; }
    public double X0 { get; init; }
    public double X1 { get; init; }
    public Segment OwnSegment { get; init; }
    public bool IsDate { get; init; }
    public bool Labelled { get; init; }
    public string FieldName { get; init; }
    public bool FieldSigned { get; init; }
    public bool CaptionRight { get; init; }
    public ViewRect CaptionBlock { get; init; }

    public ViewRect Span { get; set; }
    public ViewRect Column { get; set; }
    public double Me { get; set; }
    public double Other { get; set; }
    public TeamMember Teammate { get; set; }
    public bool SignatoryNamed { get; set; }
    public string OtherName { get; set; }
    public string OtherCompany { get; set; }
    public ViewRect Placement { get; set; }
    public double TextOverlap { get; set; }
    public bool Occupied { get; set; }
    public PlaceOwner Owner { get; set; }
    public double Confidence { get; set; }
    public string SignerHint { get; set; }

    /// <summary>
    /// A form field is measured from the vertical centre of its anchor; every other kind is
    /// measured from LineY.
    /// </summary>
    public double RefY => Kind is SlotKind.FormField ? Anchor.CenterY : LineY;
    /// <summary>
    /// Underscores are removed, so "Signature ____" gives "Signature". With no own segment the
    /// label is empty, not null.
    /// </summary>
    public string LabelText => OwnSegment?.Text.Replace("_", "").Trim() ?? "";

    public string Left { get; init; } = "";
    public string Right { get; init; } = "";
    public string Above { get; init; } = "";
    public string Below { get; init; } = "";

    public List<Segment> NearSegments { get; init; } = [];
    /// <summary>
    /// The list cannot be replaced, but its entries can still be added or removed.
    /// </summary>
    public List<(Segment Seg, int Rank, bool Up)> Block { get; } = [];
    public List<string> Reasons { get; } = [];
    public string Id { get; set; } = "";
}
