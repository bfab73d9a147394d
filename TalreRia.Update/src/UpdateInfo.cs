namespace TalreRia.Update;

using System;
using System.Text.Json;

/// <summary>
/// The answer naming a newer version.
/// </summary>
public sealed record UpdateInfo(
    Version Version,
    Uri Url,
    string Sha256,
    long Size,
    string? Notes = null,
    bool Mandatory = false)
{
    /// <summary>
    /// The download has to come over an encrypted line: an answer that has been
    /// adopted must not be able to send the program to just any address.
    /// </summary>
    public static bool IsAllowed(Uri url) =>
        url.Scheme == Uri.UriSchemeHttps ||
        (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback);

    /// <summary>
    /// Reads the server's answer. Anything malformed raises a <see cref="FormatException"/>.
    /// </summary>
    public static UpdateInfo Parse(string json)
    {
        JsonElement root;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new FormatException("the answer is not JSON: " + ex.Message, ex);
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("the answer is not an object");
        }

        Version version = Versions.Parse(Str(root, "version"))
            ?? throw new FormatException("no valid version");
        if (!Uri.TryCreate(Str(root, "url"), UriKind.Absolute, out Uri? url))
        {
            throw new FormatException("no absolute url");
        }

        string sha = Str(root, "sha256") ?? "";
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
        {
            throw new FormatException("sha256 is not 64 hex digits");
        }

        if (!root.TryGetProperty("size", out JsonElement size) || size.ValueKind != JsonValueKind.Number || !size.TryGetInt64(out long length))
        {
            throw new FormatException("no numeric size");
        }

        bool mandatory = root.TryGetProperty("mandatory", out JsonElement m) && m.ValueKind == JsonValueKind.True;
        return new UpdateInfo(version, url, sha, length, Str(root, "notes"), mandatory);
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
}
