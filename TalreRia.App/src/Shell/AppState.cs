using System.Globalization;
using System.Text.Json.Nodes;
using TalreRia.Core;

namespace TalreRia.App.Shell;

/// <summary>
/// The program's own small state beside the profile (<c>state.json</c>): whether it starts with
/// Windows, the last update check and its outcome, and the update hashes rejected for good. Read
/// from the file on every access, so the agent, the updater and Settings see each other's changes.
/// </summary>
internal static class AppState
{
    private static string FilePath => Path.Combine(SignerProfile.DefaultDirectory, "state.json");

    /// <summary>Whether the agent starts at logon; on until the user switches it off.</summary>
    public static bool Autostart
    {
        get => Read()["autostart"] is JsonValue v && v.TryGetValue(out bool on) ? on : true;
        set => Change(s => s["autostart"] = value);
    }

    /// <summary>When the update server last answered (UTC); null before the first answer.</summary>
    public static DateTime? LastUpdateCheck
    {
        get => Read()["lastUpdateCheck"] is JsonValue v && v.TryGetValue(out string? text)
            && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : null;
        set => Change(s => s["lastUpdateCheck"] = value?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>The outcome of the last update run, in the current language; null before the first run.</summary>
    public static string? LastUpdateStatus
    {
        get
        {
            if (Read()["lastUpdateStatus"] is not JsonObject texts)
                return null;
            string? In(string code) => texts[code] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
            return Localizer.Pick(In("en") ?? "", In("uk") ?? "", In("ru") ?? "", In("pl") ?? "") is { Length: > 0 } text ? text : In("en");
        }
    }

    /// <summary>
    /// Keeps the outcome as <paramref name="message"/> builds it in every language, so that whichever
    /// language is chosen when it is read, it reads in that one.
    /// </summary>
    public static void SetLastUpdateStatus(Func<string> message)
    {
        var texts = new JsonObject();
        foreach (var (code, _) in Localizer.Languages)
            using (Localizer.Use(code))
                texts[code] = message();
        Change(s => s["lastUpdateStatus"] = texts);
    }

    /// <summary>True when an update with this SHA-256 failed verification before.</summary>
    public static bool IsRejected(string sha256) =>
        Read()["rejected"] is JsonArray list
        && list.Any(h => h is JsonValue v && v.TryGetValue(out string? s) && string.Equals(s, sha256, StringComparison.OrdinalIgnoreCase));

    /// <summary>Never downloads an update with this SHA-256 again.</summary>
    public static void Reject(string sha256)
    {
        if (IsRejected(sha256))
            return;
        Change(s =>
        {
            if (s["rejected"] is not JsonArray list)
                s["rejected"] = list = new JsonArray();
            list.Add(sha256.ToLowerInvariant());
        });
    }

    /// <summary>Removes the state file (uninstall with purge).</summary>
    public static void Delete()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }

    /// <summary>The stored state; an absent or unreadable file is the defaults.</summary>
    private static JsonObject Read()
    {
        try { return File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new() : new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return new(); }
    }

    private static void Change(Action<JsonObject> change)
    {
        var state = Read();
        change(state);
        Directory.CreateDirectory(SignerProfile.DefaultDirectory);
        // Written beside and moved over, so a reader never sees half a file.
        string tmp = FilePath + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(tmp, state.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
