namespace TalreRia.Core;

/// <summary>
/// How serious a red flag is.
///
/// <list type="bullet">
/// <item><see cref="Info"/> — worth mentioning, no action needed.</item>
/// <item><see cref="Warning"/> — worth checking, but won't automatically block signing.</item>
/// <item><see cref="Critical"/> — the document should be stopped until a human reviews it.</item>
/// </list>
/// </summary>
public enum FlagSeverity
{
    /// <summary>
    /// Declared from least to most serious, so ordinal comparisons like severity &gt;= Warning
    /// follow that ranking.
    /// </summary>
    Info,
    Warning,
    Critical
}
