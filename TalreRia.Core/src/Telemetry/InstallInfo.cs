namespace TalreRia.Core.Telemetry;

/// <summary>Who sends a batch of usage events: the install's random id and what it runs on.</summary>
public sealed class InstallInfo
{
    /// <summary>A random id made once per install; nothing about the person or the PC.</summary>
    public string InstallId { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>The Windows version, major.minor.build.</summary>
    public string? Os { get; init; }
    /// <summary><c>release</c> for the installed copy, <c>dev</c> otherwise.</summary>
    public string? Channel { get; init; }
}
