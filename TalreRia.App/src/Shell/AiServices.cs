using TalreRia.Ai;
using TalreRia.Core;

namespace TalreRia.App.Shell;

/// <summary>
/// The Claude-backed helpers, built with the user's key (<see cref="KeyStore.GetApiKey"/>): none
/// without a key, so a switched-on AI review without one simply does not run.
/// </summary>
internal static class AiServices
{
    public static bool HasApiKey => KeyStore.GetApiKey() is not null;

    public static IDocumentReviewer? CreateReviewer() =>
        KeyStore.GetApiKey() is { } key ? new ClaudeReviewer(new ClaudeApi(key)) : null;

    /// <summary>Only when the profile asks for AI placement (<c>Review.AiPlacement</c>).</summary>
    public static IPlacementAdvisor? CreatePlacementAdvisor(SignerProfile profile) =>
        profile.Review.AiPlacement && KeyStore.GetApiKey() is { } key ? new ClaudePlacementAdvisor(profile, new ClaudeApi(key)) : null;
}
