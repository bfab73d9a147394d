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

    private static string? String(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
}
