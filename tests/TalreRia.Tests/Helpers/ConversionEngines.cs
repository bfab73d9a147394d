using TalreRia.Core.Conversion;
using Xunit;

namespace TalreRia.Tests.Helpers;

/// <summary>
/// DocumentConverter finds LibreOffice and the browser only through the registry: runs the one step
/// that registers them (stubs/engines/register-engines.sh, which .ci/run runs first) when it has not run.
/// </summary>
public sealed class ConversionEngines
{
    public ConversionEngines()
    {
        if (DocumentConverter.FindBrowser() is not null) return;
        Register();
        Assert.NotNull(DocumentConverter.FindBrowser());
    }

    /// <summary>Runs the step for the user whose home is <paramref name="home"/> (this one's when null).</summary>
    public static void Register(string? home = null) =>
        Tool.Run("sh", $"\"{Path.Combine(AppRunner.Repo, "stubs", "engines", "register-engines.sh")}\"", home ?? "",
            home is null ? [] : [("HOME", home)]);
}
