/*
 * Describes one possible signature spot in a PDF: its page and rectangles, how it was found, whose
 * place it is and how confident the finder is. Most members are init-only, so a candidate is fixed
 * once built, except Method, which has a public setter.
 */
using System.Collections.Generic;

namespace TalreRia.Core;

#region Candidates

// One candidate signature place.
public sealed class SignatureCandidate
{
	private readonly PdfRect _anchor;
	private readonly double _confidence;

	public required string         Id              { get; init; }
	public required int            Page            { get; init; }
	public required PdfRect        Anchor          { init => _anchor = value; }
	public required PdfRect        SignatureRect   { get; init; }
	public          IReadOnlyList<string> Reasons   { get; init; } = [];
	public required PlacementMethod Method          { get; set; }
	public required PlaceOwner     Owner           { get; init; }

	public required double Confidence
	{
		get => _confidence;
		init => _confidence = value;
	}

	public bool      Occupied { get; init; }

	public string? SignerHint { get; init; }

	public string Context { get; init; } = "";
}

#endregion
