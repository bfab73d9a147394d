namespace TalreRia.Core.Layout;

/// <summary>How a piece of text was hidden.</summary>
internal enum HiddenKind { Invisible, White, Tiny, OffPage }
